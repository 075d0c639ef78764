/*
 * Groups a song's name, tempo and time signature with lists of parts, tracks and part triggers;
 * the lists stay null until assigned.
 */
using System.Collections.Generic;
using RtMidi.Core.Enums;

namespace Midi.VSTLive
{

    internal class Song
    {
        public string Name { get; set; }
        public List<Part> Parts { get; set; }
        public List<Track> Tracks { get; set; }
        public List<PartTrigger> PartTriggers { get; set; }
        public float Tempo { get; set; }
        public string TimeSignature { get; set; }
    }
}
