/*
 * Tests MCUConnection's mapping of controls to MIDI through Mcu.Connect and an OtherEnd: faders go
 * out as pitch bend on the fader's channel, V-pots as control change and switches as note on and
 * off. Messages coming back raise the fader, V-pot and switch events and update the state that
 * Get_Fader, Get_Vpot, Get_Switch and GetState_Mute read. The theories then check how MCUSwitch
 * decodes a value into LED state and a key code into group and track.
 */
using RtMidi.Core.Enums;
using Xunit;
using Rt = RtMidi.Core.Messages;
using static Midi.MCUProtocolItem;

namespace Midi.Tests
{
    [Collection("Midi")]
    public class McuControlTests
    {
        [Fact]
        public void ControlsAreSentAsPitchBendControlChangeAndNotes()
        {
            var end = new OtherEnd("mcu controls");
            using var mcu = Mcu.Connect(end, Mcu.NextDevice());

            mcu.Send_Fader(2, 8000);
            // Traced against the expected list: V-pot 3 goes out as control 0x13 with value 0x45,
            // which is 5 plus bit 6 set for the false direction; the scrub wheel with true and 1
            // gives control 0x3C value 1.
            mcu.Send_Vpot(3, false, 5);
            mcu.Send_Vpot((int)eVPotID.Vpot_ScrubWheel, true, 1);
            // Switch on is a note on with velocity 127 and switch off a note off with velocity 0,
            // both on Play's key 0x5E.
            mcu.Send_Switch((int)eSwitchID.Play, true);
            mcu.Send_SwitchOff((int)eSwitchID.Play);

            Assert.Equal(new Rt.PitchBendMessage((Channel)2, 8000), Assert.Single(end.Heard<Rt.PitchBendMessage>()));
            Assert.Equal(new[] { new Rt.ControlChangeMessage((Channel)0, 0x13, 0x45), new Rt.ControlChangeMessage((Channel)0, 0x3C, 1) },
                end.Heard<Rt.ControlChangeMessage>());
            Assert.Equal(new Rt.NoteOnMessage((Channel)0, (Key)0x5E, 127), Assert.Single(end.Heard<Rt.NoteOnMessage>()));
            Assert.Equal(new Rt.NoteOffMessage((Channel)0, (Key)0x5E, 0), Assert.Single(end.Heard<Rt.NoteOffMessage>()));
        }

        [Fact]
        public void FaderRingAndLedInputRaiseEventsAndReadBack()
        {
            var end = new OtherEnd("mcu input");
            using var mcu = Mcu.Connect(end, Mcu.NextDevice());
            var faders = new List<MCUFader>();
            var pots = new List<MCUVPot>();
            var switches = new List<MCUSwitch>();
            mcu.FaderReceivedEvent += faders.Add;
            mcu.VpotReceivedEvent += pots.Add;
            mcu.SwitchReceivedEvent += switches.Add;

            end.Output.Send(new Rt.PitchBendMessage((Channel)1, 5000));
            // Traced: control 0x32 is ring 2; value 0x35 has bits 4 and 5 both set, giving mode
            // Spread, and position 5 in its low four bits, while Get_Vpot keeps the raw 0x35.
            end.Output.Send(new Rt.ControlChangeMessage((Channel)0, 0x32, 0x35));
            end.Output.Send(new Rt.NoteOnMessage((Channel)0, (Key)eSwitchID.Mute_Ch2, 127));

            Assert.Equal((1, 5000), (faders[0].FaderNr, faders[0].Value));
            Assert.Equal(5000, mcu.Get_Fader(1).Value);
            Assert.Equal((2, 5, MCUVPot.eMode.Spread), (pots[0].Track, pots[0].Position, pots[0].LedRingMode));
            Assert.Equal(0x35, mcu.Get_Vpot(2).Value);
            Assert.Equal(((int)eSwitchID.Mute_Ch2, true), (switches[0].Key, switches[0].IsOn));
            Assert.Equal(MCUSwitch.eLedState.On, mcu.Get_Switch((int)eSwitchID.Mute_Ch2).LedState);
            // GetState_Mute takes a zero-based track, so Mute_Ch2 shows up at track 1 and not at
            // track 0.
            Assert.True(mcu.GetState_Mute(1));
            Assert.False(mcu.GetState_Mute(0));

            // The note off is reported as a second switch event with IsOn false, and the mute
            // state clears.
            end.Output.Send(new Rt.NoteOffMessage((Channel)0, (Key)eSwitchID.Mute_Ch2, 0));
            Assert.False(switches[1].IsOn);
            Assert.False(mcu.GetState_Mute(1));
        }

