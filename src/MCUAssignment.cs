/*
 * Keeps a two-character assignment readout in Line, updated piece by piece through SetAssignment.
 */
using System.Collections.Generic;

namespace Midi
{
    internal class MCUAssignment : MCUProtocolItem
    {
        public string Line = "  ";
        /// <summary>
        /// true swaps the first character for chars, false keeps the first character and appends
        /// chars, null replaces the whole line.
        /// </summary>
        public void SetAssignment(bool? isLeft, string chars)
        {
            if (isLeft != null)
            {
                if ((bool)isLeft)
                {
                    Line = Line.Remove(0, 1).Insert(0, chars);
                }
                else
                {
                    Line = Line[0] + chars;
                }
            }
            else
            {
                Line = chars;
            }
        }
    }
}
