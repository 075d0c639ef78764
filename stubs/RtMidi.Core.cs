// Stand-in for RtMidi.Core, the MIDI port library, which the package registry does not serve.
// Its ports are virtual: AddVirtualPort plugs one in, listed both as an input and as an output
// like a loopback cable, and RemoveVirtualPort unplugs it. A message sent on an output reaches
// every open input of the same port name, on the sender's thread. Only what the library calls is
// here, plus what a caller playing the other end of a port needs.
using RtMidi.Core.Devices;
using RtMidi.Core.Devices.Infos;
using RtMidi.Core.Enums;
using RtMidi.Core.Messages;

namespace RtMidi.Core
{
    public class MidiDeviceManager
    {
        public static MidiDeviceManager Default { get; } = new MidiDeviceManager();

        private readonly object portLock = new object();
        private readonly List<string> ports = new List<string>();
        private readonly List<MidiInputDevice> openInputs = new List<MidiInputDevice>();

        public IEnumerable<IMidiInputDeviceInfo> InputDevices
        {
            get { lock (portLock) return ports.Select(p => new MidiInputDeviceInfo(p)).ToList(); }
        }

        public IEnumerable<IMidiOutputDeviceInfo> OutputDevices
        {
            get { lock (portLock) return ports.Select(p => new MidiOutputDeviceInfo(p)).ToList(); }
        }

        public void AddVirtualPort(string name)
        {
            lock (portLock)
            {
                if (!ports.Contains(name)) ports.Add(name);
            }
        }

        public void RemoveVirtualPort(string name)
        {
            lock (portLock) ports.Remove(name);
        }

        internal bool IsPlugged(string name)
        {
            lock (portLock) return ports.Contains(name);
        }

        internal void SetOpen(MidiInputDevice device, bool isOpen)
        {
            lock (portLock)
            {
                openInputs.Remove(device);
                if (isOpen) openInputs.Add(device);
            }
        }

        /// <summary>
        /// Hands the message to every open input of the port; false when the port is unplugged.
        /// </summary>
        internal bool Deliver(string name, object message)
        {
            List<MidiInputDevice> receivers;
            lock (portLock)
            {
                if (!ports.Contains(name)) return false;
                receivers = openInputs.Where(d => d.Name == name).ToList();
            }
            // Handlers run on the sending thread before Send returns, whereas the real library
            // raises input events from its own callback thread.
            foreach (var device in receivers) device.Receive(message);
            return true;
        }
    }
}

namespace RtMidi.Core.Devices.Infos
{
    public interface IMidiInputDeviceInfo
    {
        string Name { get; }
        IMidiInputDevice CreateDevice();
    }

    public interface IMidiOutputDeviceInfo
    {
        string Name { get; }
        IMidiOutputDevice CreateDevice();
    }

    internal record MidiInputDeviceInfo(string Name) : IMidiInputDeviceInfo
    {
        public IMidiInputDevice CreateDevice() => new MidiInputDevice(Name);
    }

    internal record MidiOutputDeviceInfo(string Name) : IMidiOutputDeviceInfo
    {
        public IMidiOutputDevice CreateDevice() => new MidiOutputDevice(Name);
    }
}

namespace RtMidi.Core.Devices
{
    public delegate void MessageReceivedHandler<TMessage>(IMidiInputDevice sender, in TMessage msg);

    public interface IMidiDevice : IDisposable
    {
        string Name { get; }
        bool IsOpen { get; }
        bool Open();
        void Close();
    }

    public interface IMidiInputDevice : IMidiDevice
    {
        event MessageReceivedHandler<ControlChangeMessage> ControlChange;
        event MessageReceivedHandler<NoteOnMessage> NoteOn;
        event MessageReceivedHandler<NoteOffMessage> NoteOff;
        event MessageReceivedHandler<ProgramChangeMessage> ProgramChange;
        event MessageReceivedHandler<SysExMessage> SysEx;
        event MessageReceivedHandler<ChannelPressureMessage> ChannelPressure;
        event MessageReceivedHandler<PitchBendMessage> PitchBend;
        event MessageReceivedHandler<PolyphonicKeyPressureMessage> PolyphonicKeyPressure;
        event MessageReceivedHandler<MidiTimeCodeQuarterFrameMessage> MidiTimeCodeQuarterFrame;
        event MessageReceivedHandler<MidiClockMessage> MidiClock;
        event MessageReceivedHandler<NrpnMessage> Nrpn;
    }

    public interface IMidiOutputDevice : IMidiDevice
    {
        bool Send(in ControlChangeMessage msg);
        bool Send(in NoteOnMessage msg);
        bool Send(in NoteOffMessage msg);
        bool Send(in ProgramChangeMessage msg);
        bool Send(in SysExMessage msg);
        bool Send(in ChannelPressureMessage msg);
        bool Send(in PitchBendMessage msg);
        bool Send(in PolyphonicKeyPressureMessage msg);
        bool Send(in MidiTimeCodeQuarterFrameMessage msg);
        bool Send(in MidiClockMessage msg);
        bool Send(in NrpnMessage msg);
    }

    internal class MidiInputDevice : IMidiInputDevice
    {
        private bool opened;

        public MidiInputDevice(string name) { Name = name; }

        public string Name { get; }
        public bool IsOpen => opened && MidiDeviceManager.Default.IsPlugged(Name);

