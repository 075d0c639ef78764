/*
 * Connects one context, identified by ID, to a pair of named MIDI ports. It turns MIDI traffic
 * from the shared MidiController and MCUProtocolController singletons into Mackie Control objects
 * (faders, V-pots, switches, VU meters, LCD text, time code and the assignment display) and raises
 * them as its own events. Outgoing Send_* calls build a MIDI message tagged with ID and hand it to
 * MidiController. Incoming handlers drop messages for any other input port, then mostly rebuild
 * the object from the current value kept by MidiStateController rather than from the message
 * itself. A subclass must set MidiIn, MidiOut and ID before calling AttachToMidiPorts and
 * AttachToMidiEvents, and Dispose undoes both.
 */
using BarRaider.SdTools;
using Midi.Messages;
using System;
using System.Collections.Generic;
using System.Linq;
using static Midi.MCUProtocolItem;

namespace Midi
{
    /// <summary>
    /// Wrapper around the functionality Midi components to interact with a Mackie Control device
    /// </summary>
    public class BaseMCUConnection : IDisposable
    {
        public delegate void MCUReceived_Fader(MCUFader fader);

        public delegate void MCUReceived_Vpot(MCUVPot pot);

        public delegate void MCUReceived_Switch(MCUSwitch sw);

        /// <summary>
        /// eventChain lists the IDs of the connections a message has passed through; the
        /// sent-handlers compare it with ID to recognise messages that came from this connection.
        /// </summary>
        public delegate void MCUSent_Switch(MCUSwitch sw, List<string> eventChain);

        public delegate void MCUReceived_LCD(int channelNr, string upperRow, string lowerRow);

        public delegate void MCUReceived_Time();

        public delegate void MCUReceived_VU(MCUVU vu);

        public delegate void MCUReceived_Assignment(string data);

        public delegate void MidiPorts_StateChanged(string port, bool isInput, bool portExists);

        public delegate void SelectedChannel_StateChanged();

        public event MCUReceived_Fader FaderReceivedEvent;

        public event MCUReceived_Vpot VpotReceivedEvent;

        public event MCUReceived_Switch SwitchReceivedEvent;

        public event MCUSent_Switch SwitchSentEvent;

        public event MCUReceived_LCD LCDReceivedEvent;

        public event MCUReceived_Time TimeReceivedEvent;

        public event MCUReceived_VU VUReceivedEvent;

        public event MCUReceived_Assignment AssignmentReceivedEvent;

        public event MidiPorts_StateChanged MidiPorts_StateChangedEvent;

        public event SelectedChannel_StateChanged SelectedChannel_StateChangedEvent;

        /// <summary>
        /// Is false here and may be overridden; its value is copied onto every fader, switch and
        /// V-pot object this class raises, and is passed to each fader built by Get_Fader.
        /// </summary>
        protected virtual bool onSelectedTrack => false;

        private MCUTimeCode TimeCode = new MCUTimeCode();

        /// <summary>
        /// Holds the left digit as its first character and the right digit, plus an optional ".",
        /// after it. It starts as two spaces so that SetAssignment always has a first character to
        /// keep or replace.
        /// </summary>
        protected string AssignmentLine = "  ";

        /// <summary>
        /// Holds one entry per track, created the first time a meter value for that track arrives.
        /// Every access in this class takes VULock.
        /// </summary>
        private List<MCUVU> vuDatas = new List<MCUVU>();

        private object VULock = new Object();

        /// <summary>
        /// Is written into the event chain of every message this connection sends. Sent-events
        /// whose chain already contains it are ignored unless AllowEventToOriginator is true.
        /// </summary>
        protected string ID;
        protected bool AllowEventToOriginator = false;

        protected bool disposedValue;

        /// <summary>
        /// Is passed unchanged to MCUVU.PushTimer on every meter message; UpdateUserData can
        /// replace it.
        /// </summary>
        protected int VUTimeout = 3000;

        /// <summary>
        /// Holds one flag per device; MCUConnection reads entry deviceNr - 1, so DeviceNr 1 reads
        /// the first flag.
        /// </summary>
        protected List<bool> IsExtender = new List<bool>() { false, false, false, false, false, false, false, false };

