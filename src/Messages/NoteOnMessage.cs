/*
 * Wraps a MIDI note-on with an ID and optional in and out port names. It converts to and from the
 * RtMidi.Core note-on and compares messages by port, channel and key, so a repeat can be skipped.
 * Value reads Velocity and discards anything written to it.
 */
namespace Midi.Messages
{
    public class NoteOnMessage : IMessage
    {
        public int Channel { get; }
        public int Key { get; }
        public int Velocity { get; }
        // iMessage interface
        public int Value { get => Velocity; set { } }

        // iMessage interface
        public string ID { get; set; }
        public string MidiOut { get; set; }
        public string MidiIn { get; set; }

        public NoteOnMessage(string id, int channel, int key, int velocity, string midiIn="", string midiOut ="")
        {
            Channel = channel;
            Key = key;
            Velocity = velocity;
            ID = id;
            if (!string.IsNullOrWhiteSpace(midiIn)) MidiIn = midiIn;
            // Blank or whitespace names leave the port null rather than empty; null ports match
            // each other in SameAs.
            if (!string.IsNullOrWhiteSpace(midiOut)) MidiOut = midiOut;
        }

        /// <summary>
        /// A note-on taken from the library keeps channel, key and velocity, while ID and both
        /// ports stay null.
        /// </summary>
        internal NoteOnMessage(RtMidi.Core.Messages.NoteOnMessage msg)
        {
            Channel = (int)msg.Channel;
            Key = (int)msg.Key;
            Velocity = msg.Velocity;
        }

        internal RtMidi.Core.Messages.NoteOnMessage ToRtMidi()
        {
            // Channel and Key are cast straight to the library's enums, so they must already use
            // that numbering.
            return new RtMidi.Core.Messages.NoteOnMessage((RtMidi.Core.Enums.Channel)Channel, (RtMidi.Core.Enums.Key)Key, Velocity);
        }

        public override string ToString()
        {
            return $"NoteOnMessage, InPort:{MidiIn}, OutPort:{MidiOut}, Channel:{Channel}, Key:{Key}, Value:{Velocity}";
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
            var o = other as NoteOnMessage;
            if (o == null) return false;

            // Velocity is ignored, so key 60 at velocity 100 and at velocity 0 on the same port
            // and channel count as the same.
            if (this.MidiIn == o.MidiIn && this.Channel == o.Channel && this.Key == o.Key ) return true;

            return false;

        }

        public NoteOnMessage Clone()
        {
            return (NoteOnMessage)this.MemberwiseClone();
        }
    }
}
