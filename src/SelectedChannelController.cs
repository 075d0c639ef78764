/*
 * Tracks which channel strip on which MCU device is currently selected, and passes on only that
 * strip's MIDI traffic. The single shared instance subscribes to MidiController and
 * MCUProtocolController events. Note messages on the strip select keys change the selection: the
 * cached values are reset, and SelectedChannelChangedEvent is raised on a worker thread after a
 * short delay that restarts on each new change. Other messages are filtered by port and strip,
 * repeated values are dropped, and the rest are forwarded through the Selected events with a fresh
 * id added to the event chain. Getters read stored state from MidiStateController, while the send
 * and key methods build MCU messages aimed at the selected strip, moving across devices or banking
 * at the ends.
 */
using System;
using System.Collections.Generic;
using StreamDeckLogger;
using BarRaider.SdTools;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using static Midi.MCUProtocolItem;

namespace Midi
{
    public class SelectedChannelController : IDisposable
    {
        /// <summary>
        /// Created lazily by Instance. It is never replaced afterwards, so every caller shares the
        /// same selection and the same subscriptions.
        /// </summary>
        static SelectedChannelController? instance = null;
        static readonly object instanceLock = new object();
        public static SelectedChannelController Instance
        {
            get
            {
                // Creation and event attachment both happen inside the lock, so two threads
                // reaching this getter at the same time still attach the handlers only once.
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new SelectedChannelController();
                        instance.AttachToMidiEvents();
                    }
                }
                return instance;
            }
        }

        public delegate void SelectedChannelChanged();
        /// <summary>
        /// In every handler below, eventChain is the list that arrived with the incoming message.
        /// The handler appends a new GUID in "N" form (32 hex digits, no hyphens) before raising
        /// the event, so subscribers receive the chain extended by one link.
        /// </summary>
        public delegate void MCUReceived_VU(Midi.Messages.ChannelPressureMessage message, List<string> eventChain);
        public delegate void MCUReceived_Fader(Midi.Messages.PitchBendMessage message, List<string> eventChain);
        public delegate void MCUReceived_Vpot(Midi.Messages.ControlChangeMessage message, List<string> eventChain);
        public delegate void MCUReceived_NoteOn(Midi.Messages.NoteOnMessage message, List<string> eventChain);
        public delegate void MCUReceived_NoteOff(Midi.Messages.NoteOffMessage message, List<string> eventChain);
        public delegate void MCUReceived_LCD(int channelNr, string upperRow, string lowerRow);

        public event SelectedChannelChanged? SelectedChannelChangedEvent;
        public event MCUReceived_VU? SelectedVUReceivedEvent;
        public event MCUReceived_Fader? SelectedFaderReceivedEvent;
        public event MCUReceived_Vpot? SelectedVpotReceivedEvent;
        public event MCUReceived_NoteOn? SelectedNoteOnReceivedEvent;
        public event MCUReceived_NoteOff? SelectedNoteOffReceivedEvent;
        public event MCUReceived_LCD? SelectedLCDReceivedEvent;

        /// <summary>
        /// Last vpot value forwarded for the selected strip, used to drop repeats. The value -1
        /// means nothing is known yet, so the first real value always passes.
        /// </summary>
        private int KnownVpotValue = -1;
        /// <summary>
        /// Last fader level forwarded for the selected strip. It follows the same -1 rule as
        /// KnownVpotValue.
        /// </summary>
        private int KnownFaderLevel = -1;
        /// <summary>
        /// Current and previous VU value for the selected strip. Get_VU hands this object out.
        /// </summary>
        private MCUVU vuData = new MCUVU();
        /// <summary>
        /// One entry per (key, port) pair seen on the switch paths, holding the last velocity. The
        /// list grows with each new pair and is never pruned.
        /// </summary>
        private List<SwitchData> switchDatas = new List<SwitchData>();
        private Thread? ChannelChangeThread = null;
        /// <summary>
        /// Milliseconds ChannelChangeHandler waits before announcing a selection change. Another
        /// change within this window cancels the pending announcement.
        /// </summary>
        private int ChannelChangeDelay = 25;
        /// <summary>
        /// Guards the selection fields and the thread and token swap. It is also held while
        /// SelectedChannelChangedEvent runs.
        /// </summary>
        private object ChannelLock = new object();
        private CancellationTokenSource? ChannelChangeThreadToken;
        private bool disposedValue;
        private int setValueAtKeyRelease;
        private MCUDeviceItem? PressedSelectDevice;
        private int? PressedSendID;

        /// <summary>
        /// Strip index within one device, 0 to 7 on the key paths. Null means no strip is selected,
        /// and most methods then return an empty result or false.
        /// </summary>
        private int? selectedTrack = null;
        public int? SelectedTrack { get { return selectedTrack; } }

        private int? selectedDeviceNr = null;
        public int? SelectedDeviceNr { get { return selectedDeviceNr; } }

        private string? selectedMidiIn = null;
        public string? SelectedMidiIn { get { return selectedMidiIn; } }

        private string? selectedMidiOut = null;
        public string? SelectedMidiOut { get { return selectedMidiOut; } }

        #region Midi Event Handling

        /// <summary>
        /// True when any known MCU device listens on this input port. Messages from other MIDI
        /// ports are ignored by most handlers.
        /// </summary>
        private bool IsMCUPort(string? midiIn)
        {
            return MCUDeviceController.Instance.Devices.Any(x => x.MidiIn == midiIn);
        }

        private void AttachToMidiEvents()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "SelChanCtrl:AttachToMidiEvents [Attaching to events]");

            MidiController.Instance.NoteOnReceivedEvent += Received_NoteOn;
            MidiController.Instance.NoteOffReceivedEvent += Received_NoteOff;
            // Both received and sent pitch bends go through the same handler. An outgoing fader
            // value therefore updates KnownFaderLevel, and an identical value coming back from the
            // device is then dropped as a repeat.
            MidiController.Instance.PitchBendReceivedEvent += Received_PitchBend;
            MidiController.Instance.PitchBendSentEvent += Received_PitchBend;
            MidiController.Instance.ControlChangeReceivedEvent += Received_ControlChange;
            MidiController.Instance.ChannelPressureReceivedEvent += Received_ChannelPressure;
            MCUProtocolController.Instance.LCDChangedEvent += Received_LCDChanged;
        }

        private void DetachFromMidiEvents()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "SelChanCtrl:DetachFromMidiEvents [Detaching from events]");

            MidiController.Instance.NoteOnReceivedEvent -= Received_NoteOn;
            MidiController.Instance.NoteOffReceivedEvent -= Received_NoteOff;
            MidiController.Instance.PitchBendReceivedEvent -= Received_PitchBend;
            MidiController.Instance.PitchBendSentEvent -= Received_PitchBend;
            MidiController.Instance.ControlChangeReceivedEvent -= Received_ControlChange;
            MidiController.Instance.ChannelPressureReceivedEvent -= Received_ChannelPressure;
            MCUProtocolController.Instance.LCDChangedEvent -= Received_LCDChanged;
        }

        #region Vpot

        /// <summary>
        /// Forwards vpot changes for the selected strip only. The check order is MCU port, then
        /// strip and port, then a repeated value.
        /// </summary>
        private void Received_ControlChange(Messages.ControlChangeMessage message, List<string> eventChain)
        {
            if (!IsMCUPort(message.MidiIn))
                return;

            // The vpot control number modulo 16 gives the strip. For example, control 18 gives
            // strip 2. When SelectedTrack is null the comparison is always unequal, so nothing is
            // forwarded.
            if (message.Control % 16 != SelectedTrack || message.MidiIn != SelectedMidiIn)
                return;

            if (message.Value == KnownVpotValue)
                return;
            KnownVpotValue = message.Value;
            eventChain.Add(Guid.NewGuid().ToString("N"));

            SelectedVpotReceivedEvent?.Invoke(message, eventChain);
        }

        /// <summary>
        /// Reads the stored vpot value for the selected strip from channel 0. It returns an empty
        /// MCUVPot when no strip is selected.
        /// </summary>
        public MCUVPot Get_Vpot()
        {
            if (SelectedTrack == null)
                return new MCUVPot();

            // The strip index is OR-ed into 0x30 to get the control whose state is read. For
            // example, strip 3 gives 0x33 (51).
            int control = SelectedTrack.Value | 0x30;
            return new MCUVPot(SelectedTrack.Value, MidiStateController.Instance.GetState_ControlChange(SelectedMidiIn, 0, control));
        }

        /// <summary>
        /// Sends one relative vpot turn to the selected strip. It returns false without sending
        /// when no strip is selected, and otherwise returns the result of MidiController.
        /// </summary>
        public bool Send_Vpot(string ID, bool isClockwise, int stepSize)
        {
            if (SelectedTrack == null)
                return false;

            // Clockwise sends stepSize unchanged. Counter-clockwise sets bit 0x40 and caps the
            // step at 0x3F. For example, a step of 3 counter-clockwise becomes 0x43 (67), and a
            // step of 100 becomes 0x7F.
            int value = isClockwise ? (stepSize) : (0x40 | Math.Min(stepSize, 0x3F));
            // The strip index is OR-ed into 16. For example, strip 2 gives control 18. A result of
            // 25 is remapped on the next line.
            int control = 16 | SelectedTrack.Value;

            if (control == 25)
                control = 60;
            Messages.ControlChangeMessage message = new Messages.ControlChangeMessage(ID, 0, control, value, SelectedMidiIn, SelectedMidiOut);
            return MidiController.Instance.Send_ControlChange(ID, message, new List<string>());
        }

        #endregion

        #region Fader 

        /// <summary>
        /// Forwards fader moves for the selected strip. The MIDI channel of the pitch bend is the
        /// strip index.
        /// </summary>
        private void Received_PitchBend(Messages.PitchBendMessage message, List<string> eventChain)
        {
            if (!IsMCUPort(message.MidiIn))
                return;

            if (message.Channel != SelectedTrack || message.MidiIn != SelectedMidiIn)
                return;

            // Duplicate fader levels are dropped. Like the vpot cache, this cache is reset on a
            // channel change.
            if (message.Value == KnownFaderLevel)
                return;

            KnownFaderLevel = message.Value;
            eventChain.Add(Guid.NewGuid().ToString("N"));

            SelectedFaderReceivedEvent?.Invoke(message, eventChain);
        }

        /// <summary>
        /// Reads the stored pitch bend for the selected strip's channel. It returns an empty
        /// MCUFader when no strip is selected.
        /// </summary>
        public MCUFader Get_Fader()
        {
            if (SelectedTrack == null)
                return new MCUFader();
            return new MCUFader(SelectedTrack.Value, MidiStateController.Instance.GetState_PitchBend(SelectedMidiIn, SelectedTrack.Value), true);
        }

        /// <summary>
        /// Sends an absolute fader level on the selected strip's channel through the selected
        /// ports. It returns false when no strip is selected.
        /// </summary>
        public bool Send_Fader(string ID, int value)
        {
            if (SelectedTrack == null)
                return false;
            Messages.PitchBendMessage message = new Messages.PitchBendMessage(ID, SelectedTrack.Value, value, SelectedMidiIn, SelectedMidiOut);
            return MidiController.Instance.Send_PitchBend(ID, message, new List<string>());
        }

        #endregion

        #region VU

        /// <summary>
        /// Forwards VU changes for the selected strip. Unlike the other handlers, it checks only
        /// that the message came from the selected input port, not IsMCUPort.
        /// </summary>
        private void Received_ChannelPressure(Messages.ChannelPressureMessage message, List<string> eventChain)
        {
            if (message.MidiIn != selectedMidiIn)
                return;

            if (message.Track != SelectedTrack || message.MidiIn != SelectedMidiIn)
                return;

            // Repeats of the current VU value are dropped. The value before a change is kept in
            // OldVUValue, so subscribers can compare old and new.
            if (message.VU == vuData.VUValue)
                return;

            vuData.OldVUValue = vuData.VUValue;
            vuData.VUValue = message.VU;
            eventChain.Add(Guid.NewGuid().ToString("N"));

            SelectedVUReceivedEvent?.Invoke(message, eventChain);
        }

        /// <summary>
        /// Returns the cached VU data for the selected strip, or a new empty MCUVU when no strip is
        /// selected.
        /// </summary>
        public MCUVU Get_VU()
        {
            if (SelectedTrack == null)
                return new MCUVU();

            // The strip counts as muted when its mute note is stored at full velocity 0x7F.
            bool isMuted = MidiStateController.Instance.GetState_Note(SelectedMidiIn, 0, SelectedTrack.Value + (int)eSwitchID.Mute_Ch1) == 0x7F;
            // Muting zeroes the cached value itself, not only the returned one. A later incoming
            // VU of 0 is therefore dropped as a repeat until a different value arrives.
            if (isMuted)
                vuData.VUValue = 0;
            return vuData;
        }
        #endregion

        #region LCD

        /// <summary>
        /// Passes LCD updates through only for the selected strip on the selected input. A null
        /// selection never matches a real track number.
        /// </summary>
        private void Received_LCDChanged(string midiIn, int track, string? upperRow, string? lowerRow)
        {
            if (midiIn != selectedMidiIn)
                return;
            if (track != selectedTrack)
                return;
            SelectedLCDReceivedEvent?.Invoke(track, upperRow, lowerRow);
        }

        public string? GetLCDStrip()
        {
            return MCUProtocolController.Instance.GetLCDStrip(selectedMidiIn, selectedTrack);
        }

        /// <summary>
        /// Returns "---" when no strip is selected. Otherwise the lookup is done by
        /// MCUProtocolController.
        /// </summary>
        public string? GetLCDRow(string row)
        {
            if (selectedTrack == null)
                return "---";
            return MCUProtocolController.Instance.GetLCDRow(selectedMidiIn, selectedTrack, row);
        }

        #endregion

        #region Switches

        /// <summary>
        /// Reads the stored state of a switch, resolving the Selected codes to the matching switch
        /// on the selected strip. The returned MCUSwitch keeps the original code the caller asked
        /// for, not the resolved note.
        /// </summary>
        public MCUSwitch Get_Switch(int switchReference)
        {
            if (SelectedTrack == null)
                return new MCUSwitch();

            int reference = switchReference;
            // Each Selected code maps to the same switch on the selected strip. Any other reference
            // is sent as it is. For example, Mute_Selected on track 2 gives note 18, Mute_Ch3.
            if (switchReference == (int)eSwitchID.Rec_Selected)
                reference = SelectedTrack.Value;
            if (switchReference == (int)eSwitchID.Solo_Selected)
                reference = SelectedTrack.Value + (int)eSwitchID.Solo_Ch1;
            else if (switchReference == (int)eSwitchID.Mute_Selected)
                reference = SelectedTrack.Value + (int)eSwitchID.Mute_Ch1;
            else if (switchReference == (int)eSwitchID.Sel_Selected)
                reference = SelectedTrack.Value + (int)eSwitchID.Select_Ch1;
            else if (switchReference == (int)eSwitchID.FaderTouch_Selected)
                reference = SelectedTrack.Value + (int)eSwitchID.FaderTouch_Ch1;

            return new MCUSwitch(switchReference, MidiStateController.Instance.GetState_Note(SelectedMidiIn, 0, reference), true);
        }

        /// <summary>
        /// Presses or releases one switch with full or zero velocity, using the same Selected-code
        /// mapping as Get_Switch. The optional ports override the selected ones, which lets the
        /// modifier helpers aim the switch at the main device. It returns false when no strip is
        /// selected, even if ports are given.
        /// </summary>
        public bool Send_Switch(string contextID, int switchReference, bool isOn, string? midiIn = null, string? midiOut = null)
        {
            if (SelectedTrack == null)
                return false;

            int reference = switchReference;
            if (switchReference == (int)eSwitchID.Rec_Selected)
                reference = SelectedTrack.Value;
            if (switchReference == (int)eSwitchID.Solo_Selected)
                reference = SelectedTrack.Value + (int)eSwitchID.Solo_Ch1;
            else if (switchReference == (int)eSwitchID.Mute_Selected)
                reference = SelectedTrack.Value + (int)eSwitchID.Mute_Ch1;
            else if (switchReference == (int)eSwitchID.Sel_Selected)
                reference = SelectedTrack.Value + (int)eSwitchID.Select_Ch1;
            else if (switchReference == (int)eSwitchID.FaderTouch_Selected)
                reference = SelectedTrack.Value + (int)eSwitchID.FaderTouch_Ch1;
            Messages.NoteOnMessage message = new Messages.NoteOnMessage(
                                                                        contextID,
                                                                        0,
                                                                        reference,
                                                                        (isOn) ? 0x7F : 0x00,
                                                                        midiIn ?? SelectedMidiIn,
                                                                        midiOut ?? SelectedMidiOut
                                                                        );
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:Send_Switch [{contextID} {message}]");
            return MidiController.Instance.Send_NoteOn(contextID, message, new List<string>(), false);
        }

        /// <summary>
        /// Last velocity seen for one switch key on one input port. Used by SwitchDataAlreadyKnown.
        /// </summary>
        private class SwitchData
        {
            public int Key;
            public int Velocity;
            public string? MidiIn;
        }
        /// <summary>
        /// Handles two cases. Strip select keys change the selection on any MCU device. Other strip
        /// switches on the selected strip and port are forwarded. Every other note is ignored.
        /// </summary>
        private void Received_NoteOn(Midi.Messages.NoteOnMessage message, List<string> eventChain)
        {
            if (!IsMCUPort(message.MidiIn))
                return;

            #region Selected Track Select
            // Select keys, Select_Ch1 to Select_Ch8, drive the selection. This branch always
            // returns, so a select key is never forwarded as an ordinary switch.
            if (message.Key >= (int)eSwitchID.Select_Ch1 && message.Key <= (int)eSwitchID.Select_Ch8)
            {
                if (SwitchDataAlreadyKnown(message.Key, message.Velocity, message.MidiIn))
                    return;
                // A release of a strip other than the selected one is skipped. This keeps the
                // deselect of the old strip, which can arrive after the new strip's press, from
                // clearing the current selection.
                if (OffForUnselectedTrack(message.Key, message.Velocity, message.MidiIn))
                    return;

                MCUDeviceItem? device = MCUDeviceController.Instance.GetMCUDevice(message.MidiIn);
                if (device != null)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:NoteOnReceived [Selected Track Switch: {message}]");
                    int track = message.Key - (int)eSwitchID.Select_Ch1;

                    // A press selects strip key minus Select_Ch1, which is 0 to 7. A release that
                    // got this far belongs to the selected strip and sets the selection to null.
                    ReportSelectedChannelChanged(device.DeviceNr, message.Velocity > 0 ? track : null, device.MidiIn, device.MidiOut);
                }
                return;
            }
            #endregion

            #region Selected Track Other Switches
            // Strip switches up to VSelect_Ch8 are treated as groups of eight, with the key modulo
            // 8 taken as the strip index. Only keys whose index equals the selected strip on the
            // selected port are forwarded.
            if (message.MidiIn == SelectedMidiIn && message.Key <= (int)eSwitchID.VSelect_Ch8 && message.Key % 8 == SelectedTrack)
            {
                if (SwitchDataAlreadyKnown(message.Key, message.Velocity, message.MidiIn))
                    return;

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:NoteOnReceived [Selected Track Change: {message}]");

                eventChain.Add(Guid.NewGuid().ToString("N"));
                SelectedNoteOnReceivedEvent?.Invoke(message, eventChain);
            }
            #endregion
        }

        /// <summary>
        /// A note-off is turned into a note-on with velocity 0. Both kinds of release then go
        /// through the same repeat cache and selection logic.
        /// </summary>
        private void Received_NoteOff(Midi.Messages.NoteOffMessage message, List<string> eventChain)
        {
            if (!IsMCUPort(message.MidiIn))
                return;

            Midi.Messages.NoteOnMessage new_message = new Messages.NoteOnMessage(message.ID, message.Channel, message.Key, 0, message.MidiIn, message.MidiOut);
            Received_NoteOn(new_message, eventChain);
        }

        /// <summary>
        /// Returns true only when this key on this port was last seen with the same velocity.
        /// Otherwise it stores the new velocity and returns false. The first sighting of a pair
        /// always returns false.
        /// </summary>
        private bool SwitchDataAlreadyKnown(int key, int velocity, string? midiIn)
        {
            SwitchData? switchData = switchDatas.FirstOrDefault(x => x.Key == key && x.MidiIn == midiIn);
            if (switchData != null)
            {
                if (switchData.Velocity == velocity)
                    return true;
                switchData.Velocity = velocity;
                return false;
            }

            switchData = new SwitchData() { Velocity = velocity, MidiIn = midiIn, Key = key };
            switchDatas.Add(switchData);
            return false;
        }

        /// <summary>
        /// Returns true only for a release (velocity 0) of a select key that does not belong to the
        /// selected strip and port. With no selection, or for any press, it returns false so the
        /// message is processed.
        /// </summary>
        private bool OffForUnselectedTrack(int key, int velocity, string? midiIn)
        {
            if (SelectedTrack == null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "SelChanCtrl:OffForUnselectedTrack [Selected Track unknown]");
                return false;
            }

            if (velocity > 0)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "SelChanCtrl:OffForUnselectedTrack [Velocity > 0]");
                return false;
            }

            int track = key - (int)eSwitchID.Select_Ch1;
            if (track == SelectedTrack && midiIn == SelectedMidiIn)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:OffForUnselectedTrack [Is selected track {track}/{midiIn}]");
                return false;
            }
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:OffForUnselectedTrack [Not selected track {track}/{midiIn}:{SelectedTrack}/{SelectedMidiIn}]");
            return true;
        }
        #endregion

        #region Channel changed (before default)

        /// <summary>
        /// Records the new selection at once and resets the caches. The announcement is delayed:
        /// any pending handler thread is cancelled and a new one is started, so a burst of changes
        /// within ChannelChangeDelay produces only one SelectedChannelChangedEvent, which reflects
        /// the latest selection.
        /// </summary>
        public void ReportSelectedChannelChanged(int? deviceNr, int? track, string? midiIn, string? midiOut)
        {
            lock (ChannelLock)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:RptSelChChanged [New selected track: {track}/{midiIn}/{midiOut}]");

                selectedMidiIn = midiIn;
                selectedMidiOut = midiOut;
                selectedTrack = track;
                selectedDeviceNr = deviceNr;
                // Cached VU, vpot and fader values belong to the old channel. They are reset so the
                // first value from the new channel is not dropped as a duplicate.
                vuData = new MCUVU();
                KnownVpotValue = -1;
                KnownFaderLevel = -1;

                ChannelChangeThreadToken?.Cancel();
                ChannelChangeThreadToken = new CancellationTokenSource();
                ChannelChangeThread = new Thread(new ParameterizedThreadStart(ChannelChangeHandler));
                ChannelChangeThread.Start(ChannelChangeThreadToken.Token);
            }
        }

        /// <summary>
        /// Moves the selection to new ports only when the device and old ports match the current
        /// selection and the ports actually differ. The strip and the caches are kept, and a
        /// delayed change announcement is scheduled the same way as in
        /// ReportSelectedChannelChanged.
        /// </summary>
        public void ReportSelectedChannelPortChanged(int? deviceNr, string? old_midiIn, string? old_midiOut,  string? new_midiIn, string? new_midiOut)
        {
            lock (ChannelLock)
            {
                if (selectedDeviceNr == deviceNr && selectedMidiIn == old_midiIn && selectedMidiOut == old_midiOut && (old_midiIn != new_midiIn || old_midiOut != new_midiOut))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:RptSelChPortChd [New selected ports: {deviceNr}/{new_midiIn}/{new_midiOut}]");
                    selectedMidiIn = new_midiIn;
                    selectedMidiOut = new_midiOut;
                    selectedDeviceNr = deviceNr;
                    ChannelChangeThreadToken?.Cancel();
                    ChannelChangeThreadToken = new CancellationTokenSource();
                    ChannelChangeThread = new Thread(new ParameterizedThreadStart(ChannelChangeHandler));
                    ChannelChangeThread.Start(ChannelChangeThreadToken.Token);
                }
            }
        }

        /// <summary>
        /// Runs on its own thread. It waits up to ChannelChangeDelay milliseconds, or less if
        /// cancelled, then raises the change event unless a newer change has cancelled it.
        /// </summary>
        private void ChannelChangeHandler(object? token)
        {
            try
            {
                CancellationToken ct = (CancellationToken)token!;
                // WaitAny returns either on timeout or when the token is cancelled. The check that
                // follows tells the two apart.
                WaitHandle.WaitAny(new WaitHandle[] { ct.WaitHandle }, TimeSpan.FromMilliseconds(ChannelChangeDelay));

                if (ct.IsCancellationRequested)
                    return;

                // The event is raised under ChannelLock, so a new selection cannot be written
                // while subscribers read SelectedTrack and the ports. A subscriber that calls
                // ReportSelectedChannelChanged from another thread would block until the handlers
                // finish.
                lock (ChannelLock)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:RptSelChChanged [Initiating selected track change {SelectedTrack}/{SelectedMidiIn}/{SelectedMidiOut}]");
                    SelectedChannelChangedEvent?.Invoke();
                }
            }
            catch (Exception ex)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"SelChanCtrl:ChannelChangeHandler [Exception: {ex}]");
            }
        }
        #endregion  

        #region KeyPressed_Selected

        /// <summary>
        /// Moves the selection one strip to the right by pressing and releasing the target strip's
        /// select key, then relies on the incoming select note to update the selection. It returns
        /// null when no strip is selected. Otherwise it returns true only if the modifier sends and
        /// the final press and release all succeeded.
        /// </summary>
        public bool? KeyPressed_SelectedPlus(string contextID, int deviceNr, int rightSendID, int? modifierID, bool modifierOriginalState, int bankStepDelay)
        {
            bool isOk = true;

            if (SelectedTrack == null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:KeyPressed_SelPlus [{contextID}, no selected track]");
                return null;
            }

            int selected = SelectedTrack.Value;

            MCUDeviceItem? selectedDevice = MCUDeviceController.Instance.GetMCUDevice(SelectedDeviceNr.GetValueOrDefault());
            ++selected;

            // Stepping past strip 7 goes to strip 0 of the next device. For example, strip 7 on
            // device 1 with a device 2 present becomes strip 0 on device 2.
            if(selected > 7)
            {
                MCUDeviceItem? nextDevice = MCUDeviceController.Instance.GetNextMCUDevice(SelectedDeviceNr.GetValueOrDefault());
                if (nextDevice == null)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:KeyPressed_SelPlus [{contextID}, last track on last device ({SelectedDeviceNr}), bank track right]");
                    // With no next device, a bank-right press and release is sent to the main
                    // device, wrapped in the modifier press and release. Strip 7 on the current
                    // device is then selected after waiting bankStepDelay milliseconds for the
                    // bank to shift.
                    MCUDeviceItem? device0 = MCUDeviceController.Instance.GetMainDevice();   // get first device
                    isOk &= HandleModifierAtKeyPress(contextID, modifierID, modifierOriginalState, device0?.MidiIn, device0?.MidiOut);
                    MidiController.Instance.Send_NoteOn(contextID, new Midi.Messages.NoteOnMessage(contextID, 0, rightSendID, 0x7F, device0?.MidiIn, device0?.MidiOut), new List<string>(), false);
                    MidiController.Instance.Send_NoteOn(contextID, new Midi.Messages.NoteOnMessage(contextID, 0, rightSendID, 0x00, device0?.MidiIn, device0?.MidiOut), new List<string>(), false);
                    isOk &= HandleModifierAtKeyrelease(contextID, modifierID, modifierOriginalState, device0?.MidiIn, device0?.MidiOut);
                    selected = 7;
                    Thread.Sleep(bankStepDelay);
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:KeyPressed_SelPlus [{contextID}, last track on device ({SelectedDeviceNr}), switch to track 0 on device ({selectedDevice?.DeviceNr})]");
                    selectedDevice = nextDevice;
                    selected = 0;
                }
            }

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:KeyPressed_SelPlus [{contextID}, Sending Switch On/Off for device ({selectedDevice?.DeviceNr}), track ({selected})]");
            int send = (int)eSwitchID.Select_Ch1 + selected;
            isOk &= MidiController.Instance.Send_NoteOn(contextID, new Midi.Messages.NoteOnMessage(contextID, 0, send, 0x7F, selectedDevice?.MidiIn, selectedDevice?.MidiOut), new List<string>(), false);
            isOk &= MidiController.Instance.Send_NoteOn(contextID, new Midi.Messages.NoteOnMessage(contextID, 0, send, 0x00, selectedDevice?.MidiIn, selectedDevice?.MidiOut), new List<string>(), false);
            return isOk;
        }

        /// <summary>
        /// Mirror of KeyPressed_SelectedPlus that steps one strip to the left. It crosses to strip
        /// 7 of the previous device, or banks left on the main device when there is none. It also
        /// clears the pressed-key fields at the start.
        /// </summary>
        public bool? KeyPressed_SelectedMinus(string contextID, int deviceNr, int leftSendID, int? modifierID, bool modifierOriginalState, int bankStepDelay)
        {
            bool isOk = true;
            PressedSendID = null;
            PressedSelectDevice = null;

            // This local shadows the selectedTrack field. Decrementing it below changes only the
            // target of this call, not the stored selection.
            int? selectedTrack = Instance.SelectedTrack;
            if (selectedTrack == null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:KeyPressed_SelMinus [{contextID}, no selected channel]");
                return null;
            }

            MCUDeviceItem? selectedDevice = MCUDeviceController.Instance.GetMCUDevice(SelectedDeviceNr.GetValueOrDefault());
            if (selectedTrack == 0)
            {
                MCUDeviceItem? previousDevice = MCUDeviceController.Instance.GetPreviousMCUDevice(SelectedDeviceNr.GetValueOrDefault());   // get left device
                if (previousDevice == null)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:KeyPressed_SelMinus [{contextID}, first channel on first device ({selectedDevice?.DeviceNr}), bank channel left]");
                    // At strip 0 of the first device, a bank-left press and release is sent to the
                    // main device, wrapped in the modifier. The target stays strip 0 on the
                    // current device, which is selected again after bankStepDelay.
                    MCUDeviceItem? device0 = MCUDeviceController.Instance.GetMainDevice();   // get first device
                    isOk &= HandleModifierAtKeyPress(contextID, modifierID, modifierOriginalState, device0?.MidiIn, device0?.MidiOut);
                    MidiController.Instance.Send_NoteOn(contextID, new Midi.Messages.NoteOnMessage(contextID, 0, leftSendID, 0x7F, device0?.MidiIn, device0?.MidiOut), new List<string>(), false);
                    MidiController.Instance.Send_NoteOn(contextID, new Midi.Messages.NoteOnMessage(contextID, 0, leftSendID, 0x00, device0?.MidiIn, device0?.MidiOut), new List<string>(), false);
                    isOk &= HandleModifierAtKeyrelease(contextID, modifierID, modifierOriginalState, device0?.MidiIn, device0?.MidiOut);
                    Thread.Sleep(bankStepDelay);
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:KeyPressed_SelMinus [{contextID}, first channel on device ({selectedDevice?.DeviceNr}), switch to channel 7 on device ({previousDevice.DeviceNr})]");
                    selectedDevice = previousDevice;
                    selectedTrack = 7;
                }
            }
            else
                --selectedTrack;

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"SelChanCtrl:KeyPressed_SelMinus [{contextID}, Sending Switch On/Off for device ({selectedDevice?.DeviceNr}), track ({selectedTrack})]");
            int send = (int)eSwitchID.Select_Ch1 + selectedTrack.Value;
            isOk &= MidiController.Instance.Send_NoteOn(contextID, new Midi.Messages.NoteOnMessage(contextID, 0, send, 0x7F, selectedDevice?.MidiIn, selectedDevice?.MidiOut), new List<string>(), false);
            isOk &= MidiController.Instance.Send_NoteOn(contextID, new Midi.Messages.NoteOnMessage(contextID, 0, send, 0x00, selectedDevice?.MidiIn, selectedDevice?.MidiOut), new List<string>(), false);
            return isOk;
        }

        /// <summary>
        /// Presses and releases the select key of the currently selected strip on its own device.
        /// It returns true without sending anything when there is no selection or the device is not
        /// found.
        /// </summary>
        public bool DeselectPreviousChannel(string contextID)
        {
            bool isOk = true;
            if (SelectedTrack != null && SelectedDeviceNr != null)
            {
                int send = (int)eSwitchID.Select_Ch1 + SelectedTrack.Value;
                MCUDeviceItem? selectedDevice = MCUDeviceController.Instance.GetMCUDevice(SelectedDeviceNr.Value);
                if (selectedDevice != null)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCU:DeselectPreviousChannel [{contextID}, Sending channel select for device ({selectedDevice.DeviceNr}), track ({SelectedTrack})]");
                    isOk &= MidiController.Instance.Send_NoteOn(contextID, new Midi.Messages.NoteOnMessage(contextID, 0, send, 0x7F, selectedDevice.MidiIn, selectedDevice.MidiOut), new List<string>(), false);
                    isOk &= MidiController.Instance.Send_NoteOn(contextID, new Midi.Messages.NoteOnMessage(contextID, 0, send, 0x00, selectedDevice.MidiIn, selectedDevice.MidiOut), new List<string>(), false);
                }
            }
            return isOk;
        }

        /// <summary>
        /// Presses the modifier before a bank step, unless there is no modifier or it was already
        /// on. In those cases it returns true, so nothing has to be undone. The send goes through
        /// Send_Switch and so returns false when no strip is selected.
        /// </summary>
        private bool HandleModifierAtKeyPress(string contextID, int? modifierID, bool modifierOriginalState, string? midiIn = null, string? midiOut = null)
        {
            if (modifierID == null)
                return true;

            if (modifierOriginalState)
                return true;

            return Send_Switch(contextID, modifierID.Value, true, midiIn, midiOut);
        }

        /// <summary>
        /// Releases the modifier after a bank step, under the same conditions as
        /// HandleModifierAtKeyPress. A modifier that was already on is left as the user set it.
        /// </summary>
        private bool HandleModifierAtKeyrelease(string contextID, int? modifierID, bool modifierOriginalState, string? midiIn = null, string? midiOut = null)
        {
            if (modifierID == null)
                return true;

            if (modifierOriginalState)
                return true;

            return Send_Switch(contextID, modifierID.Value, false, midiIn, midiOut);
        }

        /// <summary>
        /// Sends a zero-velocity release for PressedSendID to PressedSelectDevice when a pressed
        /// key is stored. With no stored key it does nothing.
        /// </summary>
        public void KeyReleased_SelectedPlusMinus(string contextID)
        {
            if (PressedSendID != null)
            {
                Trace.WriteLine($"==============KeyReleased_SelectedPlusMinus: {PressedSendID} / {PressedSelectDevice?.DeviceNr}");
                MidiController.Instance.Send_NoteOn(contextID, new Midi.Messages.NoteOnMessage(contextID, 0, PressedSendID.Value, 0x00, PressedSelectDevice?.MidiIn, PressedSelectDevice?.MidiOut), new List<string>(), false);
            }
        }

        #endregion

        #endregion

        #region IDisposable
        /// <summary>
        /// Runs only once. On explicit disposal it cancels any pending change announcement and
        /// unsubscribes from the MIDI and LCD events.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    ChannelChangeThreadToken?.Cancel();
                    DetachFromMidiEvents();
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
