/*
 * Pairs a clock time with a bars-and-beats position, with no logic.
 */
using System;
using RtMidi.Core.Enums;

namespace Midi.VSTLive
{
    internal class SongPosition    
    {
        public TimeSpan Clock { get; set; }
        public BarsAndBeats BarsAndBeats { get; set; }
    }
}
