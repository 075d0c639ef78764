/*
 * Declares an empty type that Song lists in its Tracks property.
 */
using RtMidi.Core.Enums;

namespace Midi.VSTLive
{
    internal class Track
    {

    }
}
