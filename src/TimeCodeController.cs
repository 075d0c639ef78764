/*
 * Keeps one shared TimeCodeData per MIDI input port name and routes incoming timing messages to
 * it: full time code bytes, quarter-frame pieces and clock pulses. The single instance is created
 * lazily behind a lock. Each Receive method first finds or creates the port's record, then lets
 * that record update itself and passes back whether it reports a change.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BarRaider.SdTools;
using RtMidi.Core.Enums;

namespace Midi
{
    public class TimeCodeController
    {
        private static object instanceLock = new object();
        private static TimeCodeController instance ;

        public static TimeCodeController Instance
        {
            get
            {
                // Every read takes the lock, so two threads can't each build an instance on first
                // use.
                lock (instanceLock)
                {
                    if (instance == null) instance = new TimeCodeController();
                }
                return instance;
            }
        }

        /// <summary>
        /// Locked while it is searched or added to, since ports call in on their own threads.
        /// </summary>
        public List<TimeCodeData> times = new List<TimeCodeData>();

        /// <summary>
        /// Get the data acording to the port (the Midi in port)
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        public TimeCodeData GetTimeData(string port)
        {
            lock (times)
            {
                // The port string has to match exactly. A port seen for the first time gets a new
                // record with zero fields, so this method never adds a second record for the same
                // port.
                var d = times.Where(x => x.Port == port).FirstOrDefault();
                if (d == null)
                {
                    d = new TimeCodeData()
                    {
                        Port = port
                    };
                    times.Add(d);
                }
                return d;
            }
        }

        internal void ReceiveFullTimeCode(string port, byte[] data)
        {
            var d = GetTimeData(port);
            d.FullTimeCodeReceived(data);
        }

        internal bool ReceiveQuarterFrame(string port, RtMidi.Core.Messages.MidiTimeCodeQuarterFrameMessage msg)
        {
            var d = GetTimeData(port);
            // Returns true only for quarter-frame piece type 7, once per cycle of pieces.
            return d.QuarterFrameReceived(msg);
        }

        internal bool ReceiveMidiClock(string port, RtMidi.Core.Messages.MidiClockMessage msg)
        {
            var d = GetTimeData(port);
            // Returns true only when a recalculation changed the rounded BPM.
            return d.MidiClockReceived(msg);
        }
    }
}
