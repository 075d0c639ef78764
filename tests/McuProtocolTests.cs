/*
 * Tests the MCU device registry in MCUDeviceController and the protocol handling of MCUConnection.
 * The registry tests cover which ports a device number is attached to, which port changes get
 * reported, and how next and previous follow the device order. The protocol tests cover the SysEx
 * host-connection query and replies, and the LCD, time-code and assignment displays. Those
 * displays are read back both from the connection and from MCUProtocolController by input port.
 * Each test takes its own device number and GUID or prefix port names, since the singletons
 * persist across tests.
 */
using RtMidi.Core;
using RtMidi.Core.Enums;
using Xunit;
using Rt = RtMidi.Core.Messages;

namespace Midi.Tests
{
    [Collection("Midi")]
    public class McuProtocolTests
    {
        /// <summary>
        /// Fixed bytes that the expected handshake messages carry after the command code; only
        /// equality with what is heard matters here.
        /// </summary>
        private static readonly byte[] Serial = { 0x14, 0x12, 0x05, 0x16, 0x0C, 0x09 };
        private static readonly byte[] Challenge = { 0x64, 0x7A, 0x61, 0x41 };

        /// <summary>
        /// Flattens parts into one array: a byte array as is, a string as one byte per char,
        /// anything else through Convert.ToByte, so Bytes(0xF0, "Ab") gives F0 41 62.
        /// </summary>
        private static byte[] Bytes(params object[] parts) =>
            parts.SelectMany(p => p is byte[] b ? b : p is string s ? s.Select(c => (byte)c) : new[] { Convert.ToByte(p) }).ToArray();

        [Fact]
        public void DevicesAreAddedAndTheirPortChangesReported()
        {
            int device = Mcu.NextDevice();
            string name = Guid.NewGuid().ToString();
            var changes = new List<(int, string, string)>();
            // The handler is taken off in finally because the controller is shared and would
            // otherwise keep collecting changes from later tests.
            MCUDeviceController.MCUPortChanged handler = (nr, midiIn, midiOut) => changes.Add((nr, midiIn, midiOut));
            MCUDeviceController.Instance.MCUPortChangedEvent += handler;
            try
            {
                using var first = new MCUConnection("first", device, "a in " + name, "a out " + name, 3000, Mcu.Extenders(), false);
                // Attaching again with the same device and ports reports no change, and the
                // extender list passed in marks the device as an extender.
                using var extender = new MCUConnection("extender", device, "a in " + name, "a out " + name, 3000, Mcu.Extenders(device), false);
                Assert.Equal(device, first.DeviceNr);
                Assert.True(MCUDeviceController.Instance.GetMCUDevice(device).IsExtender);
                Assert.Empty(changes);

                // Changing only the input port reports one change carrying the new input and the
                // unchanged output, and the old input no longer counts as an MCU port.
                using var moved = new MCUConnection("moved", device, "b in " + name, "a out " + name, 3000, Mcu.Extenders(device), false);

                Assert.Equal((device, "b in " + name, "a out " + name), changes.Single());
                Assert.Equal(device, MCUDeviceController.Instance.GetDeviceForInPort("b in " + name));
                Assert.Equal(device, MCUDeviceController.Instance.GetDeviceForPort("a out " + name).DeviceNr);
                Assert.False(MCUDeviceController.Instance.IsMCUDevice("a in " + name));
            }
            finally
            {
                MCUDeviceController.Instance.MCUPortChangedEvent -= handler;
            }
        }

        [Fact]
        public void DeviceOrderSkipsGapsAndEndsAtBothSides()
        {
            // Mcu.Main is read before the others are attached; the last assertion expects the main
            // device to be number 1.
            _ = Mcu.Main;
            int left = Mcu.NextDevice(), middle = Mcu.NextDevice(), right = Mcu.NextDevice();
            string name = Guid.NewGuid().ToString();
            foreach (int nr in new[] { left, middle, right })
                MCUDeviceController.Instance.AttachToMCUPorts(nr, $"{nr} in {name}", $"{nr} out {name}", nr == middle);
            // 999 is in the order but never attached, so the next device after left skips it to
            // middle, and both ends of the list give null.
            MCUDeviceController.Instance.SetDeviceOrder(new List<int> { left, 999, middle, right });

            Assert.Equal(middle, MCUDeviceController.Instance.GetNextMCUDevice(left).DeviceNr);
            Assert.Equal(left, MCUDeviceController.Instance.GetPreviousMCUDevice(middle).DeviceNr);
            Assert.Null(MCUDeviceController.Instance.GetNextMCUDevice(right));
            Assert.Null(MCUDeviceController.Instance.GetPreviousMCUDevice(left));
            Assert.Equal(1, MCUDeviceController.Instance.GetMainDevice().DeviceNr);
        }

