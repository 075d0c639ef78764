/*
 * Covers timing and metering. MTC full and quarter frames become TimeMessage events and time
 * state, and MIDI clock pulses become a tempo. On an MCU connection, channel pressure turns into
 * per-track VU events with mute and a timeout. InterfaceContractResolver limits JSON output to one
 * interface. SendClock paces its pulses from a single stopwatch so sleep overshoot doesn't drift
 * the tempo.
 */
using System.Diagnostics;
using Midi.Messages;
using Newtonsoft.Json;
using RtMidi.Core.Enums;
using Xunit;
using Rt = RtMidi.Core.Messages;
using ClockType = RtMidi.Core.Messages.MidiClockMessage.eClockMessageType;

namespace Midi.Tests
{
    [Collection("Midi")]
    public class TimeVuAndJsonTests
    {
        private static Connection Connect(OtherEnd end)
        {
            var connection = new Connection("time", end.LibraryIn, end.LibraryOut);
            Wait.Connected(() => connection.IsConnected);
            return connection;
        }

        /// <summary>Clock pulses at the given tempo, timed from the start so delays do not add up.</summary>
        private static void SendClock(OtherEnd end, double bpm, int pulses)
        {
            // There are 24 pulses per quarter note, so at 120 bpm the gap is 60000 / 2880 ≈ 20.8
            // ms.
            double interval = 60000.0 / (24 * bpm);
            var clock = Stopwatch.StartNew();
            for (int i = 0; i < pulses; i++)
            {
                while (clock.Elapsed.TotalMilliseconds < i * interval) Thread.Sleep(1);
                end.Output.Send(new Rt.MidiClockMessage(ClockType.Clock));
            }
        }

        [Fact]
        public void FullFrameAndQuarterFramesGiveTheTime()
        {
            var end = new OtherEnd("mtc");
            using var connection = Connect(end);
            var times = new List<TimeMessage>();
            connection.TimeReceivedEvent += (m, chain) => times.Add(m);

            // Full-frame SysEx: the hour byte carries rate code 1 in bits 5 and 6 and hour 1 below
            // them, giving 1:02:03:04 with SMPTEtype 1.
            end.SendSysEx(0xF0, 0x7F, 0x7F, 0x01, 0x01, (1 << 5) | 1, 2, 3, 4, 0xF7);
            Assert.Equal((1, 2, 3, 4, 1), (times[0].Hour, times[0].Minute, times[0].Second, times[0].Frame, times[0].SMPTEtype));

            // Eight quarter frames send frame, seconds, minutes and hours as low then high
            // nibbles, e.g. 21 = 0x15 goes as 5 then 1; the last piece adds rate 3 above the hour
            // bit, read back as 30 fps.
            int[] pieces = { 21 & 0xF, 21 >> 4, 56 & 0xF, 56 >> 4, 34 & 0xF, 34 >> 4, 17 & 0xF, (17 >> 4) | (3 << 1) };
            for (int piece = 0; piece < 8; piece++)
                end.Output.Send(new Rt.MidiTimeCodeQuarterFrameMessage(piece, pieces[piece]));

            // The eight pieces together raise one event, not eight.
            Assert.Equal(2, times.Count);
            TimeCodeData time = connection.GetState_Time();
            Assert.Equal((17, 34, 56, 21, "30 fps"), (time.Hour, time.Minute, time.Second, time.Frame, time.SMPTE));
        }

        [Fact]
        public void MidiClockGivesTheTempo()
        {
            var end = new OtherEnd("clock");
            using var connection = Connect(end);
            var tempos = new List<int>();
            connection.BPMReceivedEvent += (m, chain) => tempos.Add(m.BPM);

            // 60 pulses at 120 bpm; the range allows for timer jitter, and the last event must
            // match the stored tempo.
            SendClock(end, 120, 60);

            Assert.InRange(connection.GetState_BPM(), 112, 128);
            Assert.Equal(connection.GetState_BPM(), tempos.Last());
        }

        [Fact]
        public void StartAndStopClearThePulseHistory()
        {
            var end = new OtherEnd("restart");
            using var connection = Connect(end);
            SendClock(end, 120, 60);

            // Stop and Start come between the runs, so the 60 bpm run must read near 60 without
            // the earlier 120 bpm pulses counting toward it.
            end.Output.Send(new Rt.MidiClockMessage(ClockType.Stop));
            end.Output.Send(new Rt.MidiClockMessage(ClockType.Start));
            SendClock(end, 60, 25);

            Assert.InRange(connection.GetState_BPM(), 56, 64);
        }

        [Fact]
        public void ChannelPressureGivesTheTracksLevelUntilTheTimeout()
        {
            var end = new OtherEnd("vu");
            // A 300 ms VU timeout keeps the wait for the fall to 0 short.
            using var mcu = Mcu.Connect(end, Mcu.NextDevice(), vuTimeout: 300);
            var levels = new List<(int, int, bool)>();
            mcu.VUReceivedEvent += vu => { lock (levels) levels.Add((vu.Track, vu.VUValue, vu.IsMuted)); };

            // 0x35 is level 5 on track 3; the identical second message raises no event.
            end.Output.Send(new Rt.ChannelPressureMessage((Channel)0, 0x35));
            end.Output.Send(new Rt.ChannelPressureMessage((Channel)0, 0x35));
            // Key 16 + 3 lights the mute of track 3: the level event is repeated with IsMuted
            // true, then with false on note off.
            end.Output.Send(new Rt.NoteOnMessage((Channel)0, (Key)(16 + 3), 127));
            end.Output.Send(new Rt.NoteOffMessage((Channel)0, (Key)(16 + 3), 0));
            lock (levels) Assert.Equal(new[] { (3, 5, false), (3, 5, true), (3, 5, false) }, levels);

            // After the timeout, a fourth event drops track 3 to level 0.
            Assert.True(Wait.Until(() => { lock (levels) return levels.Count == 4; }));
            Assert.Equal((3, 0, false), levels[3]);

            // Muting track 6, which had no level, reports level 0.
            end.Output.Send(new Rt.NoteOnMessage((Channel)0, (Key)(16 + 6), 127));
            lock (levels) Assert.Equal((6, 0, true), levels[4]);
        }

        public interface INamed { string Name { get; } }
        public interface IAged { int Age { get; } }

        public class Person : INamed, IAged
        {
            public string Name { get; set; }
            public int Age { get; set; }
            public string Secret { get; set; }
        }

        public class Other
        {
            [JsonIgnore]
            public int Hidden { get; set; }
        }

        [Fact]
        public void ContractResolverWritesTheFirstListedInterfaceOnly()
        {
            var settings = new JsonSerializerSettings { ContractResolver = new InterfaceContractResolver(typeof(IAged), typeof(INamed)) };

            // Person implements both interfaces, but only Age, from IAged, the first listed, is
            // written; Secret belongs to neither interface and is left out.
            Assert.Equal("{\"Age\":3}", JsonConvert.SerializeObject(new Person { Name = "a", Age = 3, Secret = "s" }, settings));
            // Other implements neither interface, and its Hidden property is expected in the
            // output even though it carries JsonIgnore.
            Assert.Equal("{\"Hidden\":1}", JsonConvert.SerializeObject(new Other { Hidden = 1 }, settings));
        }
    }
}
