/*
 * Carries one fader's number and value from the control-surface protocol; Track simply mirrors
 * FaderNr.
 */
namespace Midi
{
    public class MCUFader : MCUProtocolItem
    {
        public byte FaderNr { get; set; }
        public int Value { get; set; }
        public int Track { get { return FaderNr; } }

        public MCUFader() : base() { }

        public MCUFader(int faderNr, int value, bool onSelectedTrack = false) : base()
        {
            // The cast keeps only the low eight bits, so 264 becomes 8.
            FaderNr = (byte)faderNr;
            Value = value;
            OnSelectedTrack = onSelectedTrack;

        }
        public override string ToString()
        {
            return $"FaderNr({FaderNr}), Track({Track}), Value({Value}))";
        }
    }
}
