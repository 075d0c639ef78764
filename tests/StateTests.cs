/*
 * Checks MidiStateController and the state reads of Connection. Values received or sent are stored
 * per port, channel and number and can be read back. The tests cover 14-bit controls, previous
 * values and range queries, plus a JSON file that is written on a timer and restored with an age
 * limit. Tests that need live MIDI use an OtherEnd or an internal port; the rest build their own
 * controller and open no ports.
 */
using Midi.Messages;
using RtMidi.Core.Enums;
using Xunit;
using Rt = RtMidi.Core.Messages;

namespace Midi.Tests
{
    [Collection("Midi")]
    public class StateTests
    {
        [Fact]
        public void ConnectionReadsBackTheStateOfWhatItReceived()
        {
            var end = new OtherEnd("state");
            using var connection = new Connection("state", end.LibraryIn, end.LibraryOut);
            Wait.Connected(() => connection.IsConnected);

            end.Output.Send(new Rt.NoteOnMessage((Channel)0, (Key)60, 100));
            // A note on stores its velocity, and the note off with velocity 0 sets the stored
            // value back to 0.
            Assert.Equal(100, connection.GetState_Note(0, 60));
            end.Output.Send(new Rt.NoteOffMessage((Channel)0, (Key)60, 0));
            Assert.Equal(0, connection.GetState_Note(0, 60));

            end.Output.Send(new Rt.ProgramChangeMessage((Channel)1, 5));
            end.Output.Send(new Rt.NrpnMessage((Channel)1, 300, 1234));
            end.Output.Send(new Rt.PitchBendMessage((Channel)2, 9000));
            end.Output.Send(new Rt.ChannelPressureMessage((Channel)3, 0x35));
            end.Output.Send(new Rt.ControlChangeMessage((Channel)0, 7, 7));
            end.Output.Send(new Rt.ControlChangeMessage((Channel)0, 39, 104));

            Assert.Equal(5, connection.GetState_ProgramChange(1));
            Assert.Equal(1234, connection.GetState_NRPN(1, 300));
            Assert.Equal(9000, connection.GetState_PitchBend(2));
            Assert.Equal(0x35, connection.GetState_ChannelPressure(3));
            Assert.Equal(7, connection.GetState_ControlChange(0, 7));
            // Control 135 is read as the 14-bit pair of control 7 (135 - 128) and control 39 (7 +
            // 32): 7 * 128 + 104 = 1000.
            Assert.Equal(1000, connection.GetState_ControlChange(0, 135));
        }

        [Fact]
        public void FourteenBitControlReadsBackThroughBothCalls()
        {
            // One internal port serves as both input and output, so what the connection sends
            // comes back to it without an OtherEnd.
            string port = MidiController.Instance.GetInternalPorts(1)[0];
            using var connection = new Connection("14-bit", port, port);

            connection.Send_ControlChange(0, 135, 1000);

            Assert.Equal(1000, connection.GetState_ControlChange(0, 135));
            // The same value can be reached from the shared state controller by port name alone.
            Assert.Equal(1000, MidiStateController.Instance.GetState_ControlChange(port, 0, 135));
        }

        [Fact]
        public void PreviousMessageIsKeptOnlyWhenTheValueChanges()
        {
            var states = new MidiStateController();
            states.SaveMidiState(new ControlChangeMessage("a", 0, 1, 10, "p"));
            // Saving the same value a second time is expected to leave no previous message.
            states.SaveMidiState(new ControlChangeMessage("a", 0, 1, 10, "p"));
            // The lookup ignores the query's value of 0 and finds the entry saved with 10.
            states.GetState(new ControlChangeMessage("a", 0, 1, 0, "p"), out var state);
            Assert.Null(state.PreviousMessage);

            // The state fetched above reflects this later save, so GetState hands out the stored
            // entry itself: 20 is now its Message and 10 its PreviousMessage.
            states.SaveMidiState(new ControlChangeMessage("a", 0, 1, 20, "p"));

            Assert.Equal(20, state.Message.Value);
            Assert.Equal(10, state.PreviousMessage.Value);
        }

