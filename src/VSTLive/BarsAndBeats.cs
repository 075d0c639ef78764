/*
 * Holds a musical position as four plain integer counters, with no logic.
 */
using RtMidi.Core.Enums;

namespace Midi.VSTLive
{
    internal class BarsAndBeats
    {
        public int Bars { get; set; }
        public int Beats { get; set; }
        public int Sixteenth { get; set; }
        public int Ticks { get; set; }
    }
}