        [Fact]
        public void SecondConnectionOnTheSamePortsHearsFaderAndSwitchSends()
        {
            var end = new OtherEnd("mcu echo");
            int device = Mcu.NextDevice();
            using var mcu = Mcu.Connect(end, device, "first");
            using var second = Mcu.Connect(end, device, "second");
            var ownFaders = new List<MCUFader>();
            var faders = new List<MCUFader>();
            var switches = new List<MCUSwitch>();
            mcu.FaderReceivedEvent += ownFaders.Add;
            second.FaderReceivedEvent += faders.Add;
            second.SwitchSentEvent += (sw, chain) => switches.Add(sw);

            mcu.Send_Fader(3, 700);
            mcu.Send_Switch((int)eSwitchID.F1, true);

            // The second connection on the same device and ports hears the fader send as received,
            // the sender's own FaderReceivedEvent stays empty, and the switch send shows up on the
            // second's SwitchSentEvent.
            Assert.Equal((3, 700), (faders.Single().FaderNr, faders.Single().Value));
            Assert.Empty(ownFaders);
            Assert.Equal(((int)eSwitchID.F1, true), (switches.Single().Key, switches.Single().IsOn));
        }

        /// <summary>
        /// Value 0 is off, 1 flashing and 127 on; IsOn is true for both flashing and on.
        /// </summary>
        [Theory]
        [InlineData(0, MCUSwitch.eLedState.Off, false)]
        [InlineData(1, MCUSwitch.eLedState.Flashing, true)]
        [InlineData(127, MCUSwitch.eLedState.On, true)]
        public void SwitchValueGivesItsLedState(int value, MCUSwitch.eLedState led, bool isOn)
        {
            var sw = new MCUSwitch(5, value);
            Assert.Equal((led, isOn), (sw.LedState, sw.IsOn));
        }

        /// <summary>
        /// Traced: Mute_Ch3 is group 3 with zero-based track 2 and VSelect_Ch2 group 5 track 1;
        /// switches with no channel, such as Zoom or Rec_Selected, give track -1; V-select and
        /// fader touch have no button states.
        /// </summary>
        [Theory]
        [InlineData(eSwitchID.Mute_Ch3, 3, 2, true)]
        [InlineData(eSwitchID.VSelect_Ch2, 5, 1, false)]
        [InlineData(eSwitchID.Zoom, 0, -1, true)]
        [InlineData(eSwitchID.FaderTouch_Ch1, 0, -1, false)]
        [InlineData(eSwitchID.Rec_Selected, 1, -1, true)]
        public void SwitchCodeGivesKeyGroupAndTrack(eSwitchID id, int group, int track, bool haveButtonStates)
        {
            var sw = new MCUSwitch((int)id, 127);
            Assert.Equal(((int)id, group, track, haveButtonStates), (sw.Key, sw.Group, sw.Track, sw.HaveButtonStates));
        }

        [Fact]
        public void MatchGroupCountsTheSelectedVariants()
        {
            // Any mute key, whether another channel or the Selected one, matches the Mute_Ch4
            // switch's group; a solo key or null does not.
            var mute = new MCUSwitch((int)eSwitchID.Mute_Ch4, 127);
            Assert.True(mute.MatchGroup((int)eSwitchID.Mute_Ch1));
            Assert.True(mute.MatchGroup((int)eSwitchID.Mute_Selected));
            Assert.False(mute.MatchGroup((int)eSwitchID.Solo_Ch4));
            Assert.False(mute.MatchGroup(null));
        }
    }
}
