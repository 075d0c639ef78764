using BarRaider.SdTools;
using RtMidi.Core.Devices.Infos;

namespace Midi.Messages
{
    public interface IMessage
    {
        int Value { get; set; }             // the value member
        int Channel { get; }
        string ID { get; set; }
    }

    /// <summary>
    /// Snapshot of a port's computed tempo, for display.
    /// </summary>
    public class BPMMessage : IMessage
    {
        public int Channel { get; }
        public int BPM { get; set; }

        // as iMessage interface
        public int Value { get => BPM; set {} }
        // as iMessage interface
        public string ID { get ; set ; }

        internal string MidiOut { get; set ;}

        internal string MidiIn { get; set; }

        /// <summary>
        /// Copies the BPM at construction, so later tempo changes do not update it.
        /// </summary>
        internal BPMMessage(TimeCodeData timeData, string inPort)
        {
            MidiIn = inPort;
            ID = string.Empty;
            BPM = timeData.BPM;
        }

        public override string ToString()
        {
            return $"BPMMessage, Port:{MidiIn}, BPM{BPM}";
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
            var o = other as BPMMessage;
            if (o == null) return false;

            // Two messages from one port with equal BPM count as duplicates.
            if (this.MidiIn == o.MidiIn && this.BPM == o.BPM) return true;

            return false;

        }

        public BPMMessage Clone()
        {
            return (BPMMessage)this.MemberwiseClone();
        }
    }

}