        [Fact]
        public void HostConnectionQueryIsSentOnceBothPortsConnect()
        {
            var end = new OtherEnd("handshake");
            int device = Mcu.NextDevice();
            // The output port is unplugged first, so the connection starts with only its input,
            // and plugging the output later must trigger the query.
            MidiDeviceManager.Default.RemoveVirtualPort(end.LibraryOut);
            using var mcu = new MCUConnection("handshake", device, end.LibraryIn, end.LibraryOut, 3000, Mcu.Extenders(), false);
            Assert.True(Wait.Until(() => mcu.IsInPortConnected));
            Assert.False(mcu.IsOutPortConnected);
            var reports = new List<(string, bool, bool)>();
            mcu.MidiPorts_StateChangedEvent += (port, isInput, exists) => { lock (reports) reports.Add((port, isInput, exists)); };

            MidiDeviceManager.Default.AddVirtualPort(end.LibraryOut);

            Assert.True(Wait.Until(() => end.HeardSysEx.Count > 0));
            lock (reports) Assert.Contains((end.LibraryOut, false, true), reports);
            // The pause lets any repeated query arrive, so Assert.Single proves it was sent just
            // once.
            Thread.Sleep(100);
            // Expected query: header 00 00 66 14, code 01, the serial, then '0' plus the device
            // number, then the challenge.
            Assert.Equal(Bytes(0x00, 0x00, 0x66, 0x14, 0x01, Serial, 48 + device, Challenge), Assert.Single(end.HeardSysEx));
        }

        [Fact]
        public void ExtenderRequestsAreAnsweredWithTheExtenderHeader()
        {
            var end = new OtherEnd("extender");
            int device = Mcu.NextDevice();
            using var mcu = new MCUConnection("extender", device, end.LibraryIn, end.LibraryOut, 3000, Mcu.Extenders(device), false);
            Assert.True(Wait.Until(() => end.HeardSysEx.Count == 1));
            // The extender header ends in 0x15 where the main unit's ends in 0x14.
            byte[] header = { 0x00, 0x00, 0x66, 0x15 };
            byte[] query = Bytes(header, 0x01, Serial, 48 + device, Challenge);
            end.Forget();

            // After Forget, the four requests get four replies in order: 0x00 gets the query
            // again, 0x02 gets 0x03 with the serial and device digit, 0x13 gets 0x14 with the
            // bytes shown, and 0x1A gets 0x1B.
            end.SendSysEx(Bytes(0xF0, header, 0x00, 0xF7));
            end.SendSysEx(Bytes(0xF0, header, 0x02, Serial, 48 + device, 0xF7));
            end.SendSysEx(Bytes(0xF0, header, 0x13, 0x00, 0xF7));
            end.SendSysEx(Bytes(0xF0, header, 0x1A, 0x00, 0xF7));

            Assert.Equal(new[] { query, Bytes(header, 0x03, Serial, 48 + device), Bytes(header, 0x14, 0x13, 0x04, 0x31, 0x2E, 0x31), Bytes(header, 0x1B) },
                end.HeardSysEx);
        }

