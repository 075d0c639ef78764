/*
 * Keeps a ten-character time-code display in Line, overwritten in place by SetTimeCode and read
 * back as digit groups.
 */
using BarRaider.SdTools;
using System;
using System.Collections.Generic;

namespace Midi
{
    internal class MCUTimeCode : MCUProtocolItem
    {
        private const int LineLength = 10;

        public string Line = new string(' ', LineLength);

        public string GetAll()
        {
            return GetGroup(12) + Environment.NewLine + GetGroup(34);
        }
        /// <summary>
        /// Line splits into characters 0–2, 3–4, 5–6 and 7–9 for groups 1 to 4. Groups 12 and 34
        /// join two groups with a dot, so "0010203456" gives "001.02" and "03.456". Any other
        /// number falls back to group 1.
        /// </summary>
        public string GetGroup(int group)
        {
            const int charactersPerDigitalGroup = 3;
            switch (group)
            {
                case (1):
                    return Line.Substring(0, charactersPerDigitalGroup);
                case (2):
                    return Line.Substring(3, 2);
                case (3):
                    return Line.Substring(5, 2);
                case (4):
                    return Line.Substring(7, charactersPerDigitalGroup);
                case (12):
                    return Line.Substring(0, charactersPerDigitalGroup) + "." + Line.Substring(3, 2);
                case (34):
                    return Line.Substring(5, 2) + "." + Line.Substring(7, charactersPerDigitalGroup);
                default:
                    return Line.Substring(0, charactersPerDigitalGroup);
                }
        }


        /// <summary>
        /// Writes chars over the same number of characters from startInsertion, keeping Line ten
        /// long. A negative start is ignored. A write running past the end makes Remove throw, and
        /// that is only logged at debug level.
        /// </summary>
        public void SetTimeCode(int startInsertion, string chars)
        {
            try
            {
                if (startInsertion >= 0)
                {
                    Line = Line.Remove(startInsertion, chars.Length).Insert(startInsertion, chars);
                }
            }
            catch (System.Exception)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCUProtocolItem:SetTimeCode [Exception. Is this Midi port really a Mackie Control port?]");
            }
        }


    }
}
