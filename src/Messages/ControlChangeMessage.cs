/*
 * Wraps a MIDI control change with an ID and optional in and out port names. It converts to and
 * from the RtMidi.Core message and compares messages by port, channel and controller number, so a
 * repeat can be skipped. Unlike most message types here, Value is a stored, writable field.
 */
namespace Midi.Messages
{
    public class ControlChangeMessage : IMessage
    {
        public int Channel { get; }
        public int Control { get; }
        // iMessage interface
        public int Value { get; set; }
        // iMessage interface
        public string ID { get; set; }
        public string MidiOut { get; set; }
        public string MidiIn { get; set; }

        public ControlChangeMessage(string id, int channel, int control, int value, string midiIn="", string midiOut="")
        {
            Channel = channel;
            Control = control;
            Value = value;
            ID = id;
            // Whitespace or empty names leave the port null, and null ports match each other in
            // SameAs.
            if (!string.IsNullOrWhiteSpace(midiIn)) MidiIn = midiIn;
            if (!string.IsNullOrWhiteSpace(midiOut)) MidiOut = midiOut;
        }

        /// <summary>
        /// Built from the library message, a control change gets only channel, controller and
        /// value; ID and both ports stay null.
        /// </summary>
        internal ControlChangeMessage(RtMidi.Core.Messages.ControlChangeMessage msg)
        {
            Channel = (int)msg.Channel;
            Control = msg.Control;
            Value = msg.Value;
        }

        internal RtMidi.Core.Messages.ControlChangeMessage ToRtMidi()
        {
            // Channel is cast directly to the library's channel enum, so it has to be in that
            // numbering already.
            return new RtMidi.Core.Messages.ControlChangeMessage((RtMidi.Core.Enums.Channel)Channel, Control, Value);
        }

        public override string ToString()
        {
            return $"ControlChangeMessage, MidiIn:{MidiIn}, MidiOut:{MidiOut}, Channel:{Channel}, Control,:{Control}, Value:{Value}";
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
            var o = other as ControlChangeMessage;
            if (o == null) return false;

            // Value is ignored, so controller 7 at 0 and at 127 on the same port and channel count
            // as the same.
            if (this.MidiIn == o.MidiIn && this.Channel == o.Channel && this.Control == o.Control) return true ;

            return false;
        }

        public ControlChangeMessage Clone()
        {
            return (ControlChangeMessage)this.MemberwiseClone();
        }
    }
}
