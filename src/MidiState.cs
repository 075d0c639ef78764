/*
 * Keeps a MIDI message and its event time beside the previous message and time.
 */
using Midi.Messages;

namespace Midi
{
    public class MidiState
    {
        public IMessage Message { get; set; }
        public IMessage PreviousMessage { get; set; }
        /// <summary>
        /// Both times start at DateTime.MinValue.
        /// </summary>
        public DateTime EventTime { get; set;} = DateTime.MinValue;
        public DateTime PreviousEventTime {  get; set; } = DateTime.MinValue;

        /// <summary>
        /// Joins the message's own text and the event time with a comma.
        /// </summary>
        public override string ToString()
        {
            return $"{Message},{EventTime}";
        }
    }
}
