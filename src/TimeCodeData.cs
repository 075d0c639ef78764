/*
 * Tracks timing for one MIDI input port: an SMPTE position built from full time code messages or
 * quarter-frame pieces, and a tempo estimated from MIDI clock pulses. Pulse timestamps go into a
 * rolling list. BPM is recomputed from their mean spacing at most once per display period, and the
 * list restarts after a long gap or any non-clock message. The Boolean results tell the caller
 * whether something worth showing changed.
 */
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Midi
{
    public class TimeCodeData
    {
        const double DisplayPeriod = 200;
        /// <summary>
        /// Older pulses are dropped from the front, so the estimate spans at most 49 intervals.
        /// </summary>
        const int savedPulses = 50;
        /// <summary>
        /// After a gap this long in milliseconds, counting starts over, so a pause does not stretch
        /// the measured spacing.
        /// </summary>
        const double ResetTime = 500 + 10;

        public string Port { get; set; }

        public int Hour { get; set; }               // from 00 to 24
        public int Minute { get; set; }             // from 00 to 59
        public int Second { get; set; }             // from 00 to 59
        public int Frame { get; set; }              // 00-23, 00-24, 00-29 for 24, 25 and 30 respectively
        public int SMPTEtype { get; set; }          // 0: 24, 1: 25, 2: 30dropped, 3: 30 non-dropped
        public int BPM { get; set; }
        
        private DateTime LatestClockReceivedAt = DateTime.MinValue;
        private DateTime LastDisplayAt = DateTime.MinValue;

        private List<PulseData> Pulses = new List<PulseData>();

        private bool StartStopUsed = false;

        public string SMPTE
        {
            get
            {
                // The parsers here only ever produce codes 0 to 3; any other value set from
                // outside shows as unknown.
                switch (SMPTEtype)
                {
                    case 0:
                        return "24 fps";
                    case 1:
                        return "25 fps";
                    case 2:
                        return "30 fps(df)";
                    case 3:
                        return "30 fps";
                    default:
                        return "?? fps";
                }
            }
        }

        public bool MidiClockReceived(RtMidi.Core.Messages.MidiClockMessage msg)
        {
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"TimeCodeData:MidiClockReceived [Received {Enum.GetName(typeof(RtMidi.Core.Messages.MidiClockMessage.eClockMessageType), msg.ClockMessageType)}, port ({Port}) ]");

            // A start, stop or other non-clock message empties the list, then still goes through
            // the display check below.
            if (msg.ClockMessageType != RtMidi.Core.Messages.MidiClockMessage.eClockMessageType.Clock)
            {
                StartStopUsed = true;                                           // Set the flag as when used, in the calculation for the BPM we will ignore the start message

                Pulses = new List<PulseData>();
            }
            else
            {
                // The very first clock also lands here, because LatestClockReceivedAt starts at
                // DateTime.MinValue. It seeds a fresh list and reports no change.
                if (DateTime.Now > LatestClockReceivedAt.AddMilliseconds(ResetTime))  // since last received greater than resettime?
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"TimeCodeData:MidiClockReceived [Count reset, port ({Port})]");
                    Pulses = new List<PulseData>();
                    Pulses.Add(new PulseData() { ReceivedAt = DateTime.Now, ClockMessageType = msg.ClockMessageType });
                    LatestClockReceivedAt = DateTime.Now;
                    return false;
                }
            }

            if (DateTime.Now > LastDisplayAt.AddMilliseconds(DisplayPeriod))
            {
                int nextBPM = BPM;
                // More than 12 pulses are needed; until then BPM keeps its previous value.
                if (Pulses.Count > 12)
                {
                    // we want to ignore start and stop
                    var pulses = Pulses.Where(x => x.ClockMessageType == RtMidi.Core.Messages.MidiClockMessage.eClockMessageType.Clock).ToList();          // get count of clock signals only

                    int totalCount = Math.Max(1, (pulses.Count - 1));  // nr of CLOCKS received over the holding period, ignore start & stop, excluded must be the first
                    // Fifty clock pulses spanning 1225 ms give 49 intervals of 25 ms, so 600 ms
                    // per beat and 100 BPM.
                    double mean = (pulses[pulses.Count - 1].ReceivedAt - pulses[0].ReceivedAt).TotalMilliseconds / totalCount;

                    // BPM, guard against division by zero
                    if (mean != 0)
                    {
                        // For example, a 20.83 ms interval gives 500 ms per beat, and 60000/500
                        // gives 120 BPM.
                        double msPerBeat = 24 * mean;
                        // MIDI clock runs 24 pulses per beat. Math.Round rounds an exact .5 to the
                        // even neighbour.
                        nextBPM = Convert.ToInt32(Math.Round(1000 * 60.0 / msPerBeat));
                    }
                    
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"TimeCodeData:MidiClockReceived [BPM calculated totalCount=({totalCount}), mean=({mean}), BPM=({nextBPM}), port ({Port})]");
                }

                // The pulse that triggered this step is added afterwards, so it only counts toward
                // the next estimate.
                LatestClockReceivedAt = DateTime.Now;
                LastDisplayAt = DateTime.Now;
                Pulses.Add(new PulseData() { ReceivedAt = DateTime.Now, ClockMessageType = msg.ClockMessageType });
                while (Pulses.Count > savedPulses) Pulses.RemoveAt(0);       // save max of 50 pulses.

                bool changed = !(nextBPM == BPM);                   // did we change anything, if not no need to display this
                BPM = nextBPM;
                return changed;
            }
            else
            {
                Pulses.Add(new PulseData() { ReceivedAt = DateTime.Now, ClockMessageType = msg.ClockMessageType });
                LatestClockReceivedAt = DateTime.Now;
                return false;
            }
        }

        /// <summary>
        /// Needs at least eight bytes. Byte 4 holds the rate code in bits 5–6 and the hour in its
        /// low five bits, and bytes 5 to 7 hold minute, second and frame; byte 4 = 0x61 gives rate
        /// code 3 and hour 1.
        /// </summary>
        public void FullTimeCodeReceived(byte[] data)
        {
            //data(f0 7f 7f 01 01 SMPTEtype-hh mm ss ff f7)
            SMPTEtype = (data[4] & 0b01100000) >> 5;
            Hour = data[4] & 0b00011111;
            Minute = data[5];
            Second = data[6];
            Frame = data[7];

            if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"TimeCodeData:FullTimeCodeReceived [Port:'{Port}' {Hour:D2}:{Minute:D2}:{Second:D2}.{Frame:D2} - {SMPTE}]");
        }

        public bool QuarterFrameReceived(RtMidi.Core.Messages.MidiTimeCodeQuarterFrameMessage msg)
        {
            // Each piece carries one nibble in msg.Values. Even types set a field's low nibble and
            // odd types its high nibble, keeping the other half; Frame 16 with a type 0 piece of 5
            // becomes (16 & 0b01110000) | 5 = 21.
            switch (msg.MessageType)
            {
                case 0: Frame = (Frame & 0b01110000) | msg.Values;
                   break;
                case 1: Frame = (Frame & 0b00001111) | (msg.Values << 4);
                    break;
                case 2: Second = (Second & 0b01110000) | msg.Values;
                    break;
                case 3: Second = (Second & 0b00001111) | (msg.Values << 4);
                    break;
                case 4: Minute = (Minute & 0b01110000) | msg.Values;
                    break;
                case 5: Minute = (Minute & 0b00001111) | (msg.Values << 4);
                    break;
                case 6: Hour = (Hour & 0b01110000) | msg.Values;
                    break;
                // The last piece holds the rate code in bits 1–2 and hour bit 4 in bit 0; Values 7
                // gives code 3 and sets hour bit 4 (adds 16). It alone returns true.
                case 7: SMPTEtype = (msg.Values & 0b00000110) >> 1;
                        Hour = (Hour & 0b00001111) | ((msg.Values & 0b0000001) << 4);
                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"TimeCodeData:QuarterFrameReceived [{Hour:D2}:{Minute:D2}:{Second:D2}.{Frame:D2} - {SMPTE}]");
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Two zero-padded lines, hour.minute and second.frame; 1:02:03 frame 4 gives 01.02 and
        /// 03.04.
        /// </summary>
        public string ToStringAll()
        {
            return $"{Hour:D2}.{Minute:D2}\n{Second:D2}.{Frame:D2}";
        }
    }

    /// <summary>
    /// Each clock timestamp keeps its message type, so start and stop can be filtered out of the
    /// BPM estimate.
    /// </summary>
    class PulseData
    {
        public DateTime ReceivedAt { get; set; }
        public RtMidi.Core.Messages.MidiClockMessage.eClockMessageType ClockMessageType { get; set; }
    }

    class DiffData
    {
        public int Count { get; set; }
        public double diff { get; set; }
    }
}