        public bool IsConnected
        {
            get { return IsInPortConnected && IsOutPortConnected; }
        }

        public bool IsInPortConnected
        {
            get { return MidiController.Instance.IsInPortConnected(MidiIn); }
        }

        public bool IsOutPortConnected
        {
            get { return MidiController.Instance.IsOutPortConnected(MidiOut); }
        }

        public virtual string MidiIn { get; protected set; }
        public virtual string MidiOut { get; protected set; }
        public int DeviceNr { get; protected set; }

        /// <summary>
        /// Only the stored values change: the ports stay attached as they are, and the list is kept
        /// by reference, so later changes the caller makes to it are seen here.
        /// </summary>
        public void UpdateUserData(int vutimeout, List<bool> isExtender)
        {
            VUTimeout = vutimeout;
            IsExtender = isExtender;
        }

        public virtual bool Send_Fader(int faderNr, int value)
        {
            // The fader number and value are passed to PitchBendMessage unchanged, and an empty
            // event chain is used.
            PitchBendMessage msg = new PitchBendMessage(ID, faderNr, value, MidiIn, MidiOut);
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"BaseMCUConn:Send_Fader [{ID} {msg}]");
            return MidiController.Instance.Send_PitchBend(ID, msg, new List<string>());
        }

        public virtual bool Send_Vpot(int vpotNr, bool isClockwise, int stepSize)
        {
            // Uses relative encoder encoding: the step size alone means clockwise, and the step
            // with bit 0x40 set means counter-clockwise. The step is not masked, so only steps
            // from 0 to 0x3F leave the direction bit as chosen. Example: V-pot 2,
            // counter-clockwise, step 1 gives control 0x12 and value 0x41.
            int value = (isClockwise ? stepSize : 0x40 | stepSize);
            int control = 0x10 | vpotNr;
            // V-pot 9 would give 0x19, which is sent as 0x3C instead; Get_Vpot applies the same
            // remap for 0x39.
            if (control == 0x19) control = 0x3C;
            ControlChangeMessage msg = new ControlChangeMessage(ID, 0, control, value, MidiIn, MidiOut);
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"BaseMCUConn:Send_Vpot [{ID} {msg}]");
            return MidiController.Instance.Send_ControlChange(ID, msg, new List<string>());
        }

        public virtual bool Send_Switch(int switchNr, bool isOn)
        {
            // Sets velocity 127 for on and 0 for off on channel 0. The final flag is true only for
            // switch numbers not listed in MCUProtocolItem.SwitchesWithLEDs.
            NoteOnMessage msg = new NoteOnMessage(ID, 0, switchNr, isOn ? 127 : 0, MidiIn, MidiOut);
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"BaseMCUConn:Send_Switch [{ID} {msg}]");
            return MidiController.Instance.Send_NoteOn(ID, msg, new List<string>(), !MCUProtocolItem.SwitchesWithLEDs.Contains(switchNr));
        }

        public virtual bool Send_SwitchOff(int switchNr)
        {
            // Sends a real NoteOff with velocity 0, not a NoteOn with velocity 0 as Send_Switch
            // does for off, and uses the same LED-list flag.
            NoteOffMessage msg = new NoteOffMessage(ID, 0, switchNr, 0, MidiIn, MidiOut);
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"BaseMCUConn:Send_SwitchOff [{ID} {msg}]");
            return MidiController.Instance.Send_NoteOff(ID, msg, new List<string>(), !MCUProtocolItem.SwitchesWithLEDs.Contains(switchNr));
        }

        protected virtual void AttachToMidiPorts()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"BaseMCUConn:AttachToMidiPorts [{ID} Attaching to ports '{MidiIn}'/'{MidiOut}']");
            // Attaches the output before the input; DetachFromMidiPorts releases them in the
            // opposite order.
            MidiController.Instance.AttachToMidiOutput(ID, MidiOut, true);
            MidiController.Instance.AttachToMidiInput(ID, MidiIn, true);
        }

        protected virtual void DetachFromMidiPorts()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"BaseMCUConn:DetachFromMidiPorts [{ID} Detaching from ports '{MidiIn}'/'{MidiOut}']");
            MidiController.Instance.DetachFromMidiInput(ID, MidiIn);
            MidiController.Instance.DetachFromMidiOutput(ID, MidiOut);
        }

        protected virtual void AttachToMidiEvents()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "BaseMCUConn:AttachToMidiEvents [" + ID + " Attaching to events]");
            // Every handler subscribed here must be removed again in DetachFromMidiEvents. The
            // singletons' events hold references to this instance, so a missed removal keeps it
            // alive and keeps it receiving messages after Dispose.
            MidiController.Instance.ControlChangeReceivedEvent += new MidiController.MidiReceived_ControlChange(ControlChangeReceived);
            MidiController.Instance.ProgramChangeReceivedEvent += new MidiController.MidiReceived_ProgramChange(ProgramChangeReceived);
            MidiController.Instance.NoteOnReceivedEvent += new MidiController.MidiReceived_NoteOn(NoteOnReceived);
            MidiController.Instance.NoteOffReceivedEvent += new MidiController.MidiReceived_NoteOff(NoteOffReceived);
            MidiController.Instance.PitchBendReceivedEvent += new MidiController.MidiReceived_PitchBend(PitchBendReceived);
            MidiController.Instance.ChannelPressureReceivedEvent += new MidiController.MidiReceived_ChannelPressure(ChannelPressureReceived);
            MidiController.Instance.PolyphonicKeyPressureReceivedEvent += new MidiController.MidiReceived_PolyphonicKeyPressure(PolyphonicKeyPressureReceived);
            MidiController.Instance.TimeReceivedEvent += new MidiController.MidiReceived_Time(TimeReceived);
            MidiController.Instance.BPMReceivedEvent += new MidiController.MidiReceived_BPM(BPMReceived);
            MidiController.Instance.ControlChangeSentEvent += new MidiController.MidiSent_ControlChange(ControlChangeSent);
            MidiController.Instance.ProgramChangeSentEvent += new MidiController.MidiSent_ProgramChange(ProgramChangeSent);
            MidiController.Instance.NoteOnSentEvent += new MidiController.MidiSent_NoteOn(NoteOnSent);
            MidiController.Instance.NoteOffSentEvent += new MidiController.MidiSent_NoteOff(NoteOffSent);
            MidiController.Instance.SysExSentEvent += new MidiController.MidiSent_SysEx(SysExSent);
            MidiController.Instance.PitchBendSentEvent += new MidiController.MidiSent_PitchBend(PitchBendSent);
            MidiController.Instance.PortExistenceChangedEvent += new MidiController.PortChanged(PortExistenceChanged);
            // Port connection changes and port existence changes both go through
            // PortExistenceChanged.
            MidiController.Instance.PortConnectedEvent += new MidiController.PortChanged(PortExistenceChanged);
            MCUProtocolController.Instance.LCDChangedEvent += new MCUProtocolController.LCDChanged(Instance_LCDChangedEvent);
            MCUProtocolController.Instance.TimeCodeChangedEvent += new MCUProtocolController.TimeCodeChanged(TimeCodeChangedEvent);
        }

        protected virtual void DetachFromMidiEvents()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "BaseMCUConn:DetachFromMidiEvents [" + ID + " Detaching from events]");
            // Removing with a newly created delegate works because delegates with the same target
            // and method compare equal.
            MidiController.Instance.ControlChangeReceivedEvent -= new MidiController.MidiReceived_ControlChange(ControlChangeReceived);
            MidiController.Instance.ProgramChangeReceivedEvent -= new MidiController.MidiReceived_ProgramChange(ProgramChangeReceived);
            MidiController.Instance.NoteOnReceivedEvent -= new MidiController.MidiReceived_NoteOn(NoteOnReceived);
            MidiController.Instance.NoteOffReceivedEvent -= new MidiController.MidiReceived_NoteOff(NoteOffReceived);
            MidiController.Instance.PitchBendReceivedEvent -= new MidiController.MidiReceived_PitchBend(PitchBendReceived);
            MidiController.Instance.ChannelPressureReceivedEvent -= new MidiController.MidiReceived_ChannelPressure(ChannelPressureReceived);
            MidiController.Instance.PolyphonicKeyPressureReceivedEvent -= new MidiController.MidiReceived_PolyphonicKeyPressure(PolyphonicKeyPressureReceived);
            MidiController.Instance.TimeReceivedEvent -= new MidiController.MidiReceived_Time(TimeReceived);
            MidiController.Instance.BPMReceivedEvent -= new MidiController.MidiReceived_BPM(BPMReceived);
            MidiController.Instance.ControlChangeSentEvent -= new MidiController.MidiSent_ControlChange(ControlChangeSent);
            MidiController.Instance.ProgramChangeSentEvent -= new MidiController.MidiSent_ProgramChange(ProgramChangeSent);
            MidiController.Instance.NoteOnSentEvent -= new MidiController.MidiSent_NoteOn(NoteOnSent);
            MidiController.Instance.NoteOffSentEvent -= new MidiController.MidiSent_NoteOff(NoteOffSent);
            MidiController.Instance.SysExSentEvent -= new MidiController.MidiSent_SysEx(SysExSent);
            MidiController.Instance.PitchBendSentEvent -= new MidiController.MidiSent_PitchBend(PitchBendSent);
            MidiController.Instance.PortExistenceChangedEvent -= new MidiController.PortChanged(PortExistenceChanged);
            MidiController.Instance.PortConnectedEvent -= new MidiController.PortChanged(PortExistenceChanged);
            MCUProtocolController.Instance.LCDChangedEvent -= new MCUProtocolController.LCDChanged(Instance_LCDChangedEvent);
            MCUProtocolController.Instance.TimeCodeChangedEvent -= new MCUProtocolController.TimeCodeChanged(TimeCodeChangedEvent);
        }

        protected void PortExistenceChanged(string port, bool isInput, bool portExists)
        {
            // Changes of either port are forwarded, since IsConnected needs both.
            if (port != MidiIn && port != MidiOut) return;
            // The isInput and portExists values come straight from the controller and are not
            // checked against this connection.
            MidiPorts_StateChangedEvent?.Invoke(port, isInput, portExists);
        }

        protected void ControlChangeReceived(ControlChangeMessage message, List<string> eventChain)
        {
            // The shared controller delivers messages from every port, so each incoming handler
            // first drops those from another input.
            if (message.MidiIn != MidiIn) return;
            HandleControlChangeReceived(message, eventChain);
        }

        protected void HandleControlChangeReceived(ControlChangeMessage message, List<string> eventChain)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCUConnection:ReceiveControlChange [{ID} control={message.Control}, value={message.Value}]");
            // The high nibble of the control number picks the meaning: 0x3n updates the ring of
            // V-pot n, and 0x4n goes to the assignment display or the time code. Example: 0x32
            // updates V-pot 2's ring, and 0x45 sets a time code character.
            if ((message.Control & 0xF0) == 0x30) ReceiveVPotLED(message.Control, message.Value);
            else if ((message.Control & 0xF0) == 0x40)
            {
                // Only 0x4A and 0x4B are assignment digits; every other control from 0x40 to 0x4F
                // is treated as a time code position.
                if ((message.Control & 0xFF) == 0x4A || (message.Control & 0xFF) == 0x4B) ReceiveAssignment(message.Control, (byte)message.Value);
                else ReceiveTimeCode(message.Control, (byte)message.Value);
            }
        }

        protected void ReceiveVPotLED(int control, int value)
        {
            // The value is split into fields for the log only. Example: 0x52 gives center On (bit
            // 0x40), mode 1 (bits 0x30 shifted down) and position 2 (low nibble). The V-pot that
            // is raised is built from the stored control-change value instead.
            int vpotnr = control & 0x0F;
            string center = (value & 0x40) != 0 ? "On" : "Off";
            int mode = (value & 0x30) >> 4;
            int position = value & 0x0F;
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"BaseMCUConn:ReceiveVPotLED [{ID} MidiIn({MidiIn}), V-POT({vpotnr}), Center({center}), Mode({mode}), Position({position})]");

            MCUVPot v = new MCUVPot(vpotnr, MidiStateController.Instance.GetState_ControlChange(MidiIn, 0, control));
            v.OnSelectedTrack = onSelectedTrack;

            VpotReceivedEvent?.Invoke(v);
        }

        public virtual MCUVPot Get_Vpot(int VpotNr)
        {
            // Example: V-pot 3 reads control 0x33, and V-pot 9 reads 0x3C instead of 0x39.
            int control = VpotNr | 0x30;
            if (control == 0x39) control = 0x3C;
            return new MCUVPot(VpotNr, MidiStateController.Instance.GetState_ControlChange(MidiIn, 0, control));
        }

        protected void ReceiveTimeCode(int control, byte value)
        {
            int insertAt = control & 0x0F;
            // Keeps the low six bits, which drops bit 0x40. Any result below 32 is replaced by 32
            // before it is turned into a character.
            byte temp = (byte)(value & 0x3F);
            if (temp < 32) temp = 32;
            string character = Tools.GetASCIIString(new List<byte>() { temp });
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"BaseMCUConn:ReceiveTimeCode [{ID} insertAt({insertAt}) character({character})]");
            // Position counts down from the right: control 0x40 writes slot 9 and control 0x49
            // writes slot 0.
            TimeCode.SetTimeCode(9 - insertAt, character);
            TimeReceivedEvent?.Invoke();
        }

        public string GetTimeCodeAll()
        {
            return TimeCode.GetAll();
        }

        public string GetTimeCodeGroup(int group)
        {
            // Group numbering and contents are whatever MCUTimeCode.GetGroup defines.
            return TimeCode.GetGroup(group);
        }

        protected void ReceiveAssignment(int control, byte value)
        {
            // 0x4B is the left digit and 0x4A the right.
            bool isLeft = control == 0x4B;
            // Values under 32 get bit 0x40 set, so 0x01 is shown from byte 0x41. Larger values are
            // used unmasked.
            byte temp = value < 32 ? (byte)(value | 0x40) : value;
            string character = Tools.GetASCIIString(new List<byte>() { temp });
            // Only the right digit gets a "." appended, and only when the original value has bit
            // 0x40 set. A raised value such as 0x01 therefore gets no dot.
            if (!isLeft && (value & 0x40) == 0x40) character = character + ".";
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"BaseMCUConn:ReceiveAssignment [{ID} isLeft({isLeft}) character({character})]");
            SetAssignment(isLeft, character);
        }

        /// <summary>
        /// A left update replaces the first character. A right update keeps the first character and
        /// replaces everything after it, so the line can grow to three characters. A null isLeft
        /// replaces the whole line. Example: "  " then left "A" gives "A ", then right "1." gives
        /// "A1.", then left "B" gives "B1.". Both digit paths need AssignmentLine to be non-empty.
        /// </summary>
        protected void SetAssignment(bool? isLeft, string chars)
        {
            if (isLeft != null)
            {
                if (isLeft.Value) AssignmentLine = AssignmentLine.Remove(0, 1).Insert(0, chars);
                else AssignmentLine = AssignmentLine.First() + chars;
                AssignmentReceivedEvent?.Invoke(AssignmentLine);
            }
            else
            {
                AssignmentLine = chars;
                AssignmentReceivedEvent?.Invoke(AssignmentLine);
            }
        }

        public string GetAssignment()
        {
            return AssignmentLine;
        }

        protected void NoteOnReceived(NoteOnMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn) return;
            HandleNoteOnReceived(message, eventChain);
        }

        protected void HandleNoteOnReceived(NoteOnMessage message, List<string> eventChain)
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"BaseMCUConn:HandleNoteOnReceived [{ID} message=({message}, onSelectedTrack=({onSelectedTrack})]");
            // The switch state comes from MidiStateController on channel 0, not from the velocity
            // in this message.
            MCUSwitch s = Get_Switch(message.Key);
            s.OnSelectedTrack = onSelectedTrack;

            SwitchReceivedEvent?.Invoke(s);

            // receive VU IsMuted
            if (message.Key >= (int)eSwitchID.Mute_Ch1 && message.Key <= (int)eSwitchID.Mute_Ch8)
            {
                VUReceivedEvent?.Invoke(Get_VU(message.Key - (int)eSwitchID.Mute_Ch1));
            }
        }

        protected void NoteOffReceived(NoteOffMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn) return;
            // Turns a NoteOff into a NoteOn with velocity 0 so it goes through the same handling,
            // including the meter refresh for mute keys.
            NoteOnMessage nom = new NoteOnMessage(message.ID, message.Channel, message.Key, 0, message.MidiIn, message.MidiOut);
            HandleNoteOnReceived(nom, eventChain);
        }

        /// <summary>
        /// Raises only the switch event, without the mute-to-meter follow-up that
        /// HandleNoteOnReceived adds.
        /// </summary>
        protected void HandleNoteOffReceived(NoteOffMessage message, List<string> eventChain)
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"BaseMCUConn:HandleNoteOffReceived [{ID} message=({message}, onSelectedTrack=({onSelectedTrack})]");
            MCUSwitch s = Get_Switch(message.Key);
            s.OnSelectedTrack = onSelectedTrack;
            SwitchReceivedEvent?.Invoke(s);
        }

        public virtual MCUSwitch Get_Switch(int switchNr)
        {
            return new MCUSwitch(switchNr, MidiStateController.Instance.GetState_Note(MidiIn, 0, switchNr), false);
        }

        public virtual bool GetState_Mute(int track = 0)
        {
            // track is zero-based: the default 0 reads the Mute_Ch1 key.
            return MidiStateController.Instance.GetState_Mute(MidiIn, 0, track + (int)eSwitchID.Mute_Ch1);
        }

        /// <summary>
        /// This and the other empty handlers are subscribed with the rest; these messages have no
        /// effect in this class.
        /// </summary>
        protected void ProgramChangeReceived(ProgramChangeMessage message, List<string> eventChain)
        {
        }

        protected void BPMReceived(BPMMessage message)
        {
        }

        protected void TimeReceived(TimeMessage message)
        {
        }

        void TimeCodeChangedEvent(string midiIn)
        {
        }

        protected void PolyphonicKeyPressureReceived(PolyphonicKeyPressureMessage message, List<string> eventChain)
        {
        }

        protected void PitchBendReceived(PitchBendMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn) return;
            HandlePitchBendReceived(message, eventChain);
        }

        protected void HandlePitchBendReceived(PitchBendMessage message, List<string> eventChain)
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"BaseMCUConn:HandlePitchBendReceived [{ID} message({message}), onSelectedTrack({onSelectedTrack})]");
            // The fader number is the MIDI channel of the pitch bend, and its position is read
            // back from MidiStateController.
            MCUFader f = Get_Fader(message.Channel);
            f.OnSelectedTrack = onSelectedTrack;
            FaderReceivedEvent?.Invoke(f);
        }

        public virtual MCUFader Get_Fader(int faderNr)
        {
            int position = MidiStateController.Instance.GetState_PitchBend(MidiIn, faderNr);
            return new MCUFader(faderNr, position, onSelectedTrack);
        }

        protected void ChannelPressureReceived(ChannelPressureMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn) return;
            MCUVU vu = ExtractVUData(message);
            // The selected-track flag here comes from SelectedChannelController, not from
            // onSelectedTrack as for the other controls.
            vu.OnSelectedTrack = vu.Track == SelectedChannelController.Instance.SelectedTrack;
            // The event fires only when the level changed. A new track starts with OldVUValue -1,
            // so its first message fires unless message.VU is itself -1.
            if (vu.OldVUValue != vu.VUValue) VUReceivedEvent?.Invoke(vu);
            // Runs for every message, changed or not.
            vu.PushTimer(VUTimeout);
        }

        protected MCUVU ExtractVUData(ChannelPressureMessage message)
        {
            lock (VULock)
            {
                // Returns the instance stored in vuDatas, updated in place, so callers and later
                // messages share the same object.
                MCUVU? vu = vuDatas.FirstOrDefault(x => x.Track == message.Track);
                if (vu == null)
                {
                    vu = new MCUVU() { Track = message.Track, VUValue = message.VU, OldVUValue = -1 };
                    // The timer subscription is added once, when the track's entry is created;
                    // DisposeVU removes it.
                    vu.TimerElapsedEvent += VUTimer_Elapsed;
                    vuDatas.Add(vu);
                }
                else
                {
                    vu.OldVUValue = vu.VUValue;
                    vu.VUValue = message.VU;
                }
                return vu;
            }
        }

        protected void VUTimer_Elapsed(int track)
        {
            MCUVU vu = null;
            lock (VULock)
            {
                // Only the lookup runs under the lock; the event is raised after it is released.
                vu = vuDatas.FirstOrDefault(x => x.Track == track);
            }
            if (vu != null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"BaseMCUConn:VUTimer_Elapsed [{ID} {vu}]");
                VUReceivedEvent?.Invoke(vu);
            }
        }

        public virtual MCUVU Get_VU(int track)
        {
            // return current VU data, without push data and timer
            MCUVU vu = null;
            lock (VULock)
            {
                vu = vuDatas.FirstOrDefault(x => x.Track == track);
            }
            if (vu != null)
            {
                // Writes IsMuted onto the stored shared instance. The track counts as muted only
                // when the mute key's stored note value is exactly 0x7F.
                vu.IsMuted = MidiStateController.Instance.GetState_Note(MidiIn, 0, track + (int)eSwitchID.Mute_Ch1) == 0x7F;
                return vu;

            }
            // A track with no meter data yet returns a blank meter of that track and its mute
            // state, never null.
            return new MCUVU() { Track = track, IsMuted = MidiStateController.Instance.GetState_Note(MidiIn, 0, track + (int)eSwitchID.Mute_Ch1) == 0x7F };
        }

        protected void DisposeVU()
        {
            lock (VULock)
            {
                // Unsubscribes from and disposes every track's timer, but the entries stay in the
                // list.
                foreach (MCUVU vu in vuDatas)
                {
                    vu.TimerElapsedEvent -= VUTimer_Elapsed;
                    vu.faderTimer?.Dispose();
                }
            }
        }

        protected void ControlChangeSent(ControlChangeMessage message, List<string> eventChain)
        {
        }

        protected void NoteOnSent(NoteOnMessage message, List<string> eventChain)
        {
            // Filters on the message's input port, so sends from another connection to the same
            // device input also arrive here.
            if (message.MidiIn != MidiIn) return;
            // Switches sent by other connections on the same input port are passed on, as faders
            // are in PitchBendSent.
            if (!eventChain.Contains(ID) || AllowEventToOriginator) SwitchSentEvent?.Invoke(Get_Switch(message.Key), eventChain);
        }

        protected void NoteOffSent(NoteOffMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn) return;
            // Like NoteOnSent, this reports the switch's current stored state through Get_Switch
            // rather than the NoteOff's own value.
            if (!eventChain.Contains(ID) || AllowEventToOriginator) SwitchSentEvent?.Invoke(Get_Switch(message.Key), eventChain);
        }

        protected void ProgramChangeSent(ProgramChangeMessage message, List<string> eventChain)
        {
        }

        protected void SysExSent(SysExMessage message, List<string> eventChain)
        {
        }

        protected virtual void PitchBendSent(PitchBendMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn) return;
            // Fader moves sent by other connections are raised as FaderReceivedEvent, the same
            // event as real incoming faders, so listeners react to both alike.
            if (!eventChain.Contains(ID) || AllowEventToOriginator) FaderReceivedEvent?.Invoke(Get_Fader(message.Channel));
        }

        protected void SelectedChannelChangedEvent()
        {
            // Passes the change on with no arguments.
            SelectedChannel_StateChangedEvent?.Invoke();
        }


        protected void Instance_LCDChangedEvent(string midiIn, int track, string upperRow, string lowerRow)
        {
            // LCD changes for every port arrive here; only those for this connection's input are
            // passed on.
            if (midiIn != MidiIn) return;
            LCDReceivedEvent?.Invoke(track, upperRow, lowerRow);
        }

        public virtual string GetLCDStrip(int nr)
        {
            // LCD text is kept by MCUProtocolController per input port; this connection only reads
            // it.
            return MCUProtocolController.Instance.GetLCDStrip(MidiIn, nr);
        }

        public virtual string GetLCDRow(int nr, string row)
        {
            return MCUProtocolController.Instance.GetLCDRow(MidiIn, nr, row);
        }

        /// <summary>
        /// Runs once; disposedValue makes later calls do nothing. Meter timers are stopped first,
        /// then handlers are detached, then ports are released. With disposing false, only the flag
        /// is set.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DisposeVU();
                    DetachFromMidiEvents();
                    DetachFromMidiPorts();
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            // Tells the garbage collector not to run a finalizer for this object.
            GC.SuppressFinalize(this);
        }
    }
}
