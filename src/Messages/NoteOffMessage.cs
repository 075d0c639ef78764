/*
 * Wraps a MIDI note-off with an ID and optional in and out port names. It converts to and from the
 * RtMidi.Core note-off and compares messages by port, channel and key, so a repeat can be skipped.
 * Value reads Velocity, and writes to it are dropped.
 */
namespace Midi.Messages
{
    public class NoteOffMessage : IMessage
    {
        public int Channel { get; }
        public int Key { get; }
        public int Velocity { get; }

        // as iMessage interface
        public int Value { get => Velocity; set { } }
        // as iMessage interface
        public string ID { get; set; }
        public string MidiOut { get; set; }
        public string MidiIn { get; set; }

        public NoteOffMessage(string id, int channel, int key, int velocity, string midiIn = "", string midiOut = "")
        {
            Channel = channel;
            Key = key;
            Velocity = velocity;
            ID = id;
            if (!string.IsNullOrWhiteSpace(midiIn)) MidiIn = midiIn;
            // Empty or whitespace names leave the matching port null; SameAs then matches only
            // another null port.
            if (!string.IsNullOrWhiteSpace(midiOut)) MidiOut = midiOut;
        }

        /// <summary>
        /// Only channel, key and velocity come from the library message; ID and both ports stay
        /// null.
        /// </summary>
        internal NoteOffMessage(RtMidi.Core.Messages.NoteOffMessage msg)
        {
            Channel = (int)msg.Channel;
            Key = (int)msg.Key;
            Velocity = msg.Velocity;
        }

        internal RtMidi.Core.Messages.NoteOffMessage ToRtMidi()
        {
            // Channel and Key are cast straight to the library's enums, so both must already use
            // that numbering.
            return new RtMidi.Core.Messages.NoteOffMessage((RtMidi.Core.Enums.Channel)Channel, (RtMidi.Core.Enums.Key)Key, Velocity);
        }

        public override string ToString()
        {
            return $"NoteOffMessage, Port:{MidiIn}, Channel:{Channel}, Key:{Key}, Value:{Velocity}";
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
            var o = other as NoteOffMessage;
            if (o == null) return false;

            // Velocity is not compared, so releases of key 60 at velocity 0 and at 64 on one port
            // and channel count as the same.
            if (this.MidiIn == o.MidiIn && this.Channel == o.Channel && this.Key == o.Key ) return true ;

            return false;

        }
        public NoteOffMessage Clone()
        {
            return (NoteOffMessage)this.MemberwiseClone();
        }
    }
}