        [Fact]
        public void LcdSysExFillsStripsAndReportsOnlyChangedOnes()
        {
            var end = new OtherEnd("lcd");
            using var mcu = Mcu.Connect(end, Mcu.NextDevice());
            var changed = new List<(int, string, string)>();
            mcu.LCDReceivedEvent += (strip, upper, lower) => changed.Add((strip, upper, lower));

            // Code 0x12 writes from the offset given; strips are seven characters wide, so "Track1
            // Track2 " fills strips 0 and 1 of the upper row, and strip 1 is reported with a blank
            // lower row.
            end.SendSysEx(Bytes(0xF0, 0x00, 0x00, 0x66, 0x14, 0x12, 0, "Track1 Track2 ", 0xF7));
            Assert.Equal((1, "Track2 ", "       "), changed[1]);
            changed.Clear();
            end.SendSysEx(Bytes(0xF0, 0x00, 0x00, 0x66, 0x14, 0x12, 0, "Track1 ", 0xF7));
            // Rewriting strip 0 with the same text reports nothing; offset 63 is 56 plus 7, strip
            // 1 of the lower row, so only strip 1 is reported.
            end.SendSysEx(Bytes(0xF0, 0x00, 0x00, 0x66, 0x14, 0x12, 63, "Lower2 ", 0xF7));

            Assert.Equal((1, "Track2 ", "Lower2 "), Assert.Single(changed));
            // GetLCDStrip joins the upper and lower rows with Environment.NewLine.
            Assert.Equal("Track2 " + Environment.NewLine + "Lower2 ", mcu.GetLCDStrip(1));
            Assert.Equal("Lower2 ", mcu.GetLCDRow(1, "Lower"));
        }

        [Fact]
        public void TimeCodeByControlChangeReadsTheSameThroughBothClasses()
        {
            var end = new OtherEnd("time cc");
            using var mcu = Mcu.Connect(end, Mcu.NextDevice());
            int times = 0;
            mcu.TimeReceivedEvent += () => times++;

            for (int i = 0; i < 10; i++)
                end.Output.Send(new Rt.ControlChangeMessage((Channel)0, 0x49 - i, "1234567890"[i]));

            string expected = "123.45" + Environment.NewLine + "67.890";
            Assert.Equal(expected, mcu.GetTimeCodeAll());
            Assert.Equal(expected, MCUProtocolController.Instance.Get_TimeCode_All(end.LibraryIn));
            Assert.Equal("890", MCUProtocolController.Instance.Get_TimeCode_Group(end.LibraryIn, 4));
            Assert.Equal(10, times);
        }

        [Fact]
        public void TimeCodeBySysExIsRightAlignedWithTheFirstPayloadByteRightmost()
        {
            var end = new OtherEnd("time sysex");
            using var mcu = Mcu.Connect(end, Mcu.NextDevice());

            // The payload's first byte lands rightmost, so "0987654321" reads 1234567890; the
            // shorter "54" then overwrites only the two rightmost digits, turning group 4 from 890
            // into 845.
            end.SendSysEx(Bytes(0xF0, 0x00, 0x00, 0x66, 0x14, 0x10, "0987654321", 0xF7));
            Assert.Equal("123.45" + Environment.NewLine + "67.890", MCUProtocolController.Instance.Get_TimeCode_All(end.LibraryIn));

            end.SendSysEx(Bytes(0xF0, 0x00, 0x00, 0x66, 0x14, 0x10, "54", 0xF7));
            Assert.Equal("845", MCUProtocolController.Instance.Get_TimeCode_Group(end.LibraryIn, 4));
        }

        [Fact]
        public void AssignmentByControlChangeAndBySysEx()
        {
            var end = new OtherEnd("assignment");
            using var mcu = Mcu.Connect(end, Mcu.NextDevice());
            var shown = new List<string>();
            mcu.AssignmentReceivedEvent += shown.Add;

            // Control 0x4B fills the left character and leaves the right blank; 0x4A then fills
            // the right, and each raises the event with the whole display.
            end.Output.Send(new Rt.ControlChangeMessage((Channel)0, 0x4B, 0x01));
            end.Output.Send(new Rt.ControlChangeMessage((Channel)0, 0x4A, 0x72));

            Assert.Equal(new[] { "A ", "Ar." }, shown);
            Assert.Equal("Ar.", mcu.GetAssignment());
            Assert.Equal("Ar.", MCUProtocolController.Instance.Get_Assignment(end.LibraryIn));

            // SysEx code 0x11 sets the same display, read back through the input port as "P2".
            end.SendSysEx(Bytes(0xF0, 0x00, 0x00, 0x66, 0x14, 0x11, "2", 0x10, 0xF7));
            Assert.Equal("P2", MCUProtocolController.Instance.Get_Assignment(end.LibraryIn));
        }
    }
}
