/*
 * Wraps a MIDI per-key pressure message with an ID and optional port names. It converts to the
 * RtMidi.Core form for sending and compares messages by port, channel and key, so a repeat can be
 * skipped. Value reads Pressure and discards writes.
 */
using RtMidi.Core.Messages;

namespace Midi.Messages
{
    public class PolyphonicKeyPressureMessage : IMessage
    {
        public int Channel { get; }
        public int Key { get; }
        public int Pressure { get; }

        // iMessage interface
        public int Value { get => Pressure; set { } }                              // interface member
        public string MidiOut { get; set; }
        public string MidiIn { get; set; }
        // iMessage interface
        public string ID { get; set; }

        public PolyphonicKeyPressureMessage(string id, int channel, int key, int pressure, string midiIn="", string midiOut="")
        {
            Channel = channel;
            Key = key;
            Pressure = pressure;
            ID = id;
            if (!string.IsNullOrWhiteSpace(midiIn)) MidiIn = midiIn;
            // Blank names leave MidiIn and MidiOut null; SameAs then matches only another null
            // port.
            if (!string.IsNullOrWhiteSpace(midiOut)) MidiOut = midiOut;
        }

        internal RtMidi.Core.Messages.PolyphonicKeyPressureMessage ToRtMidi()
        {
            // Channel and Key are cast straight to the library enums, so both must already use
            // that numbering.
            return new RtMidi.Core.Messages.PolyphonicKeyPressureMessage((RtMidi.Core.Enums.Channel)Channel, (RtMidi.Core.Enums.Key)Key, Pressure);
        }

        public override string ToString()
        {
            return $"PolyphonicKeyPressureMessage, Port:{MidiIn}, Channel:{Channel}, Pressure:{Pressure}";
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
            var o = other as PolyphonicKeyPressureMessage;
            if (o == null) return false;

            // Pressure is not compared, so new pressure on the same key, channel and port counts
            // as the same message.
            if (this.MidiIn == o.MidiIn && this.Channel == o.Channel  && this.Key == o.Key ) return true;

            return false;

        }
        public PolyphonicKeyPressureMessage Clone()
        {
            // The shallow copy keeps the same ID and port names.
            return (PolyphonicKeyPressureMessage)this.MemberwiseClone();
        }

    }
}