        public event MessageReceivedHandler<ControlChangeMessage> ControlChange;
        public event MessageReceivedHandler<NoteOnMessage> NoteOn;
        public event MessageReceivedHandler<NoteOffMessage> NoteOff;
        public event MessageReceivedHandler<ProgramChangeMessage> ProgramChange;
        public event MessageReceivedHandler<SysExMessage> SysEx;
        public event MessageReceivedHandler<ChannelPressureMessage> ChannelPressure;
        public event MessageReceivedHandler<PitchBendMessage> PitchBend;
        public event MessageReceivedHandler<PolyphonicKeyPressureMessage> PolyphonicKeyPressure;
        public event MessageReceivedHandler<MidiTimeCodeQuarterFrameMessage> MidiTimeCodeQuarterFrame;
        public event MessageReceivedHandler<MidiClockMessage> MidiClock;
        public event MessageReceivedHandler<NrpnMessage> Nrpn;

        public bool Open()
        {
            opened = MidiDeviceManager.Default.IsPlugged(Name);
            MidiDeviceManager.Default.SetOpen(this, opened);
            return opened;
        }

        public void Close()
        {
            opened = false;
            MidiDeviceManager.Default.SetOpen(this, false);
        }

        public void Dispose() => Close();

        internal void Receive(object message)
        {
            switch (message)
            {
                case ControlChangeMessage m: ControlChange?.Invoke(this, in m); break;
                case NoteOnMessage m: NoteOn?.Invoke(this, in m); break;
                case NoteOffMessage m: NoteOff?.Invoke(this, in m); break;
                case ProgramChangeMessage m: ProgramChange?.Invoke(this, in m); break;
                case SysExMessage m: SysEx?.Invoke(this, in m); break;
                case ChannelPressureMessage m: ChannelPressure?.Invoke(this, in m); break;
                case PitchBendMessage m: PitchBend?.Invoke(this, in m); break;
                case PolyphonicKeyPressureMessage m: PolyphonicKeyPressure?.Invoke(this, in m); break;
                case MidiTimeCodeQuarterFrameMessage m: MidiTimeCodeQuarterFrame?.Invoke(this, in m); break;
                case MidiClockMessage m: MidiClock?.Invoke(this, in m); break;
                case NrpnMessage m: Nrpn?.Invoke(this, in m); break;
            }
        }
    }

    internal class MidiOutputDevice : IMidiOutputDevice
    {
        private bool opened;

        public MidiOutputDevice(string name) { Name = name; }

        public string Name { get; }
        public bool IsOpen => opened && MidiDeviceManager.Default.IsPlugged(Name);

        public bool Open() => opened = MidiDeviceManager.Default.IsPlugged(Name);
        public void Close() => opened = false;
        public void Dispose() => Close();

        public bool Send(in ControlChangeMessage msg) => Deliver(msg);
        public bool Send(in NoteOnMessage msg) => Deliver(msg);
        public bool Send(in NoteOffMessage msg) => Deliver(msg);
        public bool Send(in ProgramChangeMessage msg) => Deliver(msg);
        public bool Send(in ChannelPressureMessage msg) => Deliver(msg);
        public bool Send(in PitchBendMessage msg) => Deliver(msg);
        public bool Send(in PolyphonicKeyPressureMessage msg) => Deliver(msg);
        public bool Send(in MidiTimeCodeQuarterFrameMessage msg) => Deliver(msg);
        public bool Send(in MidiClockMessage msg) => Deliver(msg);
        public bool Send(in NrpnMessage msg) => Deliver(msg);

        /// <summary>
        /// The receiver gets the bytes between F0 and F7, as a MIDI driver hands them on.
        /// </summary>
        public bool Send(in SysExMessage msg)
        {
            IEnumerable<byte> data = msg.Data;
            if (data.FirstOrDefault() == 0xF0) data = data.Skip(1);
            if (data.LastOrDefault() == 0xF7) data = data.SkipLast(1);
            return Deliver(new SysExMessage(data.ToArray()));
        }

        private bool Deliver(object message)
        {
            return opened && MidiDeviceManager.Default.Deliver(Name, message);
        }
    }
}

namespace RtMidi.Core.Enums
{
    /// <summary>MIDI channel, 0 to 15.</summary>
    public enum Channel { }

    /// <summary>Note number, 0 to 127.</summary>
    public enum Key { }
}

namespace RtMidi.Core.Messages
{
    public readonly record struct ControlChangeMessage(Channel Channel, int Control, int Value);

    public readonly record struct NoteOnMessage(Channel Channel, Key Key, int Velocity);

    public readonly record struct NoteOffMessage(Channel Channel, Key Key, int Velocity);

    public readonly record struct ProgramChangeMessage(Channel Channel, int Program);

    public readonly record struct ChannelPressureMessage(Channel Channel, int Pressure);

    public readonly record struct PitchBendMessage(Channel Channel, int Value);

    public readonly record struct PolyphonicKeyPressureMessage(Channel Channel, Key Key, int Pressure);

    public readonly record struct NrpnMessage(Channel Channel, int Parameter, int Value);

    public readonly record struct SysExMessage(byte[] Data);

    /// <summary>MessageType is the piece number 0 to 7, Values its four data bits.</summary>
    public readonly record struct MidiTimeCodeQuarterFrameMessage(int MessageType, int Values);

    public readonly record struct MidiClockMessage(MidiClockMessage.eClockMessageType ClockMessageType)
    {
        public enum eClockMessageType
        {
            Clock,
            Start,
            Stop,
            Continue
        }
    }
}
