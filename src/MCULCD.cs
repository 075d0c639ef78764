/*
 * Holds a 112-character LCD buffer as two 56-character rows and cuts it into whole rows or
 * seven-character strips, one strip per channel.
 */
using System;

namespace Midi
{
    internal class MCULCD : MCUProtocolItem
    {
        /// <summary>
        /// The lower row starts right after the upper one, so the two rows together fill
        /// LineLength.
        /// </summary>
        private const int lowerLineStartIndex = 56;
        private const int charactersPerLine = 56;
        private const int LineLength = 112;
        public string Line = new string(' ', LineLength);

        public string UpperLine
        {
            get
            {
                return Line.Substring(0, charactersPerLine);
            }
        }

        public string LowerLine
        {
            get
            {
                return Line.Substring(lowerLineStartIndex, charactersPerLine);
            }
        }

        public string GetAll()
        {
            return UpperLine + Environment.NewLine + LowerLine;
        }

        public string GetStrip(int nr)
        {
            const int charactersPerStrip = 7;

            // Strip 2 reads upper characters 14 to 20 and lower characters 70 to 76.
            int pos = nr * charactersPerStrip;
            string up = Line.Substring(pos, charactersPerStrip);
            string down = Line.Substring(pos + lowerLineStartIndex, charactersPerStrip);
            return up + Environment.NewLine + down;
        }

        public string GetRow(int nr, string row)
        {
            const int charactersPerStrip = 7;
            try
            {
                int pos = nr * charactersPerStrip;
                // Any row name other than exactly "Upper" reads the lower row; an out-of-range nr
                // makes Substring throw, and the empty catch turns that into an empty string.
                if (row == "Upper")
                    return Line.Substring(pos, charactersPerStrip);
                else
                    return Line.Substring(pos + lowerLineStartIndex, charactersPerStrip);
            }
            catch
            { }
            return string.Empty;
        }


    }
}
