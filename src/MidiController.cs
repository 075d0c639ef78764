/*
 * Keeps one shared MIDI hub for the plugin: a background watcher thread finds the system's MIDI
 * ports, opens the ones that contexts have attached to, and reports ports that appear, vanish or
 * open. Incoming messages from opened input devices are turned into the plugin's own message
 * types, recorded in MidiStateController, and raised as Received events. Send_* methods either
 * write to an opened output device or, for ports named with the internal prefix, loop the message
 * straight back as a received message without touching any hardware. The shared device-item lists
 * are guarded by MidiInLock and MidiOutLock; the watcher works on copies of the lists but changes
 * the shared items in place. The static constructor starts the watcher, and Dispose cancels it,
 * waits for it, then closes every port.
 */
using BarRaider.SdTools;
using Midi.Messages;
using Newtonsoft.Json;
using RtMidi.Core;
using RtMidi.Core.Devices;
using RtMidi.Core.Devices.Infos;
using RtMidi.Core.Enums;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using StreamDeckLogger;

namespace Midi
{
    public class MidiController : IDisposable
    {
        #region Variables
        /// <summary>
        /// Source tag put on every message built from hardware input here and placed first in each
        /// eventChain those handlers create; its exact text, trailing spaces included, is what
        /// downstream code receives, so any edit changes that value everywhere.
        /// </summary>
        private const string MidiControllerID = "MidiController                  ";

        #region Midi-over-network
        public static string MidiOutDefaultPort = "StreamDeck2Daw";
        public static string MidiInDefaultPort = "Daw2StreamDeck";
        #endregion

        /// <summary>
        /// Sentinel names for "no port": AttachToMidiInput and AttachToMidiOutput do not create a
        /// device item for them and only detach the context from whatever it was on.
        /// </summary>
        public static string NoMidiInput = "No MIDI Input";
        public static string NoMidiOutput = "No MIDI Output";
        public const string InternalPortPrefix_Old = "_::";
        /// <summary>
        /// Marks a port as an internal loopback port. isInternal, IsInPortConnected and
        /// IsOutPortConnected test only this prefix, and GetInternalPorts builds names from it, so
        /// renaming it changes which stored port names count as internal.
        /// </summary>
        public const string InternalPortPrefix = "Plugin-Internal Port ";

        /// <summary>
        /// Guards creation in the Instance getter; the static constructor sets instance before any
        /// static member can be used.
        /// </summary>
        private static object instanceLock = new object();
        private static MidiController instance = null;

        /// <summary>
        /// One item per output port name that a context has asked for. Attach adds items and
        /// nothing here removes them; Dispose only clears their device fields. Guarded by
        /// MidiOutLock, though the watcher changes the items' device fields outside the lock after
        /// taking a copy of the list.
        /// </summary>
        private List<MidiOutputDeviceItem> OutputDevices = new List<MidiOutputDeviceItem>();
        /// <summary>
        /// Input counterpart of OutputDevices, guarded by MidiInLock; the watcher opens and
        /// subscribes to the devices held in these items.
        /// </summary>
        private List<MidiInputDeviceItem> InputDevices = new List<MidiInputDeviceItem>();
        private object initLock = new object();
        /// <summary>
        /// Created once by Start; Dispose joins it so port shutdown happens only after its current
        /// cycle ends.
        /// </summary>
        private Thread ConnectionThread = null;
        /// <summary>
        /// Set when Attach adds a new port item, so the watcher runs its next cycle at once instead
        /// of waiting out the 2-second timeout. As an AutoResetEvent, several Sets before one wait
        /// collapse into a single wakeup.
        /// </summary>
        private AutoResetEvent connectionContinue = new AutoResetEvent(false);
        /// <summary>
        /// Trimmed, deduplicated, ordinally sorted system port names; the watcher replaces these
        /// with new lists each cycle instead of changing them in place, so a list already handed
        /// out by GetMidiInPorts or GetMidiOutPorts does not change under its holder.
        /// </summary>
        private List<string> InputNames = new List<string>();
        private List<string> OutputNames = new List<string>();
        /// <summary>
        /// Its token is passed to the watcher thread; cancelling it ends the thread at its next
        /// wait.
        /// </summary>
        private CancellationTokenSource connectionToken;
        /// <summary>
        /// Last logged joined port names, so ListMidiPorts writes a log line only when the set of
        /// names changes.
        /// </summary>
        private string loggedInputPorts = string.Empty;
        private string loggedOutputPorts = string.Empty;
        /// <summary>
        /// Makes Dispose run its shutdown only once, whether called by Stop, Dispose or the
        /// finalizer.
        /// </summary>
        private bool disposedValue;
        /// <summary>
        /// C# locks are reentrant, so Dispose can call DisconnectMidiInPort, which takes this lock
        /// again, while already holding it.
        /// </summary>
        private object MidiInLock = new object();
        private object MidiOutLock = new object();
        #endregion

