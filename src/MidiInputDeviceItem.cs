/*
 * Groups one RtMidi.Core MIDI input device and its device info with a port string, a name and a
 * list of context id strings.
 */
using RtMidi.Core.Devices;
using RtMidi.Core.Devices.Infos;
using RtMidi.Core.Enums;
using Midi.Messages;
using System.Collections.Concurrent;
using static StreamDeckLogger.MyLogger;

namespace Midi
{
    internal class MidiInputDeviceItem
    {
        public string port;
        public string Name;
        public List<string> contextId = new();
        public IMidiInputDevice midiInputDevice;
        public IMidiInputDeviceInfo midiInputDeviceInfo;
        /// <summary>
        /// Starts at DateTime.MaxValue, the largest time a DateTime can hold.
        /// </summary>
        public DateTime latestDetachement = DateTime.MaxValue;
    }
}
