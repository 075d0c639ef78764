/*
 * Wraps a MIDI pitch bend with an ID and optional port names. It converts to and from the
 * RtMidi.Core message and compares messages by port and channel, so a repeat can be skipped. The
 * bend amount itself is the writable Value.
 */
namespace Midi.Messages
{
    public class PitchBendMessage : IMessage
    {
        public int Channel { get; }
        public int Value { get; set; }
        // iMessage interface
        public string ID { get; set; }
        public string MidiOut { get; set; }
        public string MidiIn { get; set; }

        public PitchBendMessage(string id, int channel, int value, string midiIn="", string midiOut ="")
        {
            Channel = channel;
            Value = value;
            ID = id;
            if (!string.IsNullOrWhiteSpace(midiIn)) MidiIn = midiIn;
            // Whitespace or empty names leave the port null, and null ports match each other in
            // SameAs.
            if (!string.IsNullOrWhiteSpace(midiOut)) MidiOut = midiOut;
        }

        /// <summary>
        /// ID and both ports stay null when built from the library message.
        /// </summary>
        internal PitchBendMessage(RtMidi.Core.Messages.PitchBendMessage msg)
        {
            Channel = (int)msg.Channel;
            Value = msg.Value;
        }

        internal RtMidi.Core.Messages.PitchBendMessage ToRtMidi()
        {
            // Channel is cast directly to the library's channel enum and Value is passed on
            // unchanged, so both must already fit the library's ranges.
            return new RtMidi.Core.Messages.PitchBendMessage((RtMidi.Core.Enums.Channel)Channel, Value);
        }

        public override string ToString()
        {
            return $"PitchBendMessage, InPort:{MidiIn}, OutPort:{MidiOut}, Channel:{Channel}, Value:{Value}";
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
            var o = other as PitchBendMessage;
            if (o == null) return false;

            // Value is ignored, so every bend on the same port and channel counts as the same
            // message.
            if (this.MidiIn == o.MidiIn && this.Channel == o.Channel) return true;

            return false;

        }
        public PitchBendMessage Clone()
        {
            return (PitchBendMessage)this.MemberwiseClone();
        }
    }

}