        #region Public Methods
        /// <summary>
        /// Because the static constructor has already created and started the instance before this
        /// getter can first run, the getter normally just returns that started instance; the null
        /// branch builds an instance without calling Start.
        /// </summary>
        public static MidiController Instance
        {
            get
            {
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new MidiController();
                    }
                }
                return instance;
            }
        }

        public MidiController()
        {
        }
        /// <summary>
        /// Runs once, before the first use of any static member, including the Instance getter: it
        /// creates the instance, starts the watcher thread, and only then forces the other
        /// controllers into existence.
        /// </summary>
        static MidiController()
        {
            instance = new MidiController();
            instance.Start();
            // Discarding the Instance values is only there to run those singletons' getters, so
            // they exist right after this controller starts.
            _ = MidiStateController.Instance;
            _ = MCUDeviceController.Instance;
            _ = MCUProtocolController.Instance;
        }
        #endregion


        #region Events
        #region MIDI Receive Events
        /* MIDI Receive Events -  */
        public delegate void MidiReceived_BPM(BPMMessage message);
        public delegate void MidiReceived_ChannelPressure(ChannelPressureMessage message, List<string> eventChain);
        public delegate void MidiReceived_ControlChange(ControlChangeMessage message, List<string> eventChain);
        public delegate void MidiReceived_NRPN(NRPNMessage message, List<string> eventChain);
        public delegate void MidiReceived_NoteOff(NoteOffMessage message, List<string> eventChain);
        public delegate void MidiReceived_NoteOn(NoteOnMessage message, List<string> eventChain);
        public delegate void MidiReceived_PitchBend(PitchBendMessage message, List<string> eventChain);
        public delegate void MidiReceived_PolyphonicKeyPressure(PolyphonicKeyPressureMessage message, List<string> eventChain);
        public delegate void MidiReceived_ProgramChange(ProgramChangeMessage message, List<string> eventChain);
        public delegate void MidiReceived_SysEx(SysExMessage message, List<string> eventChain);
        public delegate void MidiReceived_Time(TimeMessage message);

        /// <summary>
        /// Raised both for hardware input and for messages looped back through an internal port; in
        /// the loopback case the eventChain is the sender's own list, which already ends with the
        /// sending contextID.
        /// </summary>
        public event MidiReceived_ControlChange ControlChangeReceivedEvent;
        public event MidiReceived_NRPN NRPNReceivedEvent;
        public event MidiReceived_ProgramChange ProgramChangeReceivedEvent;
        public event MidiReceived_NoteOn NoteOnReceivedEvent;
        public event MidiReceived_NoteOff NoteOffReceivedEvent;
        public event MidiReceived_SysEx SysExReceivedEvent;
        public event MidiReceived_PitchBend PitchBendReceivedEvent;
        public event MidiReceived_ChannelPressure ChannelPressureReceivedEvent;
        public event MidiReceived_PolyphonicKeyPressure PolyphonicKeyPressureReceivedEvent;
        /// <summary>
        /// Timing events carry no eventChain; they fire only when TimeCodeController reports that a
        /// clock or time code message produced new data for that port.
        /// </summary>
        public event MidiReceived_Time TimeReceivedEvent;
        public event MidiReceived_BPM BPMReceivedEvent;
        #endregion

        #region MIDI Sent Events - notifies action
        /* MIDI Sent Events - used by Actions to notify encoder of changes   */
        public delegate void MidiSent_ChannelPressure(ChannelPressureMessage message, List<string> eventChain);
        public delegate void MidiSent_ControlChange(ControlChangeMessage message, List<string> eventChain);
        public delegate void MidiSent_NRPNe(NRPNMessage message, List<string> eventChain);
        public delegate void MidiSent_ProgramChange(ProgramChangeMessage message, List<string> eventChain);
        public delegate void MidiSent_NoteOn(NoteOnMessage message, List<string> eventChain);
        public delegate void MidiSent_NoteOff(NoteOffMessage message, List<string> eventChain);
        public delegate void MidiSent_SysEx(SysExMessage message, List<string> eventChain);
        public delegate void MidiSent_PitchBend(PitchBendMessage message, List<string> eventChain);
        public delegate void MidiSent_PolyphonicKeyPressure(PolyphonicKeyPressureMessage message, List<string> eventChain);

        /// <summary>
        /// Raised only after a hardware send succeeds or after an internal loopback; failed sends
        /// raise nothing.
        /// </summary>
        public event MidiSent_ControlChange ControlChangeSentEvent;
        public event MidiSent_NRPNe NRPNSentEvent;
        public event MidiSent_ProgramChange ProgramChangeSentEvent;
        public event MidiSent_NoteOn NoteOnSentEvent;
        public event MidiSent_NoteOff NoteOffSentEvent;
        public event MidiSent_SysEx SysExSentEvent;
        public event MidiSent_PitchBend PitchBendSentEvent;
        public event MidiSent_ChannelPressure ChannelPressureSentEvent;
        public event MidiSent_PolyphonicKeyPressure PolyphonicKeyPressureSentEvent;
        #endregion

        #region Port Events - notifies plugin
        /* Port connect/disconnect events */
        public delegate void PortChanged(string port, bool isInport, bool portExists);

        /// <summary>
        /// PortExistenceChangedEvent fires when the watcher finds that an item's device info
        /// appeared or vanished; PortConnectedEvent fires only after a device is actually opened
        /// and always passes portExists as true. isInport is true for inputs and false for outputs.
        /// </summary>
        public event PortChanged PortExistenceChangedEvent;
        public event PortChanged PortConnectedEvent;
        #endregion
        #endregion



        #region Connection Control
        /// <summary>
        /// The lock and null check make repeated calls start at most one watcher thread.
        /// </summary>
        private void Start()
        {
            lock (initLock)
            {
                if (ConnectionThread == null)
                {
                    connectionToken = new CancellationTokenSource();
                    // A new Thread is a foreground thread by default, so it keeps running until
                    // the token is cancelled through Stop or Dispose.
                    ConnectionThread = new Thread(new ParameterizedThreadStart(HandleConnection));
                    ConnectionThread.Start(connectionToken.Token);
                }
            }
        }

        /// <summary>
        /// Stopping is a full Dispose: the watcher ends and every port is closed, and the
        /// disposedValue flag keeps the shutdown from running twice.
        /// </summary>
        public void Stop()
        {
            Dispose();
        }

        /// <summary>
        /// Watcher loop: each cycle logs port changes, reads the current system ports, reconciles
        /// every attached item with them, opens what can be opened, then waits up to 2 seconds,
        /// less if woken by an Attach or by cancellation. An error during reconciliation ends only
        /// that cycle; an error while waiting ends the thread.
        /// </summary>
        private void HandleConnection(object token)
        {

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "MidiController:HandleConnection [started]");

            // Start passes the token boxed as an object, so it is unboxed here.
            CancellationToken ct = (CancellationToken)token;

            while (true)
            {
                // Only logs; its result is not used by the reconciliation below.
                ListMidiPorts();

                // Copying under the lock lets the loops below run without holding it while Attach
                // adds items; an item added after the copy is handled on the next cycle.
                List<MidiOutputDeviceItem> outDevices;
                lock (MidiOutLock)
                {
                    outDevices = OutputDevices.ToList();
                }

                List<MidiInputDeviceItem> inDevices;
                lock (MidiInLock)
                {
                    inDevices = InputDevices.ToList();
                }

                // Names are trimmed and grouped so duplicates map to the first device found; for
                // example devices named "Port A" and "Port A " both become key "Port A" and the
                // first one wins.
                Dictionary<string, IMidiOutputDeviceInfo> allOutputDevices = MidiDeviceManager.Default.OutputDevices
                    .GroupBy(d => d.Name.Trim(), StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
                Dictionary<string, IMidiInputDeviceInfo> allInputDevices = MidiDeviceManager.Default.InputDevices
                    .GroupBy(d => d.Name.Trim(), StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
                // Ordinal ordering is case-sensitive and by code point, so "Zeta" sorts before
                // "alpha".
                InputNames = allInputDevices.Keys.OrderBy(x => x, StringComparer.Ordinal).ToList();
                OutputNames = allOutputDevices.Keys.OrderBy(x => x, StringComparer.Ordinal).ToList();

                try
                {
                    //**** LOOK FOR DEVICES THAT NOW EXIST OR NOT
                    //**** SET DEVICES BASED ON WHETHER THEY EXIST OR NOT

                    foreach (var d in outDevices)
                    {
                        // A null or blank port name gives an empty key, which leaves found null,
                        // so such an item is treated as not existing.
                        string key = d.port?.Trim() ?? string.Empty;
                        bool wasExists = d.midiOutputDeviceInfo != null;

                        IMidiOutputDeviceInfo found = null;

                        if (!string.IsNullOrEmpty(key))
                        {
                            // Internal ports are never looked up among system devices; the item
                            // keeps whatever info it already had, so its existence state does not
                            // change here.
                            if (isInternal(key))
                            {
                                found = d.midiOutputDeviceInfo;
                            }
                            else
                            {
                                // allOutputDevices keys are trimmed when built, so lookup exact trimmed key
                                allOutputDevices.TryGetValue(key, out found);
                            }

                        }
                        // set current deviceInfo (may keep last-known or null)
                        d.midiOutputDeviceInfo = found;

                        // The before and after presence of device info is compared to detect a
                        // port that just appeared or just vanished.
                        bool isExists = d.midiOutputDeviceInfo != null;

                        if (wasExists != isExists)
                        {
                            if (wasExists)
                            {
                                // When the port vanishes its device is disposed and cleared, so if
                                // the port returns a fresh device is created below.
                                d.midiOutputDevice?.Dispose();
                                d.midiOutputDevice = null;
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "MidiController:HandleConnection [OutPort(" + d.port + ") no longer exists]");
                            }
                            else
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "MidiController:HandleConnection [OutPort(" + d.port + ") found]");
                            }
                            // Raised on the watcher thread, so subscribers run there.
                            PortExistenceChangedEvent?.Invoke(d.port, false, isExists);
                        }

                        // Only try to create/open when we have a valid device info
                        if (d.midiOutputDeviceInfo != null)
                        {
                            // A device is created once per appearance of the port and then reused
                            // across cycles.
                            if (d.midiOutputDevice == null)
                            {
                                d.midiOutputDevice = d.midiOutputDeviceInfo.CreateDevice();
                                if (d.midiOutputDevice != null && MyLogger.ShouldILog)
                                    MyLogger.Log(TracingLevel.DEBUG, "MidiController:HandleConnection [OutPort(" + d.port + ") connected]");
                            }

                            // A created device that is not open is retried on every cycle, so a
                            // port that failed to open keeps being tried about every 2 seconds.
                            if (d.midiOutputDevice != null && !d.midiOutputDevice.IsOpen)
                            {
                                d.midiOutputDevice.Open();
                                if (d.midiOutputDevice.IsOpen)
                                {
                                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "MidiController:HandleConnection [OutPort(" + d.port + ") opened]");
                                    // Connected is reported only when Open actually left the
                                    // device open.
                                    PortConnectedEvent?.Invoke(d.port, false, true);
                                }
                            }
                        }
                    }
                    // Same reconciliation as for outputs, except that each newly opened input
                    // device also has its message handlers attached.
                    foreach (var d in inDevices)
                    {
                        string key = d.port?.Trim() ?? string.Empty;
                        bool wasExists = d.midiInputDeviceInfo != null;

                        IMidiInputDeviceInfo found = null;

                        if (!string.IsNullOrEmpty(key))
                        {
                            if (isInternal(key))
                            {
                                found = d.midiInputDeviceInfo;
                            }
                            else
                            {
                                // allInputDevices keys are trimmed when built, so lookup exact trimmed key
                                allInputDevices.TryGetValue(key, out found);
                            }

                        }
                        // set current deviceInfo (may keep last-known or null)
                        d.midiInputDeviceInfo = found;

                        bool isExists = d.midiInputDeviceInfo != null;

                        if (wasExists != isExists)
                        {
                            if (wasExists)
                            {
                                d.midiInputDevice?.Dispose();
                                d.midiInputDevice = null;
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "MidiController:HandleConnection [InPort(" + d.port + ") no longer exists]");
                            }
                            else
                            {
                                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "MidiController:HandleConnection [InPort(" + d.port + ") found]");
                            }
                            PortExistenceChangedEvent?.Invoke(d.port, true, isExists);
                        }

                        // Only try to create/open when we have a valid device info
                        if (d.midiInputDeviceInfo != null)
                        {
                            if (d.midiInputDevice == null)
                            {
                                d.midiInputDevice = d.midiInputDeviceInfo.CreateDevice();
                                if (d.midiInputDevice != null && MyLogger.ShouldILog)
                                    MyLogger.Log(TracingLevel.DEBUG, "MidiController:HandleConnection [InPort(" + d.port + ") connected]");
                            }

                            if (d.midiInputDevice != null && !d.midiInputDevice.IsOpen)
                            {
                                d.midiInputDevice.Open();
                                if (d.midiInputDevice.IsOpen)
                                {
                                    // Handlers are attached only after a successful Open;
                                    // AddEventHandlers removes them first, so a device reopened
                                    // later is not subscribed twice.
                                    AddEventHandlers(d.midiInputDevice);
                                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "MidiController:HandleConnection [InPort(" + d.port + ") opened]");
                                    PortConnectedEvent?.Invoke(d.port, true, true);
                                }
                            }
                        }
                    }
                }
                catch (ThreadAbortException)
                { }
                catch (System.InvalidOperationException)
                { }
                catch (Exception e)
                {
                    // Logged and the loop carries on to the wait, so one failing port does not
                    // stop the watcher.
                    MyLogger.Log(TracingLevel.ERROR, "MidiController:HandleConnection [Exception: " + e.ToString() + "]");
                }

                try
                {
                    // Wakes on cancellation, on connectionContinue from an Attach call, or after
                    // 2000 ms, whichever comes first; the return value is ignored and cancellation
                    // is checked explicitly below.
                    WaitHandle.WaitAny(new WaitHandle[] { ct.WaitHandle, connectionContinue }, TimeSpan.FromMilliseconds(2000));
                    if (ct.IsCancellationRequested)
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "MidiController:HandleConnection [Thread stop]");
                        return;
                    }
                }
                catch (ThreadAbortException)
                {
                    // Any exception from the wait ends the thread, unlike the reconciliation
                    // block, which carries on.
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, "MidiController:HandleConnection [Thread stop (ThreadAbortException)]");
                    return;
                }
                catch (System.InvalidOperationException)
                { return; }
                catch (Exception)
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, "MidiController:HandleConnection [Thread stop (Exception)]");
                    return;
                }
            }
        }

        /// <summary>
        /// Logging only: builds quoted, comma-joined names (untrimmed, unlike the watcher's keys)
        /// and logs each list when it differs from the one logged last time. Does nothing when
        /// logging is off.
        /// </summary>
        public void ListMidiPorts()
        {
            if (MyLogger.ShouldILog)
            {
                string inputNames = string.Join(',', MidiDeviceManager.Default.InputDevices.Select(d => "'" + d.Name + "'").ToList());
                if (inputNames != loggedInputPorts) MyLogger.Log(TracingLevel.DEBUG, "MidiController:ListMidiPorts [Input ports: " + inputNames + "]");
                loggedInputPorts = inputNames;

                string outputNames = string.Join(',', MidiDeviceManager.Default.OutputDevices.Select(d => "'" + d.Name + "'").ToList());
                if (outputNames != loggedOutputPorts) MyLogger.Log(TracingLevel.DEBUG, "MidiController:ListMidiPorts [Output ports: " + outputNames + "]");
                loggedOutputPorts = outputNames;

            }
        }
        #endregion



        #region Port Management

        /// <summary>
        /// Binds a context to an input port by name. A new name gets a new item and wakes the
        /// watcher to open it. With checkDetach the context is first removed from any other item it
        /// is on, and the call returns early if it is already on this one, so a context sits on at
        /// most one input item.
        /// </summary>
        public void AttachToMidiInput(string contextID, string port, bool checkDetach = true)
        {
            // For the sentinel name no item is created; with checkDetach the context is just
            // detached.
            if (port != NoMidiInput)
            {
                lock (MidiInLock)
                {
                    // Matches the stored name exactly, untrimmed, while the watcher trims names
                    // only for the system lookup, so two names that differ only in spaces get
                    // separate items.
                    MidiInputDeviceItem d = InputDevices.Where(i => i.port == port).FirstOrDefault();
                    if (d == null)
                    {
                        d = new MidiInputDeviceItem { port = port };
                        InputDevices.Add(d);
                        // Wakes the watcher so the new port is looked up and opened without
                        // waiting for the timeout.
                        connectionContinue.Set();
                    }
                    if (d != null)
                    {
                        // With checkDetach false the context is added with no lookup, so the
                        // caller must make sure it is not already attached elsewhere.
                        if (checkDetach)
                        {
                            var attachedDevice = InputDevices.Where(i => i.contextId.Contains(contextID)).FirstOrDefault();
                            if (attachedDevice == d)
                                return;
                            if (attachedDevice != null)
                                DetachFromMidiInput(contextID, port);
                        }
                        d.contextId.Add(contextID);
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:AttachToMidiInput [{contextID} attached to InPort({port})]");
                    }
                }
            }
            else
            {
                // This lookup is done without taking MidiInLock; DetachFromMidiInput takes the
                // lock itself.
                if (checkDetach)
                {
                    var d = InputDevices.Where(i => i.contextId.Contains(contextID)).FirstOrDefault();
                    if (d != null)
                        DetachFromMidiInput(contextID, port);
                }
            }
        }

        /// <summary>
        /// Removes the context from the first input item that holds it; the port argument is only
        /// used in the log text. The item stays in InputDevices even with no contexts left, so the
        /// watcher keeps its device open.
        /// </summary>
        public void DetachFromMidiInput(string contextID, string port)
        {
            lock (MidiInLock)
            {
                var d = InputDevices.Where(i => i.contextId.Contains(contextID)).FirstOrDefault();
                if (d != null)
                {
                    d.contextId.Remove(contextID);
                    // Records when the item was last detached; nothing in this class reads it.
                    d.latestDetachement = DateTime.Now;
                    if (d.contextId.Count == 0)
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:DetachFromMidiInput [{contextID} detached from InPort({port}) - port is now unused]");
                    }
                    else
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:DetachFromMidiInput [{contextID} detached from InPort({port})]");
                    }
                }
            }
        }

        /// <summary>
        /// Handlers are removed before closing so no message handler runs for a device that is
        /// being torn down; a null device is ignored.
        /// </summary>
        private void DisconnectMidiInPort(IMidiInputDevice port)
        {
            lock (MidiInLock)
            {
                if (port != null)
                {
                    RemoveEventHandlers(port);
                    if (port.IsOpen)
                    {
                        port.Close();
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "MidiController:DisconnectMidiInPort [InPort(" + port.Name + ") closed]");
                    }
                    port.Dispose();
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "MidiController:DisconnectMidiInPort [InPort(" + port.Name + ") disconnected]");
                }
            }
        }


        /// <summary>
        /// Output counterpart of AttachToMidiInput: a new name adds an item and wakes the watcher,
        /// and with checkDetach a context already on another output item is detached from it first,
        /// or the call returns early if it is already on this one.
        /// </summary>
        public void AttachToMidiOutput(string contextID, string port, bool checkDetach = true)
        {
            if (port != NoMidiOutput)
            {
                lock (MidiOutLock)
                {
                    MidiOutputDeviceItem d = OutputDevices.Where(i => i.port == port).FirstOrDefault();
                    if (d == null)
                    {
                        d = new MidiOutputDeviceItem { port = port };
                        OutputDevices.Add(d);
                        connectionContinue.Set();
                    }
                    if (d != null)
                    {
                        if (checkDetach)
                        {
                            var attachedDevice = OutputDevices.Where(i => i.contextId.Contains(contextID)).FirstOrDefault();
                            if (attachedDevice == d)
                                return;
                            if (attachedDevice != null)
                                DetachFromMidiOutput(contextID, attachedDevice.port);
                        }
                        d.contextId.Add(contextID);
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:AttachToMidiOutput [{contextID} attached to OutPort({port})]");
                    }
                }
            }
            else
            {
                if (checkDetach)
                {
                    var d = OutputDevices.Where(i => i.contextId.Contains(contextID)).FirstOrDefault();
                    if (d != null)
                        DetachFromMidiOutput(contextID, d.port);
                }
            }
        }

        /// <summary>
        /// Removes the context from the first output item that holds it; the item and its open
        /// device stay in place for other or later contexts.
        /// </summary>
        public void DetachFromMidiOutput(string contextID, string port)
        {
            lock (MidiOutLock)
            {
                var d = OutputDevices.Where(i => i.contextId.Contains(contextID)).FirstOrDefault();
                if (d != null)
                {
                    d.contextId.Remove(contextID);
                    d.latestDetachement = DateTime.Now;
                    if (d.contextId.Count == 0)
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:DetachFromMidiOutput [{contextID} detached from OutPort({port}) - port is now unused]");
                    }
                    else
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:DetachFromMidiOutput [{contextID} detached from OutPort({port})]");
                    }
                }
            }
        }

        /// <summary>
        /// Closes the device if open and always disposes it; a null device is ignored.
        /// </summary>
        public void DisconnectMidiOutPort(IMidiOutputDevice port)
        {
            lock (MidiOutLock)
            {
                if (port != null)
                {
                    if (port.IsOpen)
                    {
                        port.Close();
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "MidiController:DisconnectMidiOutPort [OutPort(" + port.Name + ") closed]");
                    }
                    port.Dispose();
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "MidiController:DisconnectMidiOutPort [OutPort(" + port.Name + ") disconnected]");
                }
            }
        }



        /// <summary>
        /// Reports the real device state only: false when no item or no device exists yet, and
        /// unlike IsInPortConnected it gives no special answer for internal port names.
        /// </summary>
        public bool IsInPortOpen(string port)
        {
            var device = InputDevices.Where(y => y.port == port).FirstOrDefault();
            if (device?.midiInputDevice != null)
                return device.midiInputDevice.IsOpen;
            return false;
        }

        public bool IsOutPortOpen(string port)
        {
            var device = OutputDevices.Where(y => y.port == port).FirstOrDefault();
            if (device?.midiOutputDevice != null)
                return device.midiOutputDevice.IsOpen;
            return false;
        }

        /// <summary>
        /// Returns the watcher's current list object, so it is empty until the watcher's first
        /// cycle has run.
        /// </summary>
        public List<string> GetMidiInPorts()
        {
            return InputNames;
        }

        /// <summary>
        /// Builds numbered internal names starting at 1, for example 3 gives "Plugin-Internal Port
        /// 1" through "Plugin-Internal Port 3"; zero or a negative count gives an empty list.
        /// </summary>
        public List<string> GetInternalPorts(int numberOfPorts)
        {
            List<string> ports = new();
            for (int i = 1; i <= numberOfPorts; i++)
            {
                ports.Add($"{InternalPortPrefix}{i}");
            }
            return ports;
        }

        public List<string> GetMidiOutPorts()
        {
            return OutputNames;
        }

        #endregion




        #region MIDI In
        #region Generic Methods


        /// <summary>
        /// Add midi event handlers for each known type of MIDI event 
        /// </summary>
        private void AddEventHandlers(IMidiInputDevice port)
        {
            // Removing first makes this idempotent: C# event removal of a handler that is not
            // subscribed does nothing, so each handler ends up subscribed once.
            if (port != null)
            {
                RemoveEventHandlers(port);
                port.ControlChange += MidiIn_ControlChange;
                port.NoteOn += MidiIn_NoteOn;
                port.NoteOff += MidiIn_NoteOff;
                port.ProgramChange += MidiIn_ProgramChange;
                port.SysEx += MidiIn_SysEx;
                port.ChannelPressure += MidiIn_ChannelPressure;
                port.PitchBend += MidiIn_PitchBend;
                port.PolyphonicKeyPressure += MidiIn_PolyphonicKeyPressure;
                port.MidiTimeCodeQuarterFrame += MidiIn_TimeCodeQuarterFrame;
                port.MidiClock += MidiIn_MidiClock;
                port.Nrpn += MidiIn_Nrpn;
            }
        }
        private void RemoveEventHandlers(IMidiInputDevice port)
        {
            if (port != null)
            {
                port.ControlChange -= MidiIn_ControlChange;
                port.NoteOn -= MidiIn_NoteOn;
                port.NoteOff -= MidiIn_NoteOff;
                port.ProgramChange -= MidiIn_ProgramChange;
                port.SysEx -= MidiIn_SysEx;
                port.ChannelPressure -= MidiIn_ChannelPressure;
                port.PitchBend -= MidiIn_PitchBend;
                port.PolyphonicKeyPressure -= MidiIn_PolyphonicKeyPressure;
                port.MidiTimeCodeQuarterFrame -= MidiIn_TimeCodeQuarterFrame;
                port.MidiClock -= MidiIn_MidiClock;
                port.Nrpn -= MidiIn_Nrpn;
            }
        }

        #endregion

        #region MIDI-In Event Handlers
        /// <summary>
        /// Every input handler follows the same order: read the fields, trim the sender's name so
        /// it matches the watcher's trimmed keys, tag a new eventChain with MidiControllerID,
        /// record the message in MidiStateController, then raise the Received event, so subscribers
        /// see state that already includes this message.
        /// </summary>
        private void MidiIn_Nrpn(IMidiInputDevice sender, in RtMidi.Core.Messages.NrpnMessage msg)
        {
            int channel = (int)msg.Channel;
            int controller = msg.Parameter;
            int value = msg.Value;
            string port = sender.Name.Trim();
            List<string> eventChain = new List<string> { MidiControllerID };
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:MidiIn_Nrpn [{MidiControllerID} port:{port}, channel={channel}, ctrl={controller}, value={value}, msg({msg}]");
            NRPNMessage xmsg = new NRPNMessage(MidiControllerID, channel, controller, value, port, "");
            MidiStateController.Instance.NRPNReceived(xmsg);
            NRPNReceivedEvent?.Invoke(xmsg, eventChain);
        }

        /// <summary>
        /// Clock ticks go only to TimeCodeController; a BPMReceivedEvent is raised just when it
        /// returns true, and nothing is recorded in MidiStateController.
        /// </summary>
        private void MidiIn_MidiClock(IMidiInputDevice sender, in RtMidi.Core.Messages.MidiClockMessage msg)
        {
            string port = sender.Name.Trim();
            if (TimeCodeController.Instance.ReceiveMidiClock(port, msg))
            {
                BPMReceivedEvent?.Invoke(new BPMMessage(TimeCodeController.Instance.GetTimeData(port), port));
            }
            return;
        }
        private void MidiIn_TimeCodeQuarterFrame(IMidiInputDevice sender, in RtMidi.Core.Messages.MidiTimeCodeQuarterFrameMessage msg)
        {
            string port = sender.Name.Trim();
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:MidiIn_TimeCodeQF [{MidiControllerID} InPort({port}) MessageType({msg.MessageType}) Values({msg.Values})]");
            // Quarter frames are likewise only collected by TimeCodeController, and a TimeMessage
            // is raised only when it reports that new time data is available.
            if (TimeCodeController.Instance.ReceiveQuarterFrame(port, msg))
            {
                TimeReceivedEvent?.Invoke(new TimeMessage(TimeCodeController.Instance.GetTimeData(port), port));
            }
            return;
        }

        private void MidiIn_PolyphonicKeyPressure(IMidiInputDevice sender, in RtMidi.Core.Messages.PolyphonicKeyPressureMessage msg)
        {
            int channel = (int)msg.Channel;
            int key = (int)msg.Key;
            int pressure = msg.Pressure;
            string port = sender.Name.Trim();
            List<string> eventChain = new List<string> { MidiControllerID };
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:MidiIn_PolyPress [{MidiControllerID} port:{port}, channel={channel}, key={key}, pressure={pressure}, msg({msg}]");
            PolyphonicKeyPressureMessage xmsg = new PolyphonicKeyPressureMessage(MidiControllerID, channel, key, pressure, port, "");
            MidiStateController.Instance.PolyphonicKeyPressureReceived(xmsg);
            PolyphonicKeyPressureReceivedEvent?.Invoke(xmsg, eventChain);
        }

        private void MidiIn_PitchBend(IMidiInputDevice sender, in RtMidi.Core.Messages.PitchBendMessage msg)
        {
            int channel = (int)msg.Channel;
            int value = msg.Value;
            string port = sender.Name.Trim();
            List<string> eventChain = new List<string> { MidiControllerID };
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:MidiIn_PitchBend [{MidiControllerID} port:{port}, channel={channel}, value={value}, msg({msg}]");
            PitchBendMessage xmsg = new PitchBendMessage(MidiControllerID, channel, value, port, "");
            MidiStateController.Instance.PitchBendReceived(xmsg);
            PitchBendReceivedEvent?.Invoke(xmsg, eventChain);
        }

        /// <summary>
        /// The pressure byte is split into nibbles for logging only; for example data 0x35 (53)
        /// gives track 3 and VU 5. The message built below still carries the unsplit value.
        /// </summary>
        private void MidiIn_ChannelPressure(IMidiInputDevice sender, in RtMidi.Core.Messages.ChannelPressureMessage msg)
        {
            int channel = (int)msg.Channel;
            int data = msg.Pressure;
            int track = (data & 0b_1111_0000) >> 4;
            int vu = (data & 0b_0000_1111);
            string port = sender.Name.Trim();
            List<string> eventChain = new List<string> { MidiControllerID };
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:MidiIn_ChannelPressure [{MidiControllerID} port:{port}, channel={channel}, track={track}, VU={vu}, msg({msg}]");
            ChannelPressureMessage xmsg = new ChannelPressureMessage(MidiControllerID, channel, data, port, "");
            MidiStateController.Instance.ChannelPressureReceived(xmsg);
            ChannelPressureReceivedEvent?.Invoke(xmsg, eventChain);
        }

        private void MidiIn_ControlChange(IMidiInputDevice sender, in RtMidi.Core.Messages.ControlChangeMessage msg)
        {
            int channel = (int)msg.Channel;
            int control = msg.Control;
            int value = msg.Value;
            string port = sender.Name.Trim();
            List<string> eventChain = new List<string> { MidiControllerID };
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:MidiIn_ControlChange [{MidiControllerID} port:{port}, channel={channel}, ctrl={control}, value={value}, msg({msg})]");
            ControlChangeMessage xmsg = new ControlChangeMessage(MidiControllerID, channel, control, value, port, "");
            MidiStateController.Instance.ControlChangeReceived(xmsg);
            ControlChangeReceivedEvent?.Invoke(xmsg, eventChain);
        }

        /// <summary>
        /// SysEx messages are not recorded in MidiStateController. A message that passes IsTimeCode
        /// first updates TimeCodeController and raises TimeReceivedEvent, and every SysEx, time
        /// code ones included, is then raised as SysExReceivedEvent.
        /// </summary>
        private void MidiIn_SysEx(IMidiInputDevice sender, in RtMidi.Core.Messages.SysExMessage msg)
        {
            string port = sender.Name.Trim();
            if (IsTimeCode(msg))
            {
                TimeCodeController.Instance.ReceiveFullTimeCode(port, msg.Data);
                TimeMessage timeMessage = new TimeMessage(TimeCodeController.Instance.GetTimeData(port), port);
                TimeReceivedEvent?.Invoke(timeMessage);
            }
            List<string> eventChain = new List<string> { MidiControllerID };
            SysExMessage xmsg = new SysExMessage(msg, port);
            SysExReceivedEvent?.Invoke(xmsg, eventChain);
        }

        /// <summary>
        /// Accepts only an 8-byte payload with fixed values at indexes 0, 2 and 3; index 1 is not
        /// checked, so any value there passes.
        /// </summary>
        private bool IsTimeCode(RtMidi.Core.Messages.SysExMessage msg)
        {
            // The length check also keeps the indexed reads below in range.
            if (msg.Data.Length != 8)
                return false;
            if (msg.Data[0] != 0x7f)
                return false;
            if (msg.Data[2] != 0x01)
                return false;
            if (msg.Data[3] != 0x01)
                return false;
            return true;
        }

        private void MidiIn_ProgramChange(IMidiInputDevice sender, in RtMidi.Core.Messages.ProgramChangeMessage msg)
        {
            int channel = (int)msg.Channel;
            int program = msg.Program;
            string port = sender.Name.Trim();
            List<string> eventChain = new List<string> { MidiControllerID };
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:MidiIn_ProgramChange [{MidiControllerID} port:{port}, channel={channel}, program={program}]");
            ProgramChangeMessage xmsg = new ProgramChangeMessage(MidiControllerID, channel, program, port, "");
            MidiStateController.Instance.ProgramChangeReceived(xmsg);
            ProgramChangeReceivedEvent?.Invoke(xmsg, eventChain);
        }

        private void MidiIn_NoteOff(IMidiInputDevice sender, in RtMidi.Core.Messages.NoteOffMessage msg)
        {
            int channel = (int)msg.Channel;
            int note = (int)msg.Key;
            int velocity = msg.Velocity;
            string port = sender.Name.Trim();
            List<string> eventChain = new List<string> { MidiControllerID };
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:MidiIn_NoteOff [{MidiControllerID} port:{port}, channel={channel}, note={note}, velocity={velocity}]");
            NoteOffMessage xmsg = new NoteOffMessage(MidiControllerID, channel, note, velocity, port, "");
            MidiStateController.Instance.NoteOffReceived(xmsg);
            NoteOffReceivedEvent?.Invoke(xmsg, eventChain);
        }

        private void MidiIn_NoteOn(IMidiInputDevice sender, in RtMidi.Core.Messages.NoteOnMessage msg)
        {
            int channel = (int)msg.Channel;
            int note = (int)msg.Key;
            int velocity = msg.Velocity;
            string port = sender.Name.Trim();
            List<string> eventChain = new List<string> { MidiControllerID };
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:MidiIn_NoteOn [{MidiControllerID} port:{port}, channel={channel}, note={note}, velocity={velocity}]");
            NoteOnMessage xmsg = new NoteOnMessage(MidiControllerID, channel, note, velocity, port, "");
            MidiStateController.Instance.NoteOnReceived(xmsg);
            NoteOnReceivedEvent?.Invoke(xmsg, eventChain);
        }


        private byte[] GetSysex(string sysexString)
        {
            List<byte> sysexBytes = new List<byte>();
            if (!string.IsNullOrWhiteSpace(sysexString))
            {
                string cleanString = sysexString.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
                string[] parts = cleanString.Split(" :;.,-\"".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (string part in parts)
                {
                    try
                    {
                        sysexBytes.Add(Convert.ToByte(part, 16));
                    }
                    catch
                    { }
                }
            }

            return sysexBytes.ToArray();
        }
        #endregion

        #region MIDI Sent Methods
        /* MidiOut-Sent methods */
        public bool IsInPortConnected(string port)
        {
            // Internal port names always count as connected, because loopback needs no device;
            // other names are connected only when their item's device exists and is open.
            if (port?.StartsWith(InternalPortPrefix) ?? false)
                return true;

            var device = InputDevices.Where(x => x.port == port).Select(x => x.midiInputDevice).FirstOrDefault();
            if (device != null)
            {
                return (device.IsOpen);
            }
            return false;
        }

        /// <summary>
        /// Same rule as IsInPortConnected, applied to output items.
        /// </summary>
        public bool IsOutPortConnected(string port)
        {
            if (port?.StartsWith(InternalPortPrefix) ?? false)
                return true;

            var device = OutputDevices.Where(x => x.port == port).Select(x => x.midiOutputDevice).FirstOrDefault();
            if (device != null)
            {
                return (device.IsOpen);
            }
            return false;
        }

        /// <summary>
        /// Finds the output device for a port name and tries to open it if it is closed, returning
        /// it only when open; it returns null and logs a warning when there is no item, no device
        /// yet, or Open fails.
        /// </summary>
        private IMidiOutputDevice ConnectedMidiOutPort(string port)
        {
            IMidiOutputDevice connectedPort;
            lock (MidiOutLock)
            {
                // Only the lookup holds the lock; Open runs outside it, so the watcher may be
                // opening the same device at the same time.
                connectedPort = OutputDevices.Where(x => x.port == port).Select(x => x.midiOutputDevice).FirstOrDefault();
            }
            if (connectedPort != null)
            {
                if (!connectedPort.IsOpen)
                {
                    connectedPort.Open();
                    if (connectedPort.IsOpen)
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "MidiController:ConnectedMidiOutPort [OutPort(" + port + ") opened]");
                    }
                }
                if (connectedPort.IsOpen)
                {
                    return connectedPort;
                }
                else
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, "MidiController:ConnectedMidiOutPort [Connection failed; could not open OutPort(" + port + ")");
            }
            else
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, "MidiController:ConnectedMidiOutPort [Connection failed; OutPort(" + port + " does not exist)");
            }
            return null;
        }


        /// <summary>
        /// A null port name counts as not internal, because of the null-conditional with the false
        /// fallback.
        /// </summary>
        public bool isInternal(string port)
        {
            if (port?.StartsWith(InternalPortPrefix) ?? false)
                return true;
            return false;
        }



        /// <summary>
        /// Sends ControlChange message 
        /// </summary>
        public bool Send_ControlChange(string contextID, ControlChangeMessage message, List<string> eventChain)
        {
            // The result stays false unless the send or loopback succeeds; exceptions are logged
            // and the value reached so far is returned.
            bool retVal = false;
            try
            {
                // The caller's list is changed in place, so after the call it ends with contextID,
                // and the same list travels into every event raised below.
                eventChain.Add(contextID);
                // Internal loopback: the message is recorded and raised as sent, then a clone with
                // MidiIn set to the internal port name is recorded and raised as received, with no
                // hardware involved.
                if (isInternal(message.MidiOut))
                {
                    MidiStateController.Instance.ControlChangeSent(message);
                    ControlChangeSentEvent?.Invoke(message, eventChain);
                    // A clone is used so changing MidiIn does not alter the message object already
                    // passed to the Sent event.
                    var internalMessage = message.Clone();
                    internalMessage.MidiIn = internalMessage.MidiOut;
                    MidiStateController.Instance.ControlChangeReceived(internalMessage);
                    ControlChangeReceivedEvent?.Invoke(internalMessage, eventChain);
                    retVal = true;
                }
                else
                {
                    // Null means no open device for this port; the method then returns false
                    // without raising events.
                    IMidiOutputDevice port = ConnectedMidiOutPort(message.MidiOut);
                    if (port != null)
                    {
                        // The Send result decides both the return value and whether state is
                        // recorded and the Sent event raised.
                        retVal = port.Send(message.ToRtMidi());
                        if (retVal)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Send_ControlChange [{contextID} message successfully sent: {message}]");
                            MidiStateController.Instance.ControlChangeSent(message);
                            ControlChangeSentEvent?.Invoke(message, eventChain);
                        }
                        else
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"MidiController:Send_ControlChange [{contextID} message could not be sent: {message}]");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MyLogger.Log(TracingLevel.ERROR, $"MidiController:Send_ControlChange [{contextID} Exception: {e}]");
            }
            return retVal;
        }

        /// <summary>
        /// Same flow as Send_ControlChange: internal ports loop back as sent and received, other
        /// ports are sent through an opened device and recorded only on success.
        /// </summary>
        public bool Send_NRPN(string contextID, NRPNMessage message, List<string> eventChain)
        {
            bool retVal = false;
            try
            {
                eventChain.Add(contextID);
                if (isInternal(message.MidiOut))
                {
                    MidiStateController.Instance.NRPNSent(message);
                    NRPNSentEvent?.Invoke(message, eventChain);
                    var internalMessage = message.Clone();
                    internalMessage.MidiIn = internalMessage.MidiOut;
                    MidiStateController.Instance.NRPNReceived(internalMessage);
                    NRPNReceivedEvent?.Invoke(internalMessage, eventChain);
                    retVal = true;
                }
                else
                {
                    IMidiOutputDevice port = ConnectedMidiOutPort(message.MidiOut);
                    if (port != null)
                    {
                        retVal = port.Send(message.ToRtMidi());
                        if (retVal)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Send_NRPN [{contextID} message successfully sent: {message}]");
                            MidiStateController.Instance.NRPNSent(message);
                            NRPNSentEvent?.Invoke(message, eventChain);
                        }
                        else
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"MidiController:Send_NRPN [{contextID} message could not be sent: {message}]");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MyLogger.Log(TracingLevel.ERROR, $"MidiController:Send_NRPN [{contextID} Exception: {e}]");
            }
            return retVal;
        }

        /// <summary>
        /// Same send or loopback flow as Send_ControlChange, for program changes.
        /// </summary>
        public bool Send_ProgramChange(string contextID, ProgramChangeMessage message, List<string> eventChain)
        {
            bool retVal = false;
            try
            {
                eventChain.Add(contextID);
                if (isInternal(message.MidiOut))
                {
                    MidiStateController.Instance.ProgramChangeSent(message);
                    ProgramChangeSentEvent?.Invoke(message, eventChain);
                    var internalMessage = message.Clone();
                    internalMessage.MidiIn = internalMessage.MidiOut;
                    MidiStateController.Instance.ProgramChangeReceived(internalMessage);
                    ProgramChangeReceivedEvent?.Invoke(internalMessage, eventChain);
                    retVal = true;
                }
                else
                {
                    IMidiOutputDevice port = ConnectedMidiOutPort(message.MidiOut);
                    if (port != null)
                    {
                        retVal = port.Send(message.ToRtMidi());
                        if (retVal)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Send_ProgramChange [{contextID} message successfully sent: {message}]");
                            MidiStateController.Instance.ProgramChangeSent(message);
                            ProgramChangeSentEvent?.Invoke(message, eventChain);
                        }
                        else
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"MidiController:Send_ProgramChange [{contextID} message could not be sent: {message}]");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MyLogger.Log(TracingLevel.ERROR, $"MidiController:Send_ProgramChange [{contextID} Exception: {e}]");
            }
            return retVal;
        }


        /// <summary>
        /// Same send or loopback flow as Send_ControlChange, for channel pressure.
        /// </summary>
        public bool Send_ChannelPressure(string contextID, ChannelPressureMessage message, List<string> eventChain)
        {
            bool retVal = false;
            try
            {
                eventChain.Add(contextID);
                if (isInternal(message.MidiOut))
                {
                    MidiStateController.Instance.ChannelPressureSent(message);
                    ChannelPressureSentEvent?.Invoke(message, eventChain);
                    var internalMessage = message.Clone();
                    internalMessage.MidiIn = internalMessage.MidiOut;
                    MidiStateController.Instance.ChannelPressureReceived(internalMessage);
                    ChannelPressureReceivedEvent?.Invoke(internalMessage, eventChain);
                    retVal = true;
                }
                else
                {
                    IMidiOutputDevice port = ConnectedMidiOutPort(message.MidiOut);
                    if (port != null)
                    {
                        retVal = port.Send(message.ToRtMidi());
                        if (retVal)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Send_ProgramChange [{contextID} message successfully sent: {message}]");
                            MidiStateController.Instance.ChannelPressureSent(message);
                            ChannelPressureSentEvent?.Invoke(message, eventChain);
                        }
                        else
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"MidiController:Send_ProgramChange [{contextID} message could not be sent: {message}]");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MyLogger.Log(TracingLevel.ERROR, $"MidiController:Send_ChannelPressure [{contextID} Exception: {e}]");
            }
            return retVal;
        }


        /// <summary>
        /// Sends NoteOn message
        /// </summary>
        public bool Send_NoteOn(string contextID, NoteOnMessage message, List<string> eventChain, bool saveState = true)
        {
            // With saveState false a hardware send still happens but is neither recorded in
            // MidiStateController nor raised as NoteOnSentEvent.
            bool retVal = false;
            try
            {
                eventChain.Add(contextID);
                // The internal loopback ignores saveState and always records and raises both sent
                // and received.
                if (isInternal(message.MidiOut))
                {
                    MidiStateController.Instance.NoteOnSent(message);
                    NoteOnSentEvent?.Invoke(message, eventChain);
                    var internalMessage = message.Clone();
                    internalMessage.MidiIn = internalMessage.MidiOut;
                    MidiStateController.Instance.NoteOnReceived(internalMessage);
                    NoteOnReceivedEvent?.Invoke(internalMessage, eventChain);
                    retVal = true;
                }
                else
                {
                    IMidiOutputDevice port = ConnectedMidiOutPort(message.MidiOut);
                    if (port != null)
                    {
                        retVal = port.Send(message.ToRtMidi());
                        if (retVal)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Send_NoteOn [{contextID} message successfully sent: {message}]");
                            if (saveState)
                            {
                                MidiStateController.Instance.NoteOnSent(message);
                                NoteOnSentEvent?.Invoke(message, eventChain);
                            }
                        }
                        else
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"MidiController:Send_NoteOn [{contextID} message could not be sent: {message}]");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MyLogger.Log(TracingLevel.ERROR, $"MidiController:Send_NoteOn [{contextID} Exception: {e}]");
            }
            return retVal;
        }

        /// <summary>
        /// Sends NoteOff message
        /// </summary>
        public bool Send_NoteOff(string contextID, NoteOffMessage message, List<string> eventChain, bool saveState = true)
        {
            // Same as Send_NoteOn: saveState only affects the hardware path.
            bool retVal = false;
            try
            {
                eventChain.Add(contextID);
                if (isInternal(message.MidiOut))
                {
                    MidiStateController.Instance.NoteOffSent(message);
                    NoteOffSentEvent?.Invoke(message, eventChain);
                    var internalMessage = message.Clone();
                    internalMessage.MidiIn = internalMessage.MidiOut;
                    MidiStateController.Instance.NoteOffReceived(internalMessage);
                    NoteOffReceivedEvent?.Invoke(internalMessage, eventChain);
                    retVal = true;
                }
                else
                {
                    IMidiOutputDevice port = ConnectedMidiOutPort(message.MidiOut);
                    if (port != null)
                    {
                        retVal = port.Send(message.ToRtMidi());
                        // Recording the state and raising NoteOffSentEvent need both a successful
                        // send and saveState.
                        if (retVal && saveState)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Send_NoteOff [{contextID} message successfully sent: {message}]");
                            MidiStateController.Instance.NoteOffSent(message);
                            NoteOffSentEvent?.Invoke(message, eventChain);
                        }
                        else
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"MidiController:Send_NoteOff [{contextID} message could not be sent: {message}]");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MyLogger.Log(TracingLevel.ERROR, $"MidiController:Send_NoteOff [{contextID} Exception: {e}]");
            }
            return retVal;
        }

        public bool Send_SysEx(string contextID, SysExMessage message, List<string> eventChain)
        {
            // SysEx is never recorded in MidiStateController; only the Sent and, for internal
            // ports, Received events are raised.
            bool retVal = false;
            try
            {
                eventChain.Add(contextID);
                if (isInternal(message.MidiOut))
                {
                    SysExSentEvent?.Invoke(message, eventChain);
                    var internalMessage = message.Clone();
                    internalMessage.MidiIn = internalMessage.MidiOut;
                    SysExReceivedEvent?.Invoke(internalMessage, eventChain);
                    retVal = true;
                }
                else
                {
                    IMidiOutputDevice port = ConnectedMidiOutPort(message.MidiOut);
                    if (port != null)
                    {
                        retVal = port.Send(message.ToRtMidi());
                        if (retVal)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Send_SysEx [{contextID} message successfully sent: {message}]");
                            SysExSentEvent?.Invoke(message, eventChain);
                        }
                        else
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"MidiController:Send_SysEx [{contextID} message could not be sent: {message}]");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MyLogger.Log(TracingLevel.ERROR, $"MidiController:Send_SysEx [{contextID} Exception: {e}]");
            }
            return retVal;
        }

        /// <summary>
        /// Sends PitchBend message
        /// </summary>
        public bool Send_PitchBend(string contextID, PitchBendMessage message, List<string> eventChain)
        {
            // Same send or loopback flow as Send_ControlChange, for pitch bend.
            bool retVal = false;
            try
            {
                eventChain.Add(contextID);
                if (isInternal(message.MidiOut))
                {
                    MidiStateController.Instance.PitchBendSent(message);
                    PitchBendSentEvent?.Invoke(message, eventChain);
                    var internalMessage = message.Clone();
                    internalMessage.MidiIn = internalMessage.MidiOut;
                    MidiStateController.Instance.PitchBendReceived(internalMessage);
                    PitchBendReceivedEvent?.Invoke(internalMessage, eventChain);
                    retVal = true;
                }
                else
                {
                    IMidiOutputDevice port = ConnectedMidiOutPort(message.MidiOut);
                    if (port != null)
                    {
                        retVal = port.Send(message.ToRtMidi());
                        if (retVal)
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"MidiController:Send_PitchBend [{contextID} message successfully sent: {message}]");
                            MidiStateController.Instance.PitchBendSent(message);
                            PitchBendSentEvent?.Invoke(message, eventChain);
                        }
                        else
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"MidiController:Send_PitchBend [{contextID} message could not be sent: {message}]");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MyLogger.Log(TracingLevel.ERROR, $"MidiController:Send_PitchBend [{contextID} Exception: {e}]");
            }
            return retVal;
        }

        #endregion
        #endregion


        // DISPOSE /////////////////////////////////////////////////////////////
        private void DisposeConnectionToken()
        {
            // Cancelling wakes the watcher's WaitAny so it can exit.
            // CancellationTokenSource.Cancel throws ObjectDisposedException once the source is
            // disposed, and the empty catch keeps such a repeat call from escaping.
            try
            {
                connectionToken?.Cancel();
                connectionToken?.Dispose();
            }
            catch { }
        }


        #region Dispose
        /// <summary>
        /// Shutdown order matters: stop the watcher, dispose the dependent controllers, then close
        /// and clear every output and input device under its lock, so no port is reopened once
        /// closed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "MidiController:Dispose [Disconnecting all ports]");


                    DisposeConnectionToken();
                    // The watcher thread finishes its cycle first, so it cannot reopen a port
                    // closed below.
                    if (ConnectionThread != Thread.CurrentThread) ConnectionThread?.Join();

                    // Only reached after the watcher has stopped.
                    MidiStateController.Instance.Dispose();
                    SelectedChannelController.Instance.Dispose();
                    MCUDeviceController.Instance.Dispose();
                    // Clearing the info and device fields leaves every item looking like a port
                    // that no longer exists.
                    lock (MidiOutLock)
                    {
                        foreach (var i in OutputDevices)
                        {
                            DisconnectMidiOutPort(i?.midiOutputDevice);
                            i.midiOutputDevice = null;
                            i.midiOutputDeviceInfo = null;
                        }
                    }
                    lock (MidiInLock)
                    {
                        foreach (var i in InputDevices)
                        {
                            DisconnectMidiInPort(i?.midiInputDevice);
                            i.midiInputDevice = null;
                            i.midiInputDeviceInfo = null;
                        }
                    }
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "MidiController:Dispose [Disposed]");


                }

                // Set even when disposing is false, so later calls do nothing.
                disposedValue = true;
            }
        }

        /// <summary>
        /// Runs the same full shutdown path as Dispose if the object is finalized without having
        /// been disposed.
        /// </summary>
        ~MidiController()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// GC.SuppressFinalize stops the finalizer from running again after an explicit Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
