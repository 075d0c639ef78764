namespace Midi.Messages
{
    /// <summary>
    /// Snapshot of a port's time code position.
    /// </summary>
    public class TimeMessage : IMessage
    {
        public int Channel { get; }
        public int Hour { get; set; }
        public int Minute { get; set; }
        public int Second { get; set; }
        public int Frame { get; set; }
        public int SMPTEtype { get; set; }

        /// AS iMessage interface
        public int Value { get => Hour; set { } }
        /// AS iMessage interface
        public string ID { get; set; }
        internal string MidiOut { get; set; }
        internal string MidiIn { get; set; }

        /// <summary>
        /// Copies the fields at construction, so later time code changes do not update it.
        /// </summary>
        internal TimeMessage(TimeCodeData timeData, string inPort)
        {
            MidiIn = inPort;
            ID = string.Empty;
            Hour = timeData.Hour;
            Minute = timeData.Minute;
            Second = timeData.Second;
            Frame = timeData.Frame;
            SMPTEtype = timeData.SMPTEtype;
        }

        public override string ToString()
        {
            return $"TimeMessage, Port:{MidiIn}, {Hour:D2}.{Minute:D2}\n{Second:D2}.{Frame:D2}";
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
            var o = other as TimeMessage;
            if (o == null) return false;

            // Any two messages from one port count as the same message, whatever their time.
            if (this.MidiIn == o.MidiIn ) return true;

            return false;

        }
        public TimeMessage Clone()
        {
            return (TimeMessage)this.MemberwiseClone();
        }
    }

}
