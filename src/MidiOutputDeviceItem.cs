/*
 * Groups one RtMidi.Core MIDI output device and its device info with a port string, a name and a
 * list of context id strings.
 */
using RtMidi.Core.Devices;
using Midi.Messages;
using RtMidi.Core.Devices.Infos;
using static StreamDeckLogger.MyLogger;

namespace Midi
{
    internal class MidiOutputDeviceItem
    {
        public string port;
        public string Name;
        public List<string> contextId = new();
        public IMidiOutputDevice midiOutputDevice;
        public IMidiOutputDeviceInfo midiOutputDeviceInfo;
        /// <summary>
        /// Starts at DateTime.MaxValue, the largest time a DateTime can hold.
        /// </summary>
        public DateTime latestDetachement = DateTime.MaxValue;
        private bool disposedValue;
    }
}
