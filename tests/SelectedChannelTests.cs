using Midi.Messages;
using RtMidi.Core.Enums;
using Xunit;
using Rt = RtMidi.Core.Messages;

namespace Midi.Tests
{
    [Collection("Midi")]
    public class SelectedChannelTests
    {
        private static SelectedChannelController Selection => SelectedChannelController.Instance;

        /// <summary>The DAW lights the select switch of a strip.</summary>
        private static void Select(OtherEnd end, int track) => end.Output.Send(new Rt.NoteOnMessage((Channel)0, (Key)(24 + track), 127));

        /// <summary>
        /// Returns each NoteOn heard as (key, velocity), velocity 0 included, then clears the log
        /// so the next call sees only what came after; a select-key press shows up as (27, 127)
        /// followed by (27, 0) for track 3.
        /// </summary>
        private static List<(int, int)> NotesHeard(OtherEnd end)
        {
            var notes = end.Heard<Rt.NoteOnMessage>().Select(m => ((int)m.Key, m.Velocity)).ToList();
            end.Forget();
            return notes;
        }

        [Fact]
        public void SelectNoteChangesTheSelectionOnceAfterABurst()
        {
            var end = new OtherEnd("select");
            int device = Mcu.NextDevice();
            using var mcu = Mcu.Connect(end, device);
            int changes = 0;
            SelectedChannelController.SelectedChannelChanged counter = () => Interlocked.Increment(ref changes);
            Selection.SelectedChannelChangedEvent += counter;
            try
            {
                // Lights track 0, turns its light off with velocity 0, then lights track 1, all
                // back to back; after the 200 ms pause the test expects exactly one change event
                // from this burst, for track 1.
                Select(end, 0);
                end.Output.Send(new Rt.NoteOnMessage((Channel)0, (Key)24, 0));
                Select(end, 1);
                Thread.Sleep(200);

                Assert.Equal(1, changes);
                // Along with the track, the selection records the device number and both port
                // names of the connection the select light came from.
                Assert.Equal((1, device, end.LibraryIn, end.LibraryOut), (Selection.SelectedTrack, Selection.SelectedDeviceNr, Selection.SelectedMidiIn, Selection.SelectedMidiOut));

                // Key 26 at velocity 0 clears the light of track 2, which isn't selected, so the
                // selection stays on track 1.
                end.Output.Send(new Rt.NoteOnMessage((Channel)0, (Key)26, 0));
                Assert.Equal(1, Selection.SelectedTrack);
            }
            finally
            {
                // The controller is a singleton, so a handler left attached would keep counting in
                // later tests.
                Selection.SelectedChannelChangedEvent -= counter;
            }
        }

        [Fact]
        public void OnlyTheSelectedTracksControlsArePassedOn()
        {
            var end = new OtherEnd("selected controls");
            using var mcu = Mcu.Connect(end, Mcu.NextDevice());
            var passed = new List<string>();
            SelectedChannelController.MCUReceived_Fader fader = (m, chain) => passed.Add($"fader {m.Channel} {m.Value}");
            SelectedChannelController.MCUReceived_Vpot vpot = (m, chain) => passed.Add($"vpot {m.Control}");
            SelectedChannelController.MCUReceived_VU vu = (m, chain) => passed.Add($"vu {m.Track} {m.VU}");
            SelectedChannelController.MCUReceived_NoteOn note = (m, chain) => passed.Add($"note {m.Key}");
            SelectedChannelController.MCUReceived_LCD lcd = (track, upper, lower) => passed.Add($"lcd {track} {upper}");
            Selection.SelectedFaderReceivedEvent += fader;
            Selection.SelectedVpotReceivedEvent += vpot;
            Selection.SelectedVUReceivedEvent += vu;
            Selection.SelectedNoteOnReceivedEvent += note;
            Selection.SelectedLCDReceivedEvent += lcd;
            try
            {
                // Only track 1 is selected, and every kind of message is then sent for both track
                // 1 and track 2; the expected list holds only the track 1 entries, in arrival
                // order.
                Select(end, 1);
                foreach (int track in new[] { 1, 2 })
                {
                    // The pitch bend channel is the track, so this is the fader of track 1 or 2.
                    end.Output.Send(new Rt.PitchBendMessage((Channel)track, 1000));
                    // Control 0x30 + track, so 0x31 = 49 for track 1, which is the number printed
                    // as the vpot control.
                    end.Output.Send(new Rt.ControlChangeMessage((Channel)0, 0x30 + track, 5));
                    // The high nibble carries the track and the low nibble the level: 0x15 is
                    // level 5 on track 1, and 0x25 is the same level on track 2.
                    end.Output.Send(new Rt.ChannelPressureMessage((Channel)0, track * 16 + 5));
                    // Key 8 + track gives 9 for track 1, reported as note 9.
                    end.Output.Send(new Rt.NoteOnMessage((Channel)0, (Key)(8 + track), 127));
                }
                // Writes Vox at LCD position 7, which falls on track 1; the upper text comes back
                // as Vox padded with spaces to seven characters.
                end.SendSysEx(0xF0, 0x00, 0x00, 0x66, 0x14, 0x12, 7, (byte)'V', (byte)'o', (byte)'x', 0xF7);

                Assert.Equal(new[] { "fader 1 1000", "vpot 49", "vu 1 5", "note 9", "lcd 1 Vox    " }, passed);
            }
            finally
            {
                Selection.SelectedFaderReceivedEvent -= fader;
                Selection.SelectedVpotReceivedEvent -= vpot;
                Selection.SelectedVUReceivedEvent -= vu;
                Selection.SelectedNoteOnReceivedEvent -= note;
                Selection.SelectedLCDReceivedEvent -= lcd;
            }
        }

