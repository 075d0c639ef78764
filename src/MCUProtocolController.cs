/*
 * Keeps per-device display state for MCU devices and answers their SysEx handshake and information
 * requests. A lazily created shared instance subscribes to MidiController's SysEx, control-change
 * and port-connected events. It drops messages from ports that MCUDeviceController does not
 * recognise and dispatches the rest on the first payload byte or on the control number. LCD text,
 * time code characters and assignment characters are stored in per-MidiIn lists whose entries are
 * created on first use. LCDChangedEvent fires for changed strips, and TimeCodeChangedEvent fires
 * after every time code update. Replies are a copy of the normal or extender header, a command
 * byte, fixed or device-numbered bytes and a closing 0xF7, sent through MidiController.Send_SysEx;
 * Dispose detaches the handlers.
 */
using BarRaider.SdTools;
using Midi.Messages;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Midi
{
    /// <summary>
    /// A class for handling the MIDI communication to a MCU device
    /// </summary>
    public class MCUProtocolController : IDisposable
    {
        #region Private members

        /// <summary>
        /// Sender identifier passed to every Send_SysEx call and written into several log lines.
        /// </summary>
        private String ID = "MCUProtocolController           ";

        /// <summary>
        /// Header prepended to replies for a main unit; GetSysexHeader hands out copies, so these
        /// lists are never appended to.
        /// </summary>
        protected List<byte> SysExHdr = new List<byte>() { 0xF0, 0x00, 0x00, 0x66, 0x14 };
        /// <summary>
        /// Header used instead of SysExHdr when the target device reports IsExtender.
        /// </summary>
        protected List<byte> SysExExtenderHdr = new List<byte>() { 0xF0, 0x00, 0x00, 0x66, 0x15 };

        public static MCUProtocolController instance = null;
        private static readonly object instanceLock = new Object();

        /// <summary>
        /// Per-device LCD state, found by a linear search on MidiIn; at most one entry per port
        /// name because each lookup adds an entry only when none is found.
        /// </summary>
        private List<LCDItem> LCDItems = new List<LCDItem>();
        private List<TimeItem> TimeItems = new List<TimeItem>();
        private List<AssignmentItem> AssignmentItems = new List<AssignmentItem>();
        #endregion

        #region Static members
        /// <summary>
        /// Fixed byte sequence sent unchanged by SendAckResponse; it does not use the extender
        /// header.
        /// </summary>
        protected static List<byte> AckResponse = new List<byte>() { 0xF0, 0x7E, 0x00, 0x06, 0x02, 0x47, 0x31, 0x00, 0x19, 0x00, 0x00, 0x00, 0x11, 0x00, 0xF7 };
        #endregion

        #region Events

        /// <summary>
        /// Raised by ReceiveLCD once per strip (0 to 7) whose text differs after an update.
        /// </summary>
        public event LCDChanged LCDChangedEvent;
        /// <summary>
        /// Raised after every single-digit or multi-digit time code message, even if the stored
        /// characters did not change.
        /// </summary>
        public event TimeCodeChanged TimeCodeChangedEvent;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="MCUProtocolController"/> class.
        /// </summary>
        public MCUProtocolController()
        {
        }
        #endregion

        #region Singleton

        /// <summary>
        /// Obtains/creates an instance of the <see cref="MCUProtocolController"/> class.
        /// </summary>
        /// <returns>An instance of the <see cref="MCUProtocolController"/> class.</returns>
        public static MCUProtocolController Instance
        {
            get
            {
                // Creation and event subscription both happen inside the lock, so concurrent first
                // callers cannot create two instances or subscribe twice.
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new MCUProtocolController();
                        // Subscribing here rather than in the constructor means only the instance
                        // handed out by this getter receives MIDI events.
                        instance.AttachToMidiEvents();
                    }
                }

                return instance;
            }
        }

        #endregion

        #region Private Methods

        private void AttachToMidiEvents()
        {
            // The same handler references are removed in DetachFromMidiEvents, so the two lists
            // must stay in step.
            MidiController.Instance.SysExReceivedEvent += SysExReceivedEvent;
            MidiController.Instance.ControlChangeReceivedEvent += Instance_ControlChangeReceivedEvent;
            MidiController.Instance.PortConnectedEvent += PortConnectedEvent;
        }

        private void DetachFromMidiEvents()
        {
            MidiController.Instance.SysExReceivedEvent -= SysExReceivedEvent;
            MidiController.Instance.ControlChangeReceivedEvent -= Instance_ControlChangeReceivedEvent;
            MidiController.Instance.PortConnectedEvent -= PortConnectedEvent;
        }
        private void PortConnectedEvent(string port, bool isInput, bool portExists)
        {
            // A port that belongs to no MCU device yields null and is ignored.
            MCUDeviceItem? d = MCUDeviceController.Instance.GetDeviceForPort(port);
            if (d != null)
            {
                // Both directions must be open before the handshake starts, so the query goes out
                // when the second port of the pair connects, whichever one that is.
                if (MidiController.Instance.IsInPortConnected(d.MidiIn)
                    && MidiController.Instance.IsOutPortConnected(d.MidiOut))
                {
                    SendHostConnectQuery(d);
                }
            }
        }

        private void Instance_ControlChangeReceivedEvent(ControlChangeMessage message, List<string> eventChain)
        {
            // Control changes from ports that are not MCU devices are ignored before logging.
            if (!MCUDeviceController.Instance.IsMCUDevice(message.MidiIn))
                return;

            // The ShouldILog check keeps the interpolated string from being built when logging is
            // off.
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $@"MCUProtocolCtrl:ReceiveControlChange [control={message.Control}, value={message.Value}]");
            // Masking the high nibble accepts controls 0x40 to 0x4F; for example, control 0x45
            // reaches ReceiveTimeCodeSingle as digit 5.
            if ((message.Control & 0xF0) == 0x40)
            {
                // Controls 74 and 75 (0x4A and 0x4B) lie inside that range but carry assignment
                // characters, so they are split off before the time code path.
                if ((message.Control & 0xFF) == 74 || (message.Control & 0xFF) == 75)
                    ReceiveAssignment(message.MidiIn, message.Control, (byte)message.Value);
                else
                    ReceiveTimeCodeSingle(message.MidiIn, message.Control, (byte)message.Value);
            }
        }

        /// <summary>
        /// Process incoming SysEx midi signals
        /// </summary>
        /// <param name="message">SysEx midi signal</param>
        /// <param name="eventChain">string list e.g. to prevent endless loops with changing events</param>
        public void SysExReceivedEvent(SysExMessage message, List<string> eventChain)
        {
            if (!MCUDeviceController.Instance.IsMCUDevice(message.MidiIn))
                return;

            // The device item supplies the ports and the extender flag that every reply needs.
            var item = MCUDeviceController.Instance.GetMCUDevice(message.MidiIn);
            if (item == null)
                return;
            // Messages that GetSysexWithoutHeader rejects are dropped; otherwise byte 0 of the
            // returned payload is the command.
            if (Tools.GetSysexWithoutHeader(message.Data, out var messageWithoutHeader))
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MCUProtocolCtrl:ReceiveSysEx [" + Tools.GetHexString(message.Data) + "]");
                switch (messageWithoutHeader[0])
                {
                    // A device query starts the handshake: the controller answers with a host
                    // connect query (command 0x01).
                    case 0x00: // Device query
                        ReceiveDeviceQuery(item);
                        break;
                    // A host connect reply completes the handshake by sending the confirmation
                    // (command 0x03).
                    case 0x02: // Host connection reply
                        ReceiveHostConnectReply(item);
                        break;
                    case 0x0A: // Configuration request
                    case 0x0B: // Configuration request
                    case 0x0C: // Configuration request
                    case 0x0E: // Additional configuration status request
                        ReceiveConfiguration(messageWithoutHeader);
                        break;
                    // The listed commands from 0x0F onward with an empty break are recognised and
                    // deliberately left without handling here; any unlisted command falls through
                    // the switch silently.
                    case 0x0F: // 7-segment display
                        break;
                    case 0x10: // Time code / beats
                        ReceiveTimeCodeMultiple(item, messageWithoutHeader);
                        break;
                    case 0x11: // Assignment
                        ReceiveAssignment(item.MidiIn, messageWithoutHeader);
                        break;
                    case 0x12: // LCD
                        ReceiveLCD(item, messageWithoutHeader);
                        break;
                    case 0x13: // Version/firmware request
                        ReceiveFirmwareRequest(item, messageWithoutHeader);
                        break;
                    case 0x1A: // Serial number request
                        ReceiveSerialNumberRequest(item, messageWithoutHeader);
                        break;
                    case 0x20:
                    case 0x21:
                        ReceiveMetering(messageWithoutHeader);
                        break;
                    case 0x61:
                    case 0x62:
                    case 0x63:
                        ReceiveReset(messageWithoutHeader);
                        break;
                    case 0x90:
                        break;
                    case 0xB0:
                        break;
                    case 0xE0:
                    case 0xE1:
                    case 0xE2:
                    case 0xE3:
                    case 0xE4:
                    case 0xE5:
                    case 0xE6:
                    case 0xE7:
                    case 0xE8:
                        break;
                }
            }
        }
        private void SendAckResponse(MCUDeviceItem item)
        {
            // The device's MidiIn and MidiOut are copied into the message so MidiController can
            // route it to that device.
            SysExMessage sysExMessage = new SysExMessage(AckResponse, item.MidiIn, item.MidiOut);
            MidiController.Instance.Send_SysEx(ID, sysExMessage, new List<string>());
        }

        private void ReceiveDeviceQuery(MCUDeviceItem item)
        {
            // A device query receives the same host connect query that PortConnectedEvent sends.
            SendHostConnectQuery(item);

        }
        private void ReceiveSerialNumberRequest(MCUDeviceItem item, List<byte> messageWithoutHeader)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MCUProtocolCtrl:ReceiveSerialNumberRequest [" + Tools.GetHexString(messageWithoutHeader) + "]");
            SendEmptySerialNumberResponse(item);
        }

        private void SendEmptySerialNumberResponse(MCUDeviceItem item)
        {
            // The reply is the header, command 0x1B and the terminator with no serial bytes in
            // between.
            List<byte> data = GetSysexHeader(item);
            data.Add(0x1B);
            data.Add(0xF7);
            SysExMessage sysExMessage = new SysExMessage(data, item.MidiIn, item.MidiOut);
            MidiController.Instance.Send_SysEx(ID, sysExMessage, new List<string>());
        }

        private List<Byte> GetSysexHeader(MCUDeviceItem item)
        {
            // A null item or one that is not an extender gets the main header; ToList returns a
            // fresh list so callers can append without altering the shared header fields.
            if (item?.IsExtender ?? false)
                return SysExExtenderHdr.ToList();
            else
                return SysExHdr.ToList();
        }
        private void SendSerialNumberResponse(MCUDeviceItem item)
        {
            // Unlike the empty response, this one places the SerialNumber bytes between command
            // 0x1B and the terminator.
            List<byte> data = GetSysexHeader(item);
            data.Add(0x1B);
            data.AddRange(SerialNumber(item));
            data.Add(0xF7);

            // This path uses the constructor that takes the sender ID, then sets the ports
            // afterwards instead of passing them in.
            SysExMessage sysExMessage = new SysExMessage(ID, data);
            sysExMessage.MidiIn = item.MidiIn;
            sysExMessage.MidiOut = item.MidiOut;

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MCUProtocolCtrl:SendSerialNumberResponse [" + Tools.GetHexString(data) + "]");
            MidiController.Instance.Send_SysEx(ID, sysExMessage, new List<string>());
        }

        private void ReceiveFirmwareRequest(MCUDeviceItem item, List<byte> message)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $@"MCUProtocolCtrl:ReceiveFirmwareRequest [{ID} {Tools.GetHexString(message)}]");
            SendFirmwareResponse(item);
        }

        private void SendFirmwareResponse(MCUDeviceItem item)
        {
            // Fixed reply: command byte 0x14, then a constant byte sequence, then 0xF7; the bytes
            // do not depend on the device.
            List<byte> data = GetSysexHeader(item);
            data.Add(0x14);
            data.Add(0x13);
            data.Add(0x04);
            data.Add(0x31);
            data.Add(0x2E);
            data.Add(0x31);
            data.Add(0xF7);

            SysExMessage sysExMessage = new SysExMessage(data, item.MidiIn, item.MidiOut);

            MidiController.Instance.Send_SysEx(ID, sysExMessage, new List<string>());
        }

        private void ReceiveReset(List<byte> messageWithoutHeader)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $@"MCUProtocolCtrl:ReceiveReset [{ID} {Tools.GetHexString(messageWithoutHeader)}]");
            // The switch is entered only when the payload holds more than the command byte.
            if (messageWithoutHeader.Count > 1)
            {
                switch (messageWithoutHeader[0])
                {
                    case 0x61:
                        break;
                    case 0x62:
                        break;
                    case 0x63:
                        break;
                }
            }
        }

        private void ReceiveConfiguration(List<byte> messageWithoutHeader)
        {
            // Configuration requests are logged; none of the cases changes any stored state.
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $@"MCUProtocolCtrl:ReceiveConfiguration [{ID} {Tools.GetHexString(messageWithoutHeader)}]");
            if (messageWithoutHeader.Count > 1)
            {
                switch (messageWithoutHeader[0])
                {
                    case 0x0A: // Set Rcs
                        break;
                    case 0x0B: // RQ Rcs
                        break;
                    case 0x0C: // RQ Rcs extra
                        break;
                    case 0x0D: // Rcs Extra
                        break;
                    case 0x0E: // Rcs Ex
                        break;
                }
            }
        }

        private void ReceiveLCD(MCUDeviceItem item, List<byte> messageWithoutHeader)
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "LCDItem:ReceiveLCD [ " + Tools.GetASCIIString(messageWithoutHeader) + "]");
            // Byte 1 is the character position in the device's LCD line at which the new text
            // starts.
            int offset = messageWithoutHeader[1];
            // Everything after the position byte is decoded as UTF-8 text.
            string newStripContent = System.Text.Encoding.UTF8.GetString(messageWithoutHeader.ToArray(), 2, messageWithoutHeader.Count - 2);

            List<string> oldState = new List<string>();
            // Snapshot of all eight strips before the write, so only the strips that actually
            // change raise LCDChangedEvent.
            for (int i = 0; i < 8; i++)
            {
                oldState.Add(GetLCDStrip(item.MidiIn, i));
            }

            // The write may span several strips; the comparison below detects each strip it
            // touched.
            SaveLCDState(item.MidiIn, offset, newStripContent);

            for (int i = 0; i < 8; i++)
            {
                if (oldState[i] != GetLCDStrip(item.MidiIn, i))
                {
                    // The handler receives both rows of the changed strip, selected by the row
                    // names "Upper" and "Lower".
                    LCDChangedEvent?.Invoke(item.MidiIn, i, GetLCDRow(item.MidiIn, i, "Upper"), GetLCDRow(item.MidiIn, i, "Lower"));
                }
            }
        }

        private void SaveLCDState(string midiIn, int offset, string newStripContent)
        {
            LCDItem? item = LCDItems.FirstOrDefault(x => x.MidiIn == midiIn);
            // The first LCD message for a port creates its entry; LCDItem has no default LCD, so
            // it must be set here.
            if (item == null)
            {
                // No LCD for this device yet, add a new one
                item = new LCDItem() { MidiIn = midiIn, LCD = new MCULCD() };
                LCDItems.Add(item);
            }

            // Overwrites in place: removing as many characters as are inserted keeps the line
            // length unchanged, and the offset plus the text length must fit inside the current
            // line or String.Remove throws.
            item.LCD.Line = item.LCD.Line.Remove(offset, newStripContent.Length).Insert(offset, newStripContent);
        }

        /// <summary>
        /// Obtains the content of an LCD strip
        /// </summary>
        /// <param name="midiIn">Midi in device</param>
        /// <param name="nr">Strip nr, starting at 0</param>
        /// <returns>Strip content on success, returns an empty string on failure</returns>
        public string GetLCDStrip(string midiIn, int? nr)
        {
            // A null strip number or an unknown port both return an empty string instead of
            // throwing.
            if (nr == null) return string.Empty;

            var item = LCDItems.FirstOrDefault(x => x.MidiIn == midiIn);
            if (item != null)
            {
                return item.LCD.GetStrip(nr.Value);
            }
            return string.Empty;
        }

        public string GetLCDRow(string midiIn, int? nr, string row)
        {
            // Same fallbacks as GetLCDStrip; the row name is passed through to MCULCD.GetRow
            // unchanged.
            if (nr == null) return string.Empty;
            
            var item = LCDItems.FirstOrDefault(x => x.MidiIn == midiIn);
            if (item != null)
            {
                return item.LCD.GetRow(nr.Value, row);
            }

            return string.Empty;
        }
        /// <summary>
        /// Gets a timecode field
        /// </summary>
        private void ReceiveTimeCodeSingle(string midiIn, int control, byte value) // Control = x4x, value = dig
        {
            // The first time code for a port creates its entry, so later getters find it.
            var item = TimeItems.FirstOrDefault(x => x.MidiIn == midiIn);
            if (item == null)
            {
                // first time we get timecode for this device
                item = new TimeItem() { MidiIn = midiIn};
                TimeItems.Add(item);
            }

            // The low nibble of the control selects the time code digit, counted from the right.
            // For example, control 0x40 sets the rightmost digit, position 9.
            var digit = control & 0x0F;
            // Only the low six bits are kept and anything below 0x20 becomes a space; for example,
            // 0x75 becomes 0x35 and 0x05 becomes 0x20.
            byte targ = (byte)(value & 0x3F);
            if (targ < 0x20) targ = 0x20;
            var character = Tools.GetASCIIString(new List<byte>() { targ });

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $@"MCUProtocolCtrl:ReceiveTimeCodeSingle [insertAt({digit}) character({character})]");

            // Converts the right-counted digit to a left-based index: digit 0 becomes index 9 and
            // digit 9 becomes index 0.
            item.TimeCode.SetTimeCode(9 - digit, character);
            TimeCodeChangedEvent?.Invoke(midiIn);
        }

        private void ReceiveTimeCodeMultiple(MCUDeviceItem item, List<byte> message)
        {
            var timeCodeItem = TimeItems.FirstOrDefault(x => x.MidiIn == item.MidiIn);
            if (timeCodeItem == null)
            {
                // first time we get timecode for this device
                timeCodeItem = new TimeItem() { MidiIn = item.MidiIn };
                TimeItems.Add(timeCodeItem);
            }

            List<byte> arr = new();
            // Index 0 is the command byte and is skipped; reading backwards reverses the order, so
            // the last payload byte becomes the leftmost character.
            for (int i = message.Count - 1; i >= 1; i--)
            {
                // The same six-bit mask and space substitution as for single digits apply to each
                // byte.
                byte targ = (byte)(message[i] & 0x3F);
                if (targ < 0x20) targ = 0x20;
                arr.Add(targ);
            }

            // For example, the payload 0x10, 0x31, 0x32 produces arr 0x32, 0x31, two characters,
            // so they are written starting at index 8.
            var characters = Tools.GetASCIIString(arr);
            // The characters are right-aligned, so message[1] lands at position 9 as control 0x40
            // does. For example, a payload of 10 digits gives insertAt = 0.
            var insertAt = 10 - characters.Length;

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $@"MCUProtocolCtrl:ReceiveTimeCodeMultiple [{ID} insertAt({insertAt}) character({characters})]");

            timeCodeItem.TimeCode.SetTimeCode(insertAt, characters);
            TimeCodeChangedEvent?.Invoke(item.MidiIn);
        }

        public string Get_TimeCode_All(string midiIn)
        {
            var item = TimeItems.FirstOrDefault(x => x.MidiIn == midiIn);
            // An unknown port returns an empty string.
            if (item == null) return string.Empty;
            return item.TimeCode.GetAll();
        }

        public string Get_TimeCode_Group(string midiIn, int group)
        {
            var item = TimeItems.FirstOrDefault(x => x.MidiIn == midiIn);
            if (item == null) return string.Empty;
            // The group number is passed to MCUTimeCode.GetGroup without range checking here.
            return item.TimeCode.GetGroup(group);
        }


        /// <summary>
        /// Read the Assignment parameter (mutiple unicode symbols can be sent at once)
        /// </summary>
        private void ReceiveAssignment(string midiIn, List<byte> message)
        {
            // The first assignment message for a port creates its entry.
            var item = AssignmentItems.FirstOrDefault(x => x.MidiIn == midiIn);
            if (item == null)
            {
                // first time we get assignment for this device
                item = new AssignmentItem() { MidiIn = midiIn };
                AssignmentItems.Add(item);
            }

            List<byte> arr = new();
            // As with the time code, index 0 is skipped and the bytes are reversed; values below
            // 0x20 get bit 0x40 set, so 0x01 becomes 0x41.
            for (int i = message.Count - 1; i >= 1; i--)
            {
                arr.Add(message[i] < 0x20 ? (byte)(message[i] | 0x40) : message[i]);
            }
            string characters = Tools.GetASCIIString(arr);
            // The dot test reads the last byte of the message, which after the reversal is the
            // first character of the string.
            if ((message[message.Count - 1] & 0x40) == 0x40) characters += "."; // if message has a dot attached (only on last character)

            // Null is passed as the side argument because the whole string is supplied at once
            // instead of one side.
            item.Assignment.SetAssignment(null, characters);
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $@"MCUProtocolCtrl:ReceiveAssignment [{ID} characters({characters})]");
        }

        /// <summary>
        /// Gets (part of) the assignment
        /// </summary>
        private void ReceiveAssignment(string midiIn, int control, byte value) // Control = x4A,x4B, value = dig
        {
            var item = AssignmentItems.FirstOrDefault(x => x.MidiIn == midiIn);
            if (item == null)
            {
                // first time we get assignment for this device
                item = new AssignmentItem() { MidiIn = midiIn };
                AssignmentItems.Add(item);
            }

            // Control 75 is the left character and 74 is the right character.
            var isLeft = control == 75;

            // The same mapping as the multi-character path: values below 0x20 get bit 0x40 set,
            // and others pass through.
            byte target = value < 0x20 ? (byte)(value | 0x40) : value;
            var character = Tools.GetASCIIString(new List<byte>() { target });

            // Only the right character can gain a dot, for example value 0x41 on control 74 gives
            // "A.", while value 0x01 gives "A" with no dot.
            if (!isLeft && (value & 0x40) == 0x40) character += "."; // if message has a dot attached
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $@"MCUDevice:ReceiveAssignment [isLeft({isLeft}) character({character})]");

            item.Assignment.SetAssignment(isLeft, character);
        }
        public string Get_Assignment(string midiIn)
        {
            var item = AssignmentItems.FirstOrDefault(x => x.MidiIn == midiIn);
            // An unknown port returns an empty string; otherwise the stored line contains whatever
            // SetAssignment has built.
            if (item == null) return string.Empty;
            return item.Assignment.Line;
        }



        /// <summary>
        /// Swaps characters from both ends toward the middle; when the length is odd, the middle
        /// character is written onto itself.
        /// </summary>
        private string ReverseString(string str)
        {
            Char[] arr = new Char[str.Length];
            for (int i = 0, j = str.Length - 1; i <= j; i++, j--)
            {
                arr[i] = str[j];
                arr[j] = str[i];
            }
            return new String(arr);
        }

        private void Receive7SegmentDisplay(List<byte> message)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $@"MCUProtocolCtrl:Receive7SegmentDisplay [{ID} {Tools.GetHexString(message)}]");

        }

        private void ReceiveMetering(List<byte> message)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $@"MCUProtocolCtrl:ReceiveMetering [{ID} {Tools.GetHexString(message)}]");

        }
        /// <summary>
        /// Six constant bytes, each written as a number minus 64, followed by one byte that depends
        /// on the device number; for example, DeviceNr 2 gives 48 + 2 = 50.
        /// </summary>
        private List<byte> SerialNumber(MCUDeviceItem item)
        {
            List<byte> data = new List<byte>();
            data.Add(84 - 64);
            data.Add(82 - 64);
            data.Add(69 - 64);
            data.Add(86 - 64);
            data.Add(76 - 64);
            data.Add(73 - 64);
            data.Add((byte)(48+(item.DeviceNr)));
            return data;
        }
        private void SendHostConnectQuery(MCUDeviceItem item)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MCUProtocolCtrl:SendHostConnectQuery [" + ID + "]");
            // Host connect query: the header, command 0x01, the seven serial bytes, four fixed
            // challenge bytes, then 0xF7.
            List<byte> data = GetSysexHeader(item); 
            data.Add(0x01);
            data.AddRange(SerialNumber(item));
            // challenge 2 words
            data.Add(0x64); 
            data.Add(0x7A);
            data.Add(0x61);
            data.Add(0x41);
            data.Add(0xF7);
            
            SysExMessage sysExMessage = new SysExMessage(data, item.MidiIn, item.MidiOut);
            MidiController.Instance.Send_SysEx(ID, sysExMessage, new List<string>());
        }
        private void SendHostConnectConfirmation(MCUDeviceItem item)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MCUProtocolCtrl:SendHostConnectConfirmation [" + ID + "]");
            // The confirmation repeats the serial bytes after command 0x03 but does not include
            // the challenge bytes.
            List<byte> data = GetSysexHeader(item);
            data.Add(0x03);
            data.AddRange(SerialNumber(item));
            data.Add(0xF7);

            SysExMessage sysExMessage = new SysExMessage(data, item.MidiIn, item.MidiOut);
            MidiController.Instance.Send_SysEx(ID, sysExMessage, new List<string>());
        }

        /// <summary>
        /// Every reply is answered with a confirmation; the reply's payload is not inspected.
        /// </summary>
        private void ReceiveHostConnectReply(MCUDeviceItem item) // 0x02
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MCUProtocolCtrl:ReceiveHostConnectReply [" + ID + "]");
            SendHostConnectConfirmation(item);
        }
        private void ReceiveGoOffline(List<byte> message) // 0x0F
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "MCUProtocolCtrl:ReceiveGoOffline [" + ID + "]");
        }

        #endregion

        #region Delegates

        /// <summary>
        /// Track is the strip index 0 to 7; the two row strings come from GetLCDRow.
        /// </summary>
        public delegate void LCDChanged(string midiIn, int track, string upperRow, string lowerRow);
        /// <summary>
        /// Carries only the port name; handlers read the new value through Get_TimeCode_All or
        /// Get_TimeCode_Group.
        /// </summary>
        public delegate void TimeCodeChanged(string midiIn);

        #endregion

        #region IDisposable Support

        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls detach the handlers only once.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // Removes the handler references from MidiController so it no longer calls
                    // into this instance.
                    DetachFromMidiEvents();
                }

                disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            // Suppresses finalization for this object once disposal is done.
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Private classes

        /// <summary>
        /// Associates one port name with its LCD buffer; LCD is null until SaveLCDState assigns it.
        /// </summary>
        private class LCDItem
        {
            public string MidiIn { get; set; }
            public MCULCD LCD { get; set; }
        }

        /// <summary>
        /// Unlike LCDItem, the TimeCode buffer is created with the item, so a new entry can be
        /// written at once.
        /// </summary>
        private class TimeItem
        {
            public string MidiIn { get; set; }
            public MCUTimeCode TimeCode { get; set; } = new MCUTimeCode();
        }

        private class AssignmentItem
        {
            public string MidiIn { get; set; }
            public MCUAssignment Assignment { get; set; } = new MCUAssignment();
        }
        #endregion
    }
}
