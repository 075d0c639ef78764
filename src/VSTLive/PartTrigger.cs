/*
 * Pairs a song position with a Part, with no logic.
 */
using RtMidi.Core.Enums;

namespace Midi.VSTLive
{
    internal class PartTrigger
    {
        public SongPosition TriggerPosition { get; set; }
        public Part Part { get; set; }
    }
 }