        [Fact]
        public void LevelsThatRepeatAnEarlierOneArePassedOn()
        {
            var end = new OtherEnd("repeated levels");
            using var mcu = Mcu.Connect(end, Mcu.NextDevice());
            var levels = new List<int>();
            var faders = new List<int>();
            SelectedChannelController.MCUReceived_VU vu = (m, chain) => levels.Add(m.VU);
            SelectedChannelController.MCUReceived_Fader fader = (m, chain) => faders.Add(m.Channel);
            Selection.SelectedVUReceivedEvent += vu;
            Selection.SelectedFaderReceivedEvent += fader;
            try
            {
                Select(end, 1);
                // Levels 5, 6, 6, 5 on track 1: only a level equal to the one just before it is
                // dropped, so the closing 5 still passes although it repeats the first.
                foreach (int level in new[] { 5, 6, 6, 5 })
                    end.Output.Send(new Rt.ChannelPressureMessage((Channel)0, 0x10 + level));
                end.Output.Send(new Rt.PitchBendMessage((Channel)1, 1000));
                // Moving the selection to track 2 moves the fader handler with it: channel 1's
                // fader passed before, and channel 2's passes now.
                Select(end, 2);
                end.Output.Send(new Rt.PitchBendMessage((Channel)2, 1000));

                Assert.Equal(new[] { 5, 6, 5 }, levels);
                Assert.Equal(new[] { 1, 2 }, faders);
            }
            finally
            {
                Selection.SelectedVUReceivedEvent -= vu;
                Selection.SelectedFaderReceivedEvent -= fader;
            }
        }

        [Fact]
        public void SendsReachTheSelectedTrack()
        {
            var end = new OtherEnd("selected sends");
            using var mcu = Mcu.Connect(end, Mcu.NextDevice());
            // Track 2 is selected, so every send below is aimed at track 2 of this device.
            Select(end, 2);

            // Expected as pitch bend on channel 2 with the value unchanged.
            Selection.Send_Fader("sender", 500);
            // Expected as control 0x12 (0x10 + track 2); with the direction argument false the
            // value is 0x40 + 3 = 0x43, while SelectedMCUConnectionFollowsTheSelection shows true
            // giving the bare value 1.
            Selection.Send_Vpot("sender", false, 3);
            // These switch references are expected to give notes 2, 10, 18 and 26, that is 0, 8,
            // 16 and 24 plus track 2, and note 106 for 123; each press arrives at velocity 127.
            foreach (int reference in new[] { 119, 120, 121, 125, 123 })
                Selection.Send_Switch("sender", reference, true);

            Assert.Equal(new Rt.PitchBendMessage((Channel)2, 500), Assert.Single(end.Heard<Rt.PitchBendMessage>()));
            Assert.Equal(new Rt.ControlChangeMessage((Channel)0, 0x12, 0x43), Assert.Single(end.Heard<Rt.ControlChangeMessage>()));
            Assert.Equal(new[] { (2, 127), (10, 127), (18, 127), (26, 127), (106, 127) }, NotesHeard(end));
        }

