/*
 * Static helpers for byte-level MIDI work: rendering byte lists as ASCII or hex text, matching and
 * stripping known SysEx headers, spotting an acknowledgement request, and parsing integers
 * leniently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BarRaider.SdTools;
using RtMidi.Core.Enums;
using StreamDeckLogger;

namespace Midi
{
    internal class Tools
    {
        protected static List<byte> SysExHdr = new List<byte>() { 240, 0, 0, 102, 20 };
        protected static List<byte> SysExExtenderHdr = new List<byte>() { 240, 0, 0, 102, 21 };
        protected static List<byte> AckRequest = new List<byte>() { 126, 0, 6, 1 };

        public Tools()
        {
        }

        public static string GetASCIIString(List<byte> message)
        {
            return System.Text.Encoding.ASCII.GetString(message.ToArray());          // response
        }

        public static string GetHexString(List<byte> message)
        {
            // BitConverter joins bytes with dashes in uppercase hex, such as 0A-FF.
            return BitConverter.ToString(message.ToArray());
        }

        public static bool GetSysexWithoutHeader(List<byte> message, out List<byte> result)
        {
            // The message is compared with each header minus the table's first element, so it is
            // expected to arrive without that byte. On a match, the first four bytes are removed,
            // so a 10-byte message yields its last 6; fewer than four bytes never match.
            if (message.Count > 3 && message.GetRange(0, 4).SequenceEqual(SysExHdr.GetRange(1, 4)))
            {
                result = message.GetRange(4, message.Count - 4);
                return true;
            }
            else if (message.Count > 3 && message.GetRange(0, 4).SequenceEqual(SysExExtenderHdr.GetRange(1, 4)))
            {
                result = message.GetRange(4, message.Count - 4);
                return true;
            }
            else
            {
                // With no match, the message is logged in hex and an empty list comes back with
                // false.
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"Tools:GetSysexWithoutHeader [Unknown Sysex header: {Tools.GetHexString(message)}]");
                result = new List<byte>();
                return false;
            }
        }

        public static bool AckRequested(List<byte> message)
        {
            // Only an exact four-byte match counts; longer messages that start with the same bytes
            // do not.
            if (message.Count == 4 && message.SequenceEqual(AckRequest))
            {
                return true;
            }
            else return false;

        }

        public static int GetInt(string value)
        {
            // Null, blank or unparsable text gives 0, so "42" yields 42 but "4x" yields 0, the
            // same as "0".
            if (string.IsNullOrWhiteSpace(value)) return 0;
            if (int.TryParse(value, out int result)) return result;
            return 0;
        }
    }
}
