// Plugs the default ports into the RtMidi.Core stand-in, connects to them, plays the DAW on the
// other end, and prints what went each way.
using Midi;
using RtMidi.Core;
using RtMidi.Core.Devices;
using RtMidi.Core.Enums;
using Rt = RtMidi.Core.Messages;

MidiDeviceManager.Default.AddVirtualPort(MidiController.MidiInDefaultPort);
MidiDeviceManager.Default.AddVirtualPort(MidiController.MidiOutDefaultPort);

// The DAW's side: it sends on the plug-in's input port and listens on its output port.
IMidiOutputDevice daw = MidiDeviceManager.Default.OutputDevices.First(d => d.Name == MidiController.MidiInDefaultPort).CreateDevice();
IMidiInputDevice dawListens = MidiDeviceManager.Default.InputDevices.First(d => d.Name == MidiController.MidiOutDefaultPort).CreateDevice();
dawListens.ControlChange += (IMidiInputDevice _, in Rt.ControlChangeMessage m) => Console.WriteLine($"DAW got     control change: channel {(int)m.Channel}, control {m.Control}, value {m.Value}");
dawListens.NoteOn += (IMidiInputDevice _, in Rt.NoteOnMessage m) => Console.WriteLine($"DAW got     note on: channel {(int)m.Channel}, key {(int)m.Key}, velocity {m.Velocity}");
daw.Open();
dawListens.Open();

var connection = new Connection("example", MidiController.MidiInDefaultPort, MidiController.MidiOutDefaultPort);
connection.ControlChangeReceivedEvent += (m, chain) => Console.WriteLine($"Plug-in got control change: channel {m.Channel}, control {m.Control}, value {m.Value}");
connection.PitchBendReceivedEvent += (m, chain) => Console.WriteLine($"Plug-in got pitch bend: channel {m.Channel}, value {m.Value}");

for (int i = 0; i < 100 && !connection.IsConnected; i++) Thread.Sleep(20);
Thread.Sleep(50);
Console.WriteLine($"Connected: {connection.IsConnected}");

connection.Send_ControlChange(0, 7, 100);
connection.Send_NoteOn(0, 60, 127);
daw.Send(new Rt.ControlChangeMessage((Channel)0, 10, 64));
daw.Send(new Rt.PitchBendMessage((Channel)1, 8192));

Console.WriteLine($"State: control 10 = {connection.GetState_ControlChange(0, 10)}, pitch bend channel 1 = {connection.GetState_PitchBend(1)}");

connection.Dispose();
MidiController.Instance.Stop();
