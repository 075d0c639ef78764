/*
 * Holds transport state as plain settable values: mostly on/off flags, plus a tempo, a time
 * signature string and a song position. No property checks or updates another.
 */
using RtMidi.Core.Enums;

namespace Midi.VSTLive
{
    internal class Transport
    {
        public bool PositionInBarsAndBeats { get; set; }
        public SongPosition SongPosition { get; set; }
        public bool Rewind { get; set; }
        public bool FastForward { get; set; }
        public bool Cycle { get; set; }
        public bool Stop { get; set; }
        public bool Play { get; set; }
        public float Tempo { get; set; }
        public string TimeSignature { get; set; }
        public bool Metronome { get; set; }
        public bool PreRoll { get; set; }
        public bool Record { get; set; }
    }
}