        [Fact]
        public void PlusAndMinusStepAcrossDevicesAndBankOnTheMainDeviceAtTheEnds()
        {
            // Mcu.Main is device 1, created once per run and shared, so its log is cleared below
            // and only this test's bank keys are counted.
            OtherEnd main = Mcu.Main, left = new OtherEnd("left"), right = new OtherEnd("right");
            int leftNr = Mcu.NextDevice(), rightNr = Mcu.NextDevice();
            using var leftMcu = Mcu.Connect(left, leftNr);
            using var rightMcu = Mcu.Connect(right, rightNr);
            // Stepping runs through left, then right; device 1 is not in this order but receives
            // the bank keys.
            MCUDeviceController.Instance.SetDeviceOrder(new List<int> { leftNr, rightNr });
            const int bankLeft = (int)MCUProtocolItem.eSwitchID.FaderBanks_BankLeft, bankRight = (int)MCUProtocolItem.eSwitchID.FaderBanks_BankRight;
            const int shift = (int)MCUProtocolItem.eSwitchID.Shift;
            main.Forget();

            Select(left, 2);
            // Plus from track 2 of left presses and releases select key 27 (track 3 on the same
            // device) and reports true.
            Assert.True(Selection.KeyPressed_SelectedPlus("key", leftNr, bankRight, shift, false, 0));
            Assert.Equal(new[] { (27, 127), (27, 0) }, NotesHeard(left));

            // From the last track, 7, plus goes on to track 0 of the next device in the order,
            // which is key 24 on right.
            Select(left, 7);
            Selection.KeyPressed_SelectedPlus("key", leftNr, bankRight, shift, false, 0);
            Assert.Equal(new[] { (24, 127), (24, 0) }, NotesHeard(right));

            // Past the last track of the last device, main gets Shift held around a Bank Right
            // press, and track 7 on right is selected again.
            Select(right, 7);
            Selection.KeyPressed_SelectedPlus("key", rightNr, bankRight, shift, false, 0);
            Assert.Equal(new[] { (shift, 127), (bankRight, 127), (bankRight, 0), (shift, 0) }, NotesHeard(main));
            Assert.Equal(new[] { (31, 127), (31, 0) }, NotesHeard(right));

            // Minus from track 0 of right goes back to track 7 of left, key 31; Shift is null
            // here.
            Select(right, 0);
            Selection.KeyPressed_SelectedMinus("key", rightNr, bankLeft, null, false, 0);
            Assert.Equal(new[] { (31, 127), (31, 0) }, NotesHeard(left));

            // Minus from the first track of the first device banks left on main. With the fifth
            // argument true, Bank Left is sent without the Shift press seen in the false case,
            // then track 0 on left is selected again.
            Select(left, 0);
            Selection.KeyPressed_SelectedMinus("key", leftNr, bankLeft, shift, true, 0);
            Assert.Equal(new[] { (bankLeft, 127), (bankLeft, 0) }, NotesHeard(main));
            Assert.Equal(new[] { (24, 127), (24, 0) }, NotesHeard(left));
        }

        [Fact]
        public void DeselectAndPortChangeOfTheSelectedDevice()
        {
            var end = new OtherEnd("deselect");
            int device = Mcu.NextDevice();
            using var mcu = Mcu.Connect(end, device);
            Select(end, 3);

            // Deselecting presses and releases the select key of the selected track 3 (24 + 3 =
            // 27) and reports true.
            Assert.True(Selection.DeselectPreviousChannel("key"));
            Assert.Equal(new[] { (27, 127), (27, 0) }, NotesHeard(end));

            // A port change reported for another device number leaves the selection's ports alone;
            // one for the selected device takes the new names and keeps track 3.
            Selection.ReportSelectedChannelPortChanged(device + 1, end.LibraryIn, end.LibraryOut, "elsewhere in", "elsewhere out");
            Assert.Equal(end.LibraryIn, Selection.SelectedMidiIn);
            Selection.ReportSelectedChannelPortChanged(device, end.LibraryIn, end.LibraryOut, "moved in", "moved out");
            Assert.Equal(("moved in", "moved out", 3), (Selection.SelectedMidiIn, Selection.SelectedMidiOut, Selection.SelectedTrack));
        }

        [Fact]
        public void SelectedMCUConnectionFollowsTheSelection()
        {
            var end = new OtherEnd("follows");
            int device = Mcu.NextDevice();
            // SelectedMCUConnection is opened with its own device number and ports; readiness is
            // checked at the port level through MidiController instead of on the connection.
            using var selected = new SelectedMCUConnection("selected", device, end.LibraryIn, end.LibraryOut, 3000, Mcu.Extenders(), false);
            Wait.Connected(() => MidiController.Instance.IsInPortConnected(end.LibraryIn) && MidiController.Instance.IsOutPortConnected(end.LibraryOut));
            int changes = 0;
            var faders = new List<MCUFader>();
            // Each selection change raises the state-changed event, and the waits below count
            // these before faders are sent.
            selected.SelectedChannel_StateChangedEvent += () => Interlocked.Increment(ref changes);
            selected.FaderReceivedEvent += faders.Add;

            Select(end, 1);
            Assert.True(Wait.Until(() => changes == 1));
            end.Output.Send(new Rt.PitchBendMessage((Channel)1, 3000));
            // A fader on the selected track arrives with OnSelectedTrack set.
            Assert.Equal((1, 3000, true), (faders[0].Track, faders[0].Value, faders[0].OnSelectedTrack));
            Assert.Equal(end.LibraryIn, selected.MidiIn);

            Select(end, 2);
            Assert.True(Wait.Until(() => changes == 2));
            end.Output.Send(new Rt.PitchBendMessage((Channel)2, 77));
            // Vpot 0 with direction true and value 1 goes out as control 0x12, the vpot of track
            // 2, because the selection has moved; Get_Fader likewise reports track 2 with the last
            // value, 77.
            selected.Send_Vpot(0, true, 1);

            Assert.Equal((2, 77), (selected.Get_Fader().Track, selected.Get_Fader().Value));
            Assert.Equal(new Rt.ControlChangeMessage((Channel)0, 0x12, 1), Assert.Single(end.Heard<Rt.ControlChangeMessage>()));
        }
    }
}
