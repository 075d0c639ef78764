/*
 * Binds a caller, identified by a context ID, to one named MIDI input port and one output port
 * through the shared MidiController, MidiStateController and TimeCodeController singletons. The
 * constructor registers the ID on both ports and then subscribes to every controller event;
 * Dispose undoes these steps in the reverse order, events first and ports second. Send methods
 * stamp each message with this connection's port names and hand it to the controller under a
 * sender ID, with a new event chain when none is given. Controller events are re-raised only for
 * messages whose input port matches MidiIn. Sent-message events are also held back when the chain
 * lists this connection's ID. State getters read stored values keyed by MidiIn.
 */
using Midi.Messages;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Midi
{
    public class Connection : IDisposable
    {
        /// <summary>
        /// Context ID given to the controller when attaching and detaching ports. It is the default
        /// sender ID for sends and is looked up in event chains to spot this connection's own
        /// sends.
        /// </summary>
        private string ID;
        /// <summary>
        /// When true, sent-message events are re-raised even when the chain lists this connection's
        /// ID; only the constructor sets it.
        /// </summary>
        private bool AllowEventToOriginator = false;
        /// <summary>
        /// Set by the first Dispose call so later calls do not unsubscribe or detach from the
        /// controller a second time.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Backing field of DeviceNr, hidden from the debugger's variable views; inspect DeviceNr
        /// instead.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int? deviceNr = null;

        /// <summary>
        /// Receive events, one per message type, re-raised from the controller's matching events
        /// after the input-port filter, with the message and its event chain.
        /// </summary>
        public delegate void MidiReceived_ControlChange(ControlChangeMessage message, List<string> eventChain);
        public event MidiReceived_ControlChange ControlChangeReceivedEvent;

        public delegate void MidiReceived_NRPN(NRPNMessage message, List<string> eventChain);
        public event MidiReceived_NRPN NRPNReceivedEvent;

        public delegate void MidiReceived_ProgramChange(ProgramChangeMessage message, List<string> eventChain);
        public event MidiReceived_ProgramChange ProgramChangeReceivedEvent;

        public delegate void MidiReceived_NoteOn(NoteOnMessage message, List<string> eventChain);
        public event MidiReceived_NoteOn NoteOnReceivedEvent;

        public delegate void MidiReceived_NoteOff(NoteOffMessage message, List<string> eventChain);
        public event MidiReceived_NoteOff NoteOffReceivedEvent;

        public delegate void MidiReceived_SysEx(SysExMessage message, List<string> eventChain);
        public event MidiReceived_SysEx SysExReceivedEvent;

        public delegate void MidiReceived_PitchBend(PitchBendMessage message, List<string> eventChain);
        public event MidiReceived_PitchBend PitchBendReceivedEvent;

        public delegate void MidiReceived_ChannelPressure(ChannelPressureMessage message, List<string> eventChain);
        public event MidiReceived_ChannelPressure ChannelPressureReceivedEvent;

        public delegate void MidiReceived_PolyphonicKeyPressure(PolyphonicKeyPressureMessage message, List<string> eventChain);
        public event MidiReceived_PolyphonicKeyPressure PolyphonicKeyPressureReceivedEvent;

        /// <summary>
        /// Time and BPM subscribers always get a new empty chain, because the controller's handlers
        /// for these two carry no chain.
        /// </summary>
        public delegate void MidiReceived_Time(TimeMessage message, List<string> eventChain);
        public event MidiReceived_Time TimeReceivedEvent;

        public delegate void MidiReceived_BPM(BPMMessage message, List<string> eventChain);
        public event MidiReceived_BPM BPMReceivedEvent;

        /// <summary>
        /// Sent events re-raised from the controller's matching events. Besides the input-port
        /// filter, they skip sends whose chain lists this ID unless AllowEventToOriginator is set.
        /// There is no Time or BPM sent event.
        /// </summary>
        public delegate void MidiSent_ControlChange(ControlChangeMessage message, List<string> eventChain);
        public event MidiSent_ControlChange ControlChangeSentEvent;

        public delegate void MidiSent_NRPN(NRPNMessage message, List<string> eventChain);
        public event MidiSent_NRPN NRPNSentEvent;

        public delegate void MidiSent_ProgramChange(ProgramChangeMessage message, List<string> eventChain);
        public event MidiSent_ProgramChange ProgramChangeSentEvent;

        public delegate void MidiSent_NoteOn(NoteOnMessage message, List<string> eventChain);
        public event MidiSent_NoteOn NoteOnSentEvent;

        public delegate void MidiSent_NoteOff(NoteOffMessage message, List<string> eventChain);
        public event MidiSent_NoteOff NoteOffSentEvent;

        public delegate void MidiSent_SysEx(SysExMessage message, List<string> eventChain);
        public event MidiSent_SysEx SysExSentEvent;

        public delegate void MidiSent_PitchBend(PitchBendMessage message, List<string> eventChain);
        public event MidiSent_PitchBend PitchBendSentEvent;

        public delegate void MidiSent_ChannelPressure(ChannelPressureMessage message, List<string> eventChain);
        public event MidiSent_ChannelPressure ChannelPressureSentEvent;

        public delegate void MidiSent_PolyphonicKeyPressure(PolyphonicKeyPressureMessage message, List<string> eventChain);
        public event MidiSent_PolyphonicKeyPressure PolyphonicKeyPressureSentEvent;

        /// <summary>
        /// Raised for both the controller's port existence changes and its port connection events,
        /// for any port, not only MidiIn or MidiOut.
        /// </summary>
        public delegate void MidiPorts_StateChanged(string port, bool isInput, bool portExists);
        public event MidiPorts_StateChanged MidiPorts_StateChangedEvent;

        /// <summary>
        /// True only when both ports report connected; if either one is missing the result is
        /// false.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return IsInPortConnected && IsOutPortConnected;
            }
        }

        /// <summary>
        /// Asks the controller on every read, so the value can change while the connection lives.
        /// </summary>
        public bool IsInPortConnected
        {
            get
            {
                return MidiController.Instance.IsInPortConnected(MidiIn);
            }
        }

        public bool IsOutPortConnected
        {
            get
            {
                return MidiController.Instance.IsOutPortConnected(MidiOut);
            }
        }

        /// <summary>
        /// Port names fixed by the constructor. MidiIn is also the key for every state lookup and
        /// the filter for every re-raised event.
        /// </summary>
        public string MidiIn { get; private set; }
        public string MidiOut { get; private set; }

        public int? DeviceNr
        {
            get
            {
                return deviceNr;
            }
            private set
            {
                deviceNr = value;
            }
        }

        /// <summary>
        /// Ports are attached before events are subscribed, so the controller knows this ID on both
        /// ports before any handler of this instance is registered. allowEventToOriginator defaults
        /// to false, which hides this connection's own sends from its sent events.
        /// </summary>
        public Connection(string contextID, string inPort, string outPort, bool allowEventToOriginator = false)
        {
            MidiIn = inPort;
            MidiOut = outPort;
            ID = contextID;
            AllowEventToOriginator = allowEventToOriginator;
            AttachToMidiPorts();
            AttachToMidiEvents();
            if (StreamDeckLogger.MyLogger.ShouldILog)
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Connection:Instance [{ID} Connection created]");
            }
        }

        #region Send
        /// <summary>
        /// Overwrites the message's port names with this connection's, so a message built elsewhere
        /// goes out on these ports. The sender is always ID; this overload takes no local ID.
        /// </summary>
        public bool Send_ControlChange(ControlChangeMessage message, List<string> eventChain = null)
        {
            message.MidiOut = MidiOut;
            message.MidiIn = MidiIn;
            return MidiController.Instance.Send_ControlChange(ID, message, eventChain ?? new List<string>());
        }

        /// <summary>
        /// A blank or whitespace localID falls back to ID here. The other send methods fall back
        /// only when localID is null.
        /// </summary>
        public bool Send_ControlChange(int channel, int cc, int value, List<string> eventChain = null, string localID = null)
        {
            string senderID = string.IsNullOrWhiteSpace(localID) ? ID : localID;
            if (StreamDeckLogger.MyLogger.ShouldILog)
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Connection:Send_ControlChange [{senderID} Sending Channel({channel}), Control({cc}), Value({value})]");
            }
            // Controls 0 to 127 go out as one message. Higher numbers stand for a 14-bit value
            // split across two standard controls.
            if (cc <= 127)
            {
                ControlChangeMessage controlChangeMessage = new ControlChangeMessage(senderID, channel, cc, value, MidiIn, MidiOut);
                return MidiController.Instance.Send_ControlChange(senderID, controlChangeMessage, eventChain ?? new List<string>());
            }
            else
            {
                // Splits value into 7-bit halves. Example: cc 135 with value 1000 gives high 7 and
                // low 104, because 7 * 128 + 104 = 1000.
                int high = value / 128;
                int low = value - (high * 128);

                // The high part goes to control cc - 128 and the low part to that number plus 32,
                // the MIDI pairing of most-significant and least-significant controls. For cc 135
                // these are controls 7 and 39; GetState_ControlChange reads the same pair back.
                ControlChangeMessage highMessage = new ControlChangeMessage(senderID, channel, cc - 128, high, MidiIn, MidiOut);
                ControlChangeMessage lowMessage = new ControlChangeMessage(senderID, channel, cc - 128 + 32, low, MidiIn, MidiOut);

                // The low message is sent even when the high one fails, and the result is true if
                // either send returned true. With a null eventChain each message gets its own new
                // list.
                bool ret = MidiController.Instance.Send_ControlChange(senderID, highMessage, eventChain ?? new List<string>());
                ret |= MidiController.Instance.Send_ControlChange(senderID, lowMessage, eventChain ?? new List<string>());
                return ret;
            }
        }

        /// <summary>
        /// Unlike the control change overload, the value is not split here; the whole value goes
        /// into one NRPNMessage. The log line shows ID even when localID is the sender.
        /// </summary>
        public bool Send_NRPN(int channel, int cc, int value, List<string> eventChain = null, string localID = null)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Connection:Send_NRPN [{ID} Sending Channel({channel}), Control({cc}), Value({value})]");
            }
            NRPNMessage message = new NRPNMessage(localID ?? ID, channel, cc, value, MidiIn, MidiOut);
            return MidiController.Instance.Send_NRPN(localID ?? ID, message, eventChain ?? new List<string>());
        }

        public bool Send_NRPN(NRPNMessage message, List<string> eventChain = null)
        {
            message.MidiOut = MidiOut;
            message.MidiIn = MidiIn;
            return MidiController.Instance.Send_NRPN(ID, message, eventChain ?? new List<string>());
        }

        /// <summary>
        /// Returns the 14-bit maximum 16383 for NRPN or for controls above 127, which are the split
        /// pairs, and the 7-bit maximum 127 otherwise. Example: control 130 gives 16383, control 7
        /// gives 127.
        /// </summary>
        public int GetControlMaxValue(int control, bool isNRPN)
        {
            return (control > 127 | isNRPN) ? 16383 : 127;
        }

        /// <summary>
        /// The sender is always ID and the chain always starts empty; the int overload accepts a
        /// chain and a local ID.
        /// </summary>
        public bool Send_ProgramChange(ProgramChangeMessage message)
        {
            message.MidiOut = MidiOut;
            message.MidiIn = MidiIn;
            return MidiController.Instance.Send_ProgramChange(ID, message, new List<string>());
        }

        /// <summary>
        /// Sends under localID when it is not null, otherwise under ID, for both the message and
        /// the controller call.
        /// </summary>
        public bool Send_ProgramChange(int channel, int program, List<string> eventChain = null, string localID = null)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Connection:Send_ProgramChange [{localID ?? ID} Sending Channel({channel}), Program({program})]");
            }
            ProgramChangeMessage message = new ProgramChangeMessage(localID ?? ID, channel, program, MidiIn, MidiOut);
            return MidiController.Instance.Send_ProgramChange(localID ?? ID, message, eventChain ?? new List<string>());
        }

        /// <summary>
        /// Like the message overload of Send_ProgramChange: the sender is always ID and the chain
        /// always starts empty.
        /// </summary>
        public bool Send_ChannelPressure(ChannelPressureMessage message)
        {
            message.MidiOut = MidiOut;
            message.MidiIn = MidiIn;
            return MidiController.Instance.Send_ChannelPressure(ID, message, new List<string>());
        }

        public bool Send_ChannelPressure(int channel, int value, List<string> eventChain = null, string localID = null)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Connection:Send_ChannelPressure [{localID ?? ID} Sending Channel({channel}), Pressure({value})]");
            }
            ChannelPressureMessage message = new ChannelPressureMessage(localID ?? ID, channel, value, MidiIn, MidiOut);
            return MidiController.Instance.Send_ChannelPressure(localID ?? ID, message, eventChain ?? new List<string>());
        }

        /// <summary>
        /// Sends under localID when not null, otherwise ID. The controller receives true as its
        /// last argument for every note send in this class.
        /// </summary>
        public bool Send_NoteOn(NoteOnMessage message, List<string> eventChain = null, string localID = null)
        {
            message.MidiOut = MidiOut;
            message.MidiIn = MidiIn;
            return MidiController.Instance.Send_NoteOn(localID ?? ID, message, eventChain ?? new List<string>(), true);
        }

        public bool Send_NoteOn(int channel, int key, int velocity, List<string> eventChain = null, string localID = null)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Connection:Send_NoteOn [{localID ?? ID} Sending Channel({channel}), Key({key}), Velocity({velocity})]");
            }
            NoteOnMessage message = new NoteOnMessage(localID ?? ID, channel, key, velocity, MidiIn, MidiOut);
            return MidiController.Instance.Send_NoteOn(localID ?? ID, message, eventChain ?? new List<string>(), true);
        }

        /// <summary>
        /// Same stamping and sender choice as the message overload of Send_NoteOn.
        /// </summary>
        public bool Send_NoteOff(NoteOffMessage message, List<string> eventChain = null, string localID = null)
        {
            message.MidiOut = MidiOut;
            message.MidiIn = MidiIn;
            return MidiController.Instance.Send_NoteOff(localID ?? ID, message, eventChain ?? new List<string>(), true);
        }

        public bool Send_NoteOff(int channel, int key, int velocity, List<string> eventChain = null, string localID = null)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Connection:Send_NoteOff [{localID ?? ID} Sending Channel({channel}), Key({key}), Velocity({velocity})]");
            }
            NoteOffMessage message = new NoteOffMessage(localID ?? ID, channel, key, velocity, MidiIn, MidiOut);
            return MidiController.Instance.Send_NoteOff(localID ?? ID, message, eventChain ?? new List<string>(), true);
        }

        /// <summary>
        /// Logs message.Data after the port names are stamped; the sender ID is localID when not
        /// null.
        /// </summary>
        public bool Send_SysEx(SysExMessage message, List<string> eventChain = null, string localID = null)
        {
            message.MidiOut = MidiOut;
            message.MidiIn = MidiIn;
            if (StreamDeckLogger.MyLogger.ShouldILog)
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Connection:Send_SysEx [{localID ?? ID} port({MidiOut}), data({message.Data})]");
            }
            return MidiController.Instance.Send_SysEx(localID ?? ID, message, eventChain ?? new List<string>());
        }

        /// <summary>
        /// SysExMessage is created from the sender ID and the bytes only, so the port names are set
        /// afterwards in the initializer.
        /// </summary>
        public bool Send_SysEx(List<byte> data, List<string> eventChain = null, string localID = null)
        {
            SysExMessage message = new(localID ?? ID, data)
            {
                MidiOut = MidiOut,
                MidiIn = MidiIn
            };
            return MidiController.Instance.Send_SysEx(localID ?? ID, message, eventChain ?? new List<string>());
        }
        
        /// <summary>
        /// The log line is written even when parsing fails. Null or blank text yields an empty
        /// list, which is still sent.
        /// </summary>
        public bool Send_SysEx(string data, List<string> eventChain = null, string localID = null)
        {
            List<byte> bytes = GetSysex(data);
            if (StreamDeckLogger.MyLogger.ShouldILog)
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Connection:Send_SysEx [{localID ?? ID} port({MidiOut}), data({data})]");
            }
            // The && short-circuits: when GetSysex returns null, the byte overload is not called
            // and the result is false.
            return bytes != null && Send_SysEx(bytes, eventChain, localID);
        }

        /// <summary>
        /// Parses hex byte tokens. Example: "0A,1B 2C" gives the bytes 0x0A, 0x1B and 0x2C. Tokens
        /// may be separated by spaces, line breaks, colons, semicolons, periods, commas, hyphens or
        /// double quotes.
        /// </summary>
        private static List<byte> GetSysex(string sysexString)
        {
            List<byte> bytes = new List<byte>();
            if (!string.IsNullOrWhiteSpace(sysexString))
            {
                // Line breaks of every style become spaces so they split tokens like any other
                // separator. "\r\n" is replaced first, so it turns into one space rather than two.
                string s = sysexString.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
                // RemoveEmptyEntries drops the empty tokens that runs of separators would leave,
                // so "0A,,  1B" still gives two bytes.
                string[] stringBytes = s.Split(" :;.,-\"".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                foreach (string number in stringBytes)
                {
                    // A token that is not a hex number, or is larger than FF, gives null, so a
                    // malformed message is not sent. Null or blank input gives an empty list.
                    try
                    {
                        bytes.Add(Convert.ToByte(number, 16));
                    }
                    catch
                    {
                        return null;
                    }
                }
            }
            return bytes;
        }

        /// <summary>
        /// The sender is always ID and the chain always starts empty, as in the other message
        /// overloads without a chain parameter.
        /// </summary>
        public bool Send_PitchBend(PitchBendMessage message)
        {
            message.MidiOut = MidiOut;
            message.MidiIn = MidiIn;
            return MidiController.Instance.Send_PitchBend(ID, message, new List<string>());
        }

        /// <summary>
        /// value goes into the message unchanged; localID, when not null, replaces ID as the
        /// sender.
        /// </summary>
        public bool Send_PitchBend(int channel, int value, List<string> eventChain = null, string localID = null)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Connection:Send_PitchBend [{localID ?? ID} Sending Channel({channel}), PitchBend({value})]");
            }
            PitchBendMessage message = new PitchBendMessage(localID ?? ID, channel, value, MidiIn, MidiOut);
            return MidiController.Instance.Send_PitchBend(localID ?? ID, message, eventChain ?? new List<string>());
        }
        #endregion
        #region Receive

        /// <summary>
        /// State getters pass MidiIn, so every value comes from state stored for this connection's
        /// input port.
        /// </summary>
        public int GetState_Note(int channel, int key)
        {
            return MidiStateController.Instance.GetState_Note(MidiIn, channel, key);
        }

        public int GetState_ControlChange(int channel, int cc)
        {
            // Mirrors Send_ControlChange: above 127 the value is rebuilt from controls cc - 128
            // and cc - 128 + 32. Example: cc 135 reads controls 7 and 39, and stored values 7 and
            // 104 give 104 + 7 * 128 = 1000.
            if (cc <= 127)
            {
                return MidiStateController.Instance.GetState_ControlChange(MidiIn, channel, cc);
            }
            else
            {
                int highValue = MidiStateController.Instance.GetState_ControlChange(MidiIn, channel, cc - 128);
                int lowValue = MidiStateController.Instance.GetState_ControlChange(MidiIn, channel, cc - 128 + 32);
                return lowValue + (highValue * 128);
            }
        }

        /// <summary>
        /// Unlike GetState_ControlChange, cc is passed through without being split.
        /// </summary>
        public int GetState_NRPN(int channel, int cc)
        {
            return MidiStateController.Instance.GetState_NRPN(MidiIn, channel, cc);
        }

        public int GetState_ProgramChange(int channel)
        {
            return MidiStateController.Instance.GetState_ProgramChange(MidiIn, channel);
        }

        public int GetState_PitchBend(int channel)
        {
            return MidiStateController.Instance.GetState_PitchBend(MidiIn, channel);
        }

        public int GetState_ChannelPressure(int channel)
        {
            return MidiStateController.Instance.GetState_ChannelPressure(MidiIn, channel);
        }

        public int GetState_PolyphonicKeyPressure(int channel, int key)
        {
            return MidiStateController.Instance.GetState_PolyphonicKeyPressure(MidiIn, channel, key);
        }

        /// <summary>
        /// Time data comes from TimeCodeController and is also keyed by MidiIn.
        /// </summary>
        public TimeCodeData GetState_Time()
        {
            return TimeCodeController.Instance.GetTimeData(MidiIn);
        }

        /// <summary>
        /// Same lookup as GetState_Time, returning only the BPM field.
        /// </summary>
        public int GetState_BPM()
        {
            return TimeCodeController.Instance.GetTimeData(MidiIn).BPM;
        }

        /// <summary>
        /// Passes the message and the range straight to the state controller without using this
        /// connection's port names.
        /// </summary>
        public MidiState GetState(IMessage message, int lowValue, int highValue, bool getLatestIfNoneInRange = false)
        {
            return MidiStateController.Instance.GetState(message, lowValue, highValue, getLatestIfNoneInRange);
        }
        #endregion

        /// <summary>
        /// Registers ID on both ports, with true as the last argument of each call.
        /// DetachFromMidiPorts releases the same ID and port names.
        /// </summary>
        private void AttachToMidiPorts()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Connection:AttachToMidiPorts [{ID} Attaching to ports '{MidiIn}'/'{MidiOut}']");
            }
            MidiController.Instance.AttachToMidiInput(ID, MidiIn, true);
            MidiController.Instance.AttachToMidiOutput(ID, MidiOut, true);
        }

        /// <summary>
        /// Called only from Dispose, after the events are detached.
        /// </summary>
        private void DetachFromMidiPorts()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Connection:DetachFromMidiPorts [{ID} Detaching from ports '{MidiIn}'/'{MidiOut}']");
            }
            MidiController.Instance.DetachFromMidiInput(ID, MidiIn);
            MidiController.Instance.DetachFromMidiOutput(ID, MidiOut);
        }

        /// <summary>
        /// Every handler added here has a matching removal in DetachFromMidiEvents. If an event is
        /// added here without its removal, the singleton controller keeps referencing this instance
        /// after Dispose and keeps calling its handler.
        /// </summary>
        private void AttachToMidiEvents()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Connection:AttachToMidiEvents [{ID} Attaching to events]");
            }
            //Received
            MidiController.Instance.ControlChangeReceivedEvent += ControlChangeReceived;
            MidiController.Instance.NRPNReceivedEvent += NRPNReceived;
            MidiController.Instance.ProgramChangeReceivedEvent += ProgramChangeReceived;
            MidiController.Instance.NoteOnReceivedEvent += NoteOnReceived;
            MidiController.Instance.NoteOffReceivedEvent += NoteOffReceived;
            MidiController.Instance.SysExReceivedEvent += SysExReceived;
            MidiController.Instance.PitchBendReceivedEvent += PitchBendReceived;
            MidiController.Instance.ChannelPressureReceivedEvent += ChannelPressureReceived;
            MidiController.Instance.PolyphonicKeyPressureReceivedEvent += PolyphonicKeyPressureReceived;
            // The Time and BPM handlers take only the message, unlike the other receive handlers.
            MidiController.Instance.TimeReceivedEvent += TimeReceived;
            MidiController.Instance.BPMReceivedEvent += BPMReceived;

            //Sent
            MidiController.Instance.ControlChangeSentEvent += ControlChangeSent;
            MidiController.Instance.NRPNSentEvent += NRPNSent;
            MidiController.Instance.ProgramChangeSentEvent += ProgramChangeSent;
            MidiController.Instance.NoteOnSentEvent += NoteOnSent;
            MidiController.Instance.NoteOffSentEvent += NoteOffSent;
            MidiController.Instance.SysExSentEvent += SysExSent;
            MidiController.Instance.PitchBendSentEvent += PitchBendSent;
            MidiController.Instance.ChannelPressureSentEvent += ChannelPressureSent;
            MidiController.Instance.PolyphonicKeyPressureSentEvent += PolyphonicKeyPressureSent;

            //State change
            MidiController.Instance.PortExistenceChangedEvent += PortExistenceChanged;
            // The existence event and the connection event feed the same handler, so subscribers
            // of MidiPorts_StateChangedEvent cannot tell which one fired.
            MidiController.Instance.PortConnectedEvent += PortExistenceChanged;
        }

        /// <summary>
        /// Removes the same handlers, in the same groups, that AttachToMidiEvents added.
        /// </summary>
        private void DetachFromMidiEvents()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
            {
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Connection:DetachFromMidiEvents [{ID} Detaching from events]");
            }
            MidiController.Instance.ControlChangeReceivedEvent -= ControlChangeReceived;
            MidiController.Instance.NRPNReceivedEvent -= NRPNReceived;
            MidiController.Instance.ProgramChangeReceivedEvent -= ProgramChangeReceived;
            MidiController.Instance.NoteOnReceivedEvent -= NoteOnReceived;
            MidiController.Instance.NoteOffReceivedEvent -= NoteOffReceived;
            MidiController.Instance.SysExReceivedEvent -= SysExReceived;
            MidiController.Instance.PitchBendReceivedEvent -= PitchBendReceived;
            MidiController.Instance.ChannelPressureReceivedEvent -= ChannelPressureReceived;
            MidiController.Instance.PolyphonicKeyPressureReceivedEvent -= PolyphonicKeyPressureReceived;
            MidiController.Instance.TimeReceivedEvent -= TimeReceived;
            MidiController.Instance.BPMReceivedEvent -= BPMReceived;

            //Sent
            MidiController.Instance.ControlChangeSentEvent -= ControlChangeSent;
            MidiController.Instance.NRPNSentEvent -= NRPNSent;
            MidiController.Instance.ProgramChangeSentEvent -= ProgramChangeSent;
            MidiController.Instance.NoteOnSentEvent -= NoteOnSent;
            MidiController.Instance.NoteOffSentEvent -= NoteOffSent;
            MidiController.Instance.SysExSentEvent -= SysExSent;
            MidiController.Instance.PitchBendSentEvent -= PitchBendSent;
            MidiController.Instance.ChannelPressureSentEvent -= ChannelPressureSent;
            MidiController.Instance.PolyphonicKeyPressureSentEvent -= PolyphonicKeyPressureSent;

            //State change
            MidiController.Instance.PortExistenceChangedEvent -= PortExistenceChanged;
            MidiController.Instance.PortConnectedEvent -= PortExistenceChanged;
        }

        /// <summary>
        /// Forwarded without any port filter, unlike the message handlers.
        /// </summary>
        private void PortExistenceChanged(string port, bool isInput, bool portExists)
        {
            MidiPorts_StateChangedEvent?.Invoke(port, isInput, portExists);
        }

        #region Received

        /// <summary>
        /// Every Connection subscribes to the same controller events, so this check keeps each
        /// connection's listeners to messages from its own input port.
        /// </summary>
        private void ControlChangeReceived(ControlChangeMessage message, List<string> eventChain)
        {
            // String != is an ordinal, case-sensitive comparison, so port names must match
            // exactly.
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            ControlChangeReceivedEvent?.Invoke(message, eventChain);
        }

        /// <summary>
        /// Same input-port filter as ControlChangeReceived.
        /// </summary>
        private void NRPNReceived(NRPNMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            NRPNReceivedEvent?.Invoke(message, eventChain);
        }

        private void NoteOnReceived(NoteOnMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            NoteOnReceivedEvent?.Invoke(message, eventChain);
        }

        private void NoteOffReceived(NoteOffMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            NoteOffReceivedEvent?.Invoke(message, eventChain);
        }

        private void ProgramChangeReceived(ProgramChangeMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            ProgramChangeReceivedEvent?.Invoke(message, eventChain);
        }

        private void SysExReceived(SysExMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            SysExReceivedEvent?.Invoke(message, eventChain);
        }
        
        private void PitchBendReceived(PitchBendMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            PitchBendReceivedEvent?.Invoke(message, eventChain);
        }

        /// <summary>
        /// The controller's BPM event carries no chain, so subscribers get a new empty list.
        /// </summary>
        private void BPMReceived(BPMMessage message)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            BPMReceivedEvent?.Invoke(message, new List<string>());
        }

        /// <summary>
        /// Same as BPMReceived: input-port filter and a new empty chain.
        /// </summary>
        private void TimeReceived(TimeMessage message)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            TimeReceivedEvent?.Invoke(message, new List<string>());
        }

        private void PolyphonicKeyPressureReceived(PolyphonicKeyPressureMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            PolyphonicKeyPressureReceivedEvent?.Invoke(message, eventChain);
        }

        private void ChannelPressureReceived(ChannelPressureMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            ChannelPressureReceivedEvent?.Invoke(message, eventChain);
        }
        #endregion

        #region Sent
        /// <summary>
        /// Filtered by MidiIn even though this is a sent event. Send methods stamp each message
        /// with the connection's MidiIn, so connections sharing an input port see each other's
        /// sends.
        /// </summary>
        private void ControlChangeSent(ControlChangeMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            // Skipped when the chain lists this connection's ID, unless AllowEventToOriginator is
            // set. Example: a send whose chain holds ID is not echoed to this connection's
            // listeners, while another connection on the same input port still gets it.
            if (!eventChain.Contains(ID) || AllowEventToOriginator)
            {
                ControlChangeSentEvent?.Invoke(message, eventChain);
            }
        }

        /// <summary>
        /// Same port filter and originator check as ControlChangeSent.
        /// </summary>
        private void NRPNSent(NRPNMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            if (!eventChain.Contains(ID) || AllowEventToOriginator)
            {
                NRPNSentEvent?.Invoke(message, eventChain);
            }
        }

        private void NoteOnSent(NoteOnMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            if (!eventChain.Contains(ID) || AllowEventToOriginator)
            {
                NoteOnSentEvent?.Invoke(message, eventChain);
            }
        }

        private void NoteOffSent(NoteOffMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            if (!eventChain.Contains(ID) || AllowEventToOriginator)
            {
                NoteOffSentEvent?.Invoke(message, eventChain);
            }
        }

        private void ProgramChangeSent(ProgramChangeMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            if (!eventChain.Contains(ID) || AllowEventToOriginator)
            {
                ProgramChangeSentEvent?.Invoke(message, eventChain);
            }
        }

        /// <summary>
        /// Same port filter and originator check as ControlChangeSent.
        /// </summary>
        private void SysExSent(SysExMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            if (!eventChain.Contains(ID) || AllowEventToOriginator)
            {
                SysExSentEvent?.Invoke(message, eventChain);
            }
        }

        private void PitchBendSent(PitchBendMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            if (!eventChain.Contains(ID) || AllowEventToOriginator)
            {
                PitchBendSentEvent?.Invoke(message, eventChain);
            }
        }

        private void ChannelPressureSent(ChannelPressureMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            if (!eventChain.Contains(ID) || AllowEventToOriginator)
            {
                ChannelPressureSentEvent?.Invoke(message, eventChain);
            }
        }

        private void PolyphonicKeyPressureSent(PolyphonicKeyPressureMessage message, List<string> eventChain)
        {
            if (message.MidiIn != MidiIn)
            {
                return;
            }
            if (!eventChain.Contains(ID) || AllowEventToOriginator)
            {
                PolyphonicKeyPressureSentEvent?.Invoke(message, eventChain);
            }
        }

        #endregion

        /// <summary>
        /// Events are detached before ports, the reverse of the constructor's order. disposedValue
        /// makes a repeat call do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    //Release events
                    DetachFromMidiEvents();

                    //Return 'references'
                    DetachFromMidiPorts();

                    if (StreamDeckLogger.MyLogger.ShouldILog)
                    {
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"Connection:Dispose [{ID} Instance disposed]");
                    }

                }

                // Also set when disposing is false; the detach steps then never run for this
                // instance.
                disposedValue = true;
            }
        }

        ~Connection()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// SuppressFinalize keeps the finalizer from running once the connection has been disposed
        /// explicitly.
        /// </summary>
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
