/*
 * Wraps a MIDI channel pressure message together with an ID and optional in and out port names. It
 * converts the message to the RtMidi.Core form for sending and compares messages by port and
 * channel, so a repeat can be skipped. Pressure can also be read as two packed nibbles, and Value
 * reads Pressure while ignoring writes.
 */
namespace Midi.Messages
{
    public class ChannelPressureMessage : IMessage
    {
        public int Channel { get; }
        public int Pressure { get; }

        // iMessage interface
        public int Value { get => Pressure;set { } }
        // iMessage interface
        public int Track { get { return (Pressure & 0b11110000) >> 4; } }
        /// <summary>
        /// VU is the low nibble of Pressure and Track, above it, the high nibble; Pressure 53
        /// (0b00110101) gives Track 3 and VU 5.
        /// </summary>
        public int VU { get { return Pressure & 0b00001111; } }
        public string ID { get; set; }
        public string MidiOut { get; set; }
        public string MidiIn { get; set; }

        public ChannelPressureMessage(string id, int channel, int pressure, string midiIn = "", string midiOut = "")
        {
            Channel = channel;
            Pressure = pressure;
            ID = id;
            // Blank or whitespace names leave MidiIn and MidiOut null, not empty, so in SameAs
            // they match only another null port.
            if (!string.IsNullOrWhiteSpace(midiIn)) MidiIn = midiIn;
            if (!string.IsNullOrWhiteSpace(midiOut)) MidiOut = midiOut;
        }

        internal RtMidi.Core.Messages.ChannelPressureMessage ToRtMidi()
        {
            // Channel is cast straight to the library's channel enum, so it must already use that
            // enum's numbering.
            return new RtMidi.Core.Messages.ChannelPressureMessage((RtMidi.Core.Enums.Channel)Channel, Pressure);
        }

        public override string ToString()
        {
            return $"ChannelPressureMessage, Port:{MidiIn}, Channel:{Channel}, Pressure:{Pressure}, Track:{Track}, VU:{VU}";
        }
        /// <summary>
        /// Determine if the midi message would generate the same ("result") message as this one.
        /// This means that then one should be ignored.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool SameAs(object other)
        {
            if (other == null) return false;
            var o = other as ChannelPressureMessage;
            if (o == null) return false;

            // Pressure is not compared, so a new pressure on the same port and channel counts as
            // the same message.
            if (this.MidiIn == o.MidiIn && this.Channel == o.Channel) return true;     // only concered with these fields

            return false;
        }

        public ChannelPressureMessage Clone()
        {
            // The shallow copy keeps the same ID and port names.
            return (ChannelPressureMessage)this.MemberwiseClone();
        }
    }
}
