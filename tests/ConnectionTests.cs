using RtMidi.Core;
using RtMidi.Core.Enums;
using Xunit;
using Rt = RtMidi.Core.Messages;

namespace Midi.Tests
{
    [Collection("Midi")]
    public class ConnectionTests
    {
        [Fact]
        public void PortPluggedAfterAttachIsConnectedAndItsUnplugReported()
        {
            // GUID suffixes keep the port names unique, so ports left plugged by other tests never
            // clash with these.
            string inPort = "Late in " + Guid.NewGuid(), outPort = "Late out " + Guid.NewGuid();
            var reports = new List<(string, bool, bool)>();
            // The connection is made while neither port exists, so IsConnected starts false and
            // must turn true without a new Connection once both ports are plugged.
            using var connection = new Connection("ports", inPort, outPort);
            connection.MidiPorts_StateChangedEvent += (port, isInput, exists) => { lock (reports) reports.Add((port, isInput, exists)); };
            Assert.False(connection.IsConnected);

            MidiDeviceManager.Default.AddVirtualPort(inPort);
            MidiDeviceManager.Default.AddVirtualPort(outPort);
            Wait.Connected(() => connection.IsConnected);
            Assert.Contains(inPort, MidiController.Instance.GetMidiInPorts());
            Assert.Contains(outPort, MidiController.Instance.GetMidiOutPorts());
            // Each report is (port name, is input, exists); the handler and the checks lock the
            // list because reports can still be added while the test reads it.
            lock (reports) Assert.Contains((inPort, true, true), reports);
            lock (reports) Assert.Contains((outPort, false, true), reports);

            MidiDeviceManager.Default.RemoveVirtualPort(inPort);
            // Unplugging only the input port is enough for IsConnected to go false.
            Assert.True(Wait.Until(() => { lock (reports) return reports.Contains((inPort, true, false)); }));
            Assert.False(connection.IsConnected);
        }

        [Fact]
        public void SentMessagesArriveAtTheOtherEnd()
        {
            var end = new OtherEnd("send");
            using var connection = new Connection("sender", end.LibraryIn, end.LibraryOut);
            Wait.Connected(() => connection.IsConnected);

            Assert.True(connection.Send_ControlChange(2, 7, 100));
            Assert.True(connection.Send_NoteOn(0, 60, 90));
            // The SysEx text mixes space, dash, comma and semicolon separators; the stub's output
            // strips F0 and F7, so the other end hears just 7E 7F 09 01.
            Assert.True(connection.Send_SysEx("F0 7E-7F,09;01 F7"));

            Assert.Equal(new Rt.ControlChangeMessage((Channel)2, 7, 100), Assert.Single(end.Heard<Rt.ControlChangeMessage>()));
            Assert.Equal(new Rt.NoteOnMessage((Channel)0, (Key)60, 90), Assert.Single(end.Heard<Rt.NoteOnMessage>()));
            Assert.Equal(new byte[] { 0x7E, 0x7F, 0x09, 0x01 }, Assert.Single(end.HeardSysEx));

            // Two messages differing only in their first argument and holding the same bytes count
            // as equal and hash alike.
            var sysEx = new Messages.SysExMessage("a", new List<byte> { 0x7E, 0x01 });
            var same = new Messages.SysExMessage("b", new List<byte> { 0x7E, 0x01 });
            Assert.True(sysEx.Equals(sysEx, same));
            Assert.Equal(sysEx.GetHashCode(sysEx), sysEx.GetHashCode(same));
        }

        [Fact]
        public void ReceivesWhatTheOtherEndSendsOnItsOwnInputOnly()
        {
            var end = new OtherEnd("receive");
            var elsewhere = new OtherEnd("elsewhere");
            using var connection = new Connection("receiver", end.LibraryIn, end.LibraryOut);
            using var other = new Connection("other", elsewhere.LibraryIn, elsewhere.LibraryOut);
            Wait.Connected(() => connection.IsConnected && other.IsConnected);
            var received = new List<Messages.ControlChangeMessage>();
            connection.ControlChangeReceivedEvent += (m, chain) => received.Add(m);

            // The message on the other pair's port must not reach this connection; only the one
            // from end.Output arrives, with MidiIn set to the port it came in on.
            elsewhere.Output.Send(new Rt.ControlChangeMessage((Channel)1, 20, 5));
            end.Output.Send(new Rt.ControlChangeMessage((Channel)1, 21, 6));

            var message = Assert.Single(received);
            Assert.Equal((1, 21, 6, end.LibraryIn), (message.Channel, message.Control, message.Value, message.MidiIn));
        }

        [Fact]
        public void SentEventsReachOtherConnectionsAndTheSenderOnlyIfAllowed()
        {
            // All three connections use one internal port as both input and output.
            string port = MidiController.Instance.GetInternalPorts(6)[5];
            using var sender = new Connection("sender", port, port);
            using var listener = new Connection("listener", port, port);
            using var hearsItself = new Connection("hears itself", port, port, true);
            var heard = new List<string>();
            sender.ControlChangeSentEvent += (m, chain) => heard.Add("sender");
            listener.ControlChangeSentEvent += (m, chain) => heard.Add("listener");
            hearsItself.ControlChangeSentEvent += (m, chain) => heard.Add("hears itself");

            sender.Send_ControlChange(0, 1, 2);
            hearsItself.Send_ControlChange(0, 1, 3);

            // Traced: the sender's send raises the sent event on listener and hearsItself but not
            // on the sender; hearsItself, built with true, then hears its own send along with
            // sender and listener, in creation order.
            Assert.Equal(new[] { "listener", "hears itself", "sender", "listener", "hears itself" }, heard);
        }

        [Fact]
        public void InternalPortLoopsBack()
        {
            string port = MidiController.Instance.GetInternalPorts(7)[6];
            using var connection = new Connection("internal", port, port);
            var received = new List<Messages.NoteOnMessage>();
            connection.NoteOnReceivedEvent += (m, chain) => received.Add(m);

            // received[0] is read right after the call, so the loop-back raises
            // NoteOnReceivedEvent before Send_NoteOn returns.
            Assert.True(connection.Send_NoteOn(3, 64, 127));

            Assert.Equal((3, 64, 127), (received[0].Channel, received[0].Key, received[0].Velocity));
        }
    }
}