        [Fact]
        public void GetStateInRangeAndItsFallBack()
        {
            var states = new MidiStateController();
            states.SaveMidiState(new ControlChangeMessage("a", 0, 1, 10, "p"));
            var query = new ControlChangeMessage("a", 0, 1, 0, "p");

            // The range 5 to 10 takes in the stored 10 at its upper end. The range 50 to 60 misses
            // it and gives null, unless the last argument is true, which returns the entry anyway.
            Assert.Equal(10, states.GetState(query, 5, 10).Message.Value);
            Assert.Null(states.GetState(query, 50, 60));
            Assert.Equal(10, states.GetState(query, 50, 60, true).Message.Value);
        }

        [Fact]
        public void SavedStateIsWrittenAfterTheIntervalAndRestored()
        {
            // A path in a fresh directory, so File.Exists can only turn true once the controller
            // has written the file.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "state.json");
            using (var states = new MidiStateController())
            {
                states.SaveMidiState(new ControlChangeMessage("a", 0, 1, 10, "p"));
                states.SaveMidiState(new NoteOnMessage("a", 0, 60, 90, "p"));
                states.SaveMidiState(new NRPNMessage("a", 0, 300, 1234, "p"));
                states.SaveMidiState(new ProgramChangeMessage("a", 0, 5, "p"));
                states.SaveMidiState(new PitchBendMessage("a", 0, 9000, "p"));
                states.SaveMidiState(new PolyphonicKeyPressureMessage("a", 5, 61, 33, "p"));
                // Saving with an interval argument of 1; the test allows 4 s for the file to
                // appear, and leaving the using block disposes the controller.
                states.SetSaveState(true, path, 1);
                Assert.True(Wait.Until(() => File.Exists(path), 4000));
            }

            var restored = new MidiStateController();
            // Restore is repeated inside the wait until pitch bend reads back 9000; only then are
            // the other five kinds checked.
            Assert.True(Wait.Until(() => { restored.RestoreSavedState(path); return restored.GetState_PitchBend("p", 0) == 9000; }));
            Assert.Equal(10, restored.GetState_ControlChange("p", 0, 1));
            Assert.Equal(90, restored.GetState_Note("p", 0, 60));
            Assert.Equal(1234, restored.GetState_NRPN("p", 0, 300));
            Assert.Equal(5, restored.GetState_ProgramChange("p", 0));
            // Polyphonic key pressure is stored per channel and key, here channel 5 and key 61.
            Assert.Equal(33, restored.GetState_PolyphonicKeyPressure("p", 5, 61));
        }

        [Fact]
        public void RestoreLeavesOutEntriesOlderThanTheMaximumAge()
        {
            string path = Path.GetTempFileName();
            // Each entry stores Value = control + 40 and an EventTime in round-trip format.
            string Entry(int control, DateTime time) =>
                $"{{\"ControlChangeMessage\":{{\"Channel\":0,\"Control\":{control},\"Value\":{control + 40},\"ID\":\"a\",\"MidiIn\":\"p\"}},\"EventTime\":\"{time:O}\"}}";
            File.WriteAllText(path, $"[{Entry(1, DateTime.Now.AddHours(-2))},{Entry(2, DateTime.Now)}]");
            var states = new MidiStateController();
            // The fourth argument is the maximum age. With 1, the entry two hours old is left out
            // on restore, so control 1 reads 0, while control 2 gives 2 + 40 = 42.
            states.SetSaveState(false, path, 60, 1);

            states.RestoreSavedState(path);

            Assert.Equal(0, states.GetState_ControlChange("p", 0, 1));
            Assert.Equal(42, states.GetState_ControlChange("p", 0, 2));
        }

        [Fact]
        public void UnreadableFileLeavesTheStateAsItWas()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "not json");
            var states = new MidiStateController();
            states.SaveMidiState(new ControlChangeMessage("a", 0, 1, 10, "p"));

            // A file that isn't JSON leaves the saved value 10 in place.
            states.RestoreSavedState(path);

            Assert.Equal(10, states.GetState_ControlChange("p", 0, 1));
        }
    }
}
