/*
 * Holds a MIDI NRPN parameter change with an ID and optional port names, sends it as an
 * RtMidi.Core NRPN message and compares messages by port, channel and parameter number so a repeat
 * can be skipped. Value is stored and writable.
 */
namespace Midi.Messages
{
    public class NRPNMessage : IMessage
    {
        public int Channel { get; }
        public int Control { get; }

        // iMessage interface
        public int Value { get; set; }
        // iMessage interface
        public string ID { get; set; }
        public string MidiOut { get; set; }
        public string MidiIn { get; set; }

        public NRPNMessage(string id, int channel, int control, int value, string midiIn="", string midiOut ="")
        {
            Channel = channel;
            Control = control;
            Value = value;
            ID = id;
            // Blank port names leave MidiIn and MidiOut null.
            if (!string.IsNullOrWhiteSpace(midiIn)) MidiIn = midiIn;
            if (!string.IsNullOrWhiteSpace(midiOut)) MidiOut = midiOut;
        }

        /// <summary>
        /// Takes its channel, parameter and value from a plain control change message; ID and ports
        /// stay null.
        /// </summary>
        internal NRPNMessage(RtMidi.Core.Messages.ControlChangeMessage msg)
        {
            Channel = (int)msg.Channel;
            Control = msg.Control;
            Value = msg.Value;
        }

        internal RtMidi.Core.Messages.NrpnMessage ToRtMidi()
        {
            // Channel is cast directly to the library enum, so it must already be in that
            // numbering.
            return new RtMidi.Core.Messages.NrpnMessage((RtMidi.Core.Enums.Channel)Channel, Control, Value);
        }

        public override string ToString()
        {
            return $"NRPNMessage, Port:{MidiIn}, Channel:{Channel}, Control,:{Control}, Value:{Value}";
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
            var o = other as NRPNMessage;
            if (o == null) return false;

            // Value is left out of the comparison, so any new value for the same parameter on the
            // same port and channel counts as the same.
            if (this.MidiIn == o.MidiIn && this.Channel == o.Channel && this.Control == o.Control) return true ;

            return false;

        }

        public NRPNMessage Clone()
        {
            return (NRPNMessage)this.MemberwiseClone();
        }
    }

}
