/*
 * Wraps a MIDI program change with an ID and optional port names. It converts to and from the
 * RtMidi.Core message and compares messages by port and channel, so a repeat can be skipped. Value
 * reads Program, and writes to it are dropped.
 */
namespace Midi.Messages
{
    public class ProgramChangeMessage : IMessage
    {
        public int Channel { get; }
        public int Program { get; }

        // iMessage interface
        public int Value { get => Program; set {} }
        // iMessage interface
        public string ID { get; set; }
        public string MidiOut { get; set; }
        public string MidiIn { get; set; }

        public ProgramChangeMessage(string id, int channel, int program, string midiIn="", string midiOut ="")
        {
            Channel = channel;
            Program = program;
            ID = id;
            if (!string.IsNullOrWhiteSpace(midiIn)) MidiIn = midiIn;
            // Empty or whitespace names leave the port null; null ports match each other in
            // SameAs.
            if (!string.IsNullOrWhiteSpace(midiOut)) MidiOut = midiOut;
        }

        /// <summary>
        /// ID and both ports stay null when built from the library message.
        /// </summary>
        internal ProgramChangeMessage(RtMidi.Core.Messages.ProgramChangeMessage msg)
        {
            Channel = (int)msg.Channel;
            Program = msg.Program;
        }

        internal RtMidi.Core.Messages.ProgramChangeMessage ToRtMidi()
        {
            // Channel is cast directly to the library's channel enum, so it must already use that
            // numbering.
            return new RtMidi.Core.Messages.ProgramChangeMessage((RtMidi.Core.Enums.Channel)Channel, Program);
        }

        public override string ToString()
        {
            return $"ProgramChangeMessage, Port:{MidiIn}, Channel:{Channel}, Program:{Program}";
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
            var o = other as ProgramChangeMessage;
            if (o == null) return false;

            // Program is ignored, so switching from program 3 to 4 on the same port and channel
            // counts as the same message.
            if (this.MidiIn == o.MidiIn && this.Channel == o.Channel ) return true ;

            return false;

        }

        public ProgramChangeMessage Clone()
        {
            return (ProgramChangeMessage)this.MemberwiseClone();
        }
    }

}
