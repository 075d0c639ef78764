/*
 * Wraps a system exclusive message as a byte list with an ID and port names. It converts the bytes
 * to the RtMidi.Core form and provides equality and hashing by port and full byte content. It has
 * no channel or value of its own: Channel stays 0, and Value always reads 0 and ignores writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Midi.Messages
{
    public class SysExMessage : IMessage
    {
        public int Channel { get;}
        public List<byte> Data { get; }

        public string ID { get; set; }

        // as iMessage interface
        public int Value { get => 0; set { } }                              // interface member
        internal string MidiOut { get; set; }
        internal string MidiIn { get; set; }

        public SysExMessage(string id, List<byte> data)
        {
            // The list is stored as given, so the caller and this message share it.
            Data = data;
            ID = id;
        }

        internal SysExMessage(RtMidi.Core.Messages.SysExMessage msg, string midiIn)
        {
            // ToList copies the library's bytes into a new list.
            Data = msg.Data.ToList();
            MidiIn = midiIn;
            ID = string.Empty;
        }

        internal SysExMessage(List<byte> data, string midiIn, string midiOut)
        {
            Data = data;
            MidiIn = midiIn;
            MidiOut = midiOut;
            // ID is set to empty instead of null for messages built from ports.
            ID = string.Empty;
        }

        internal RtMidi.Core.Messages.SysExMessage ToRtMidi()
        {
            // ToArray copies Data, so the outgoing message keeps the bytes as they stand at this
            // call.
            return new RtMidi.Core.Messages.SysExMessage(Data.ToArray());
        }

        public override string ToString()
        {
            StringBuilder display = new StringBuilder();
            for (int j = 0; j < Data.Count; j++)
            {
                // Each byte is written as two lowercase hex digits and a space, so bytes 240 and 1
                // give "Data: f0 01 ".
                display.Append(Data[j].ToString("x2")).Append(" ");
            }
            return "Data: " + display.ToString();
        }

        /// <summary>
        /// Determine if the midi message would generate the same ("result") message as this one.
        /// This means that then one should be ignored.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(object x, object y)
        {
            // Two nulls are equal, but anything that is not a SysExMessage is unequal, even to
            // itself.
            if (x == null && y == null) return true;
            if (x == null || y == null) return false;
            var o1 = x as SysExMessage;
            if (o1 == null) return false;
            var o2 = y as SysExMessage;
            if (o2 == null) return false;

            // Both port names and every byte in order must match; ID is not compared.
            if (o1.MidiIn == o2.MidiIn && o1.Data.SequenceEqual(o2.Data)) return true;

            return false;
        }

        public int GetHashCode(object obj)
        {
            if (obj == null) return 0;
            var o = obj as SysExMessage;
            if (o == null) return 0;
            // Combines the port and every byte, so messages that Equals matches hash alike.
            HashCode hash = new HashCode();
            hash.Add(o.MidiIn);
            foreach (byte b in o.Data) hash.Add(b);
            return hash.ToHashCode();
        }
        public SysExMessage Clone()
        {
            // The copy is shallow, so the clone shares the same Data list.
            return (SysExMessage)this.MemberwiseClone();
        }

    }


}
