using System.Diagnostics;
using RtMidi.Core;
using RtMidi.Core.Devices;
using RtMidi.Core.Messages;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Midi.Tests
{
    /// <summary>
    /// The library's singletons are shared by the whole run; this stops them, and with them the
    /// port watcher thread, once every test has run.
    /// </summary>
    public class MidiFixture : IDisposable
    {
        public void Dispose() => MidiController.Instance.Stop();
    }

    [CollectionDefinition("Midi")]
    public class MidiCollection : ICollectionFixture<MidiFixture> { }

    /// <summary>
    /// The far side of a pair of stand-in ports with unique names: what it sends arrives on the
    /// library's input port LibraryIn, and it hears what the library sends on LibraryOut.
    /// </summary>
    internal sealed class OtherEnd
    {
        private static int count;
        private readonly List<object> heard = new List<object>();

        public string LibraryIn { get; }
        public string LibraryOut { get; }
        public IMidiOutputDevice Output { get; }

        public OtherEnd(string name)
        {
            name = $"{name} {Interlocked.Increment(ref count)}";
            LibraryIn = name + " in";
            LibraryOut = name + " out";
            MidiDeviceManager.Default.AddVirtualPort(LibraryIn);
            MidiDeviceManager.Default.AddVirtualPort(LibraryOut);
            Output = MidiDeviceManager.Default.OutputDevices.First(d => d.Name == LibraryIn).CreateDevice();
            Output.Open();
            IMidiInputDevice input = MidiDeviceManager.Default.InputDevices.First(d => d.Name == LibraryOut).CreateDevice();
            input.ControlChange += (IMidiInputDevice _, in ControlChangeMessage m) => Hear(m);
            input.NoteOn += (IMidiInputDevice _, in NoteOnMessage m) => Hear(m);
            input.NoteOff += (IMidiInputDevice _, in NoteOffMessage m) => Hear(m);
            input.PitchBend += (IMidiInputDevice _, in PitchBendMessage m) => Hear(m);
            input.ProgramChange += (IMidiInputDevice _, in ProgramChangeMessage m) => Hear(m);
            input.ChannelPressure += (IMidiInputDevice _, in ChannelPressureMessage m) => Hear(m);
            input.Nrpn += (IMidiInputDevice _, in NrpnMessage m) => Hear(m);
            input.SysEx += (IMidiInputDevice _, in SysExMessage m) => Hear(m);
            input.Open();
        }

        private void Hear(object message)
        {
            lock (heard) heard.Add(message);
        }

        public List<T> Heard<T>()
        {
            lock (heard) return heard.OfType<T>().ToList();
        }

        public void Forget()
        {
            lock (heard) heard.Clear();
        }

        public List<byte[]> HeardSysEx => Heard<SysExMessage>().Select(m => m.Data).ToList();

        public void SendSysEx(params byte[] data) => Output.Send(new SysExMessage(data));
    }

    internal static class Mcu
    {
        private static int lastDevice = 1;
        private static OtherEnd main;

        /// <summary>Device numbers are keys of the shared MCUDeviceController: one per test.</summary>
        public static int NextDevice() => Interlocked.Increment(ref lastDevice);

        /// <summary>
        /// The other end of device 1, the lowest-numbered device and no extender, so the main
        /// device of the run.
        /// </summary>
        public static OtherEnd Main
        {
            get
            {
                if (main == null) Connect(main = new OtherEnd("main"), 1, "main");
                return main;
            }
        }

        public static List<bool> Extenders(params int[] extenders) => Enumerable.Range(1, 100).Select(extenders.Contains).ToList();

        public static MCUConnection Connect(OtherEnd end, int device, string id = "mcu", int vuTimeout = 3000, bool allowEventToOriginator = false)
        {
            var mcu = new MCUConnection(id, device, end.LibraryIn, end.LibraryOut, vuTimeout, Extenders(), allowEventToOriginator);
            Wait.Connected(() => mcu.IsConnected);
            return mcu;
        }
    }

    internal static class Wait
    {
        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(5);
            }
            return true;
        }

        /// <summary>
        /// The watcher opens a port before it subscribes to it, so a moment is left after that.
        /// </summary>
        public static void Connected(Func<bool> isConnected)
        {
            Assert.True(Until(isConnected), "ports not connected");
            Thread.Sleep(30);
        }
    }
}
