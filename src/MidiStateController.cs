/*
 * Keeps the latest MIDI message for each distinct control, note, program or pressure target, so
 * callers can ask what value a given port, channel and control currently holds. Incoming and
 * outgoing messages, except SysEx, go through SaveMidiState, which under stateLock updates the
 * matching entry or appends a new one, keeps the prior message when the value changed, and sets a
 * dirty flag. When saving is on, a background thread wakes every SavePeriod seconds and, if the
 * flag is set, writes all entries to filePath as a JSON array. RestoreSavedState reads that file
 * back and drops entries older than maxAge hours. The GetState methods read the list under the
 * same lock, and control numbers above 127 are read as a coarse/fine pair combined as coarse*128 +
 * fine.
 */
using BarRaider.SdTools;
using Midi.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Midi
	{
	public class MidiStateController : IDisposable
		{
		private static MidiStateController instance = null;

		/// <summary>
		/// One entry per distinct message identity, as decided by FindState. It is read and written
		/// under stateLock, and DoRestore replaces the whole list.
		/// </summary>
		private List<MidiState> MidiStates = new List<MidiState>();
		private bool SaveState = false;
		/// <summary>
		/// Seconds between save checks. The save loop reads it again on each pass, so a new
		/// interval takes effect after the current wait ends.
		/// </summary>
		private int SavePeriod = 60;
		private string filePath = null;
		/// <summary>
		/// Age limit in hours, applied only when restoring. A saved entry whose EventTime plus this
		/// many hours is not later than now is dropped.
		/// </summary>
		private int maxAge = 24;
		private Thread SaveThread = null;
		private object stateLock = new object();
		/// <summary>
		/// Cancelling this token wakes the save loop at once and makes it exit. A fresh source is
		/// created for every new loop.
		/// </summary>
		public CancellationTokenSource saveThreadToken = null;
		/// <summary>
		/// Set by SaveMidiState and cleared by the save loop before each write, so periods with no
		/// new messages cause no file write.
		/// </summary>
		private bool statechanged = false;

		public MidiStateController()
			{

			}

		private static object instanceLock = new object();

		/// <summary>
		/// Created on first access under instanceLock, so concurrent first calls still get one
		/// shared object. The public constructor can still create other, independent controllers.
		/// </summary>
		public static MidiStateController Instance
			{
			get
				{
				lock (instanceLock)
					{
					if (instance == null)
						{
						instance = new MidiStateController();
						}
					}

				return instance;
				}
			}


		/// <summary>
		/// Stores the settings, then restarts or stops the save loop. Calling it again with
		/// saveState true cancels the running loop before starting a new one. It does not restore
		/// anything, so RestoreSavedState must be called separately to load earlier state.
		/// </summary>
		public void SetSaveState(bool saveState, string path, int interval = 60, int _maxAge = 24)
			{
			SaveState = saveState;
			SavePeriod = interval;
			filePath = path;
			maxAge = _maxAge;
			if (saveState)
				StartSaveThread();
			else
				DisposeSaveThread();
			if (MyLogger.ShouldILog)
				{
				MyLogger.Log(TracingLevel.INFO, $"MidiStateCtrl:SetSaveState [Save state set: SaveState=({SaveState}), SavePeriod=({SavePeriod}), maxAge=({maxAge}), filePath=({filePath})]");

				}
			}

		/// <summary>
		/// If the file is missing, empty or fails to parse, the in-memory list is left as it was.
		/// </summary>
		public void RestoreSavedState(string path)
			{
			filePath = path;
			DoRestore();
			}

		private void DisposeSaveThread()
			{
			saveThreadToken?.Cancel();
			}

		/// <summary>
		/// The old loop is cancelled first, so only the newest loop keeps running. The cancelled
		/// loop sees its token signalled and returns at its next check.
		/// </summary>
		private void StartSaveThread()
			{
			DisposeSaveThread();
			saveThreadToken = new CancellationTokenSource();
			SaveThread = new Thread(new ParameterizedThreadStart(SaveHandler));
			SaveThread.Start(saveThreadToken.Token);
			}

		/// <summary>
		/// The token arrives as object because of ParameterizedThreadStart and is unboxed back to a
		/// CancellationToken.
		/// </summary>
		private void SaveHandler(object token)
			{
			try
				{
				var cancelToken = (CancellationToken)token;
				while (true)
					{
					// Waits for the full period, or returns early when the token is cancelled. The
					// check below then tells the two apart.
					WaitHandle.WaitAny(new[] { cancelToken.WaitHandle }, TimeSpan.FromSeconds(SavePeriod));

					if (cancelToken.IsCancellationRequested)
						return;

					// The file is written only if a message was stored since the last save. An
					// idle period causes no write. The flag is cleared before the save, so a
					// message stored during it is written next time.
					if (statechanged)
						{
						statechanged = false;
						DoSave();
						}
					}
				}
			catch (Exception ex)
				{
				if (MyLogger.ShouldILog)
					{
					MyLogger.Log(TracingLevel.INFO, $"MidiStateCtrl:SaveHandler [Exception: {ex}]");
					}
				}
			}

		/// <summary>
		/// Writes the whole list, not only the changes, and overwrites the file each time. A
		/// missing folder is created first. Errors are logged and swallowed, so a failed write is
		/// retried only after the next stored message sets the flag again.
		/// </summary>
		private void DoSave()
			{
			try
				{
				if (string.IsNullOrWhiteSpace(filePath))
					return;

				var folder = Path.GetDirectoryName(filePath);
				if (!Directory.Exists(folder))
					{
					Directory.CreateDirectory(folder);
					if (MyLogger.ShouldILog)
						{
						MyLogger.Log(TracingLevel.INFO, $"MidiStateCtrl:DoSave [Folder '{folder}' created]");
						}
					}

				StringBuilder builder = new StringBuilder();

				// The array is built by hand. Each entry is followed by a comma, and the trailing
				// comma is removed afterwards. For two entries, "[{a},{b},]" becomes "[{a},{b}]",
				// and with no entries the result is "[]".
				builder.Append("[");

				lock (stateLock)
					{
					foreach (var state in MidiStates)
						{
						var json = GetJson(state);
						// GetJson returns an empty string for message types it does not handle,
						// such as SysEx, so those entries are left out of the file.
						if (!string.IsNullOrEmpty(json))
							builder.Append(json).Append(",");
						}
					}
				builder.Append("]");

				var output = builder.ToString().Replace(",]", "]");
				using (StreamWriter outputfile = File.CreateText(filePath))
					{
					outputfile.Write(output);
					if (MyLogger.ShouldILogLevel2)
						{
						MyLogger.Log(TracingLevel.INFO, $"MidiStateCtrl:DoSave [Midi state saved]");
						}
					}
				}
			catch (Exception ex)
				{
				if (MyLogger.ShouldILog)
					{
					MyLogger.Log(TracingLevel.INFO, $"MidiStateCtrl:DoSave [Exception: {ex}]");
					}
				}
			}

		/// <summary>
		/// Produces one object whose single message property is named after the concrete type,
		/// followed by EventTime. DecipherJson relies on that property name to pick the type to
		/// rebuild.
		/// </summary>
		internal string GetJson(MidiState state)
			{
			StringBuilder builder = new StringBuilder();

			builder.Append("{");
			if (state.Message is ControlChangeMessage)
				{
				builder.Append("\"ControlChangeMessage\":").Append(JsonConvert.SerializeObject(state.Message)).Append(",");
				}
			else if (state.Message is ChannelPressureMessage)
				{
				builder.Append("\"ChannelPressureMessage\":").Append(JsonConvert.SerializeObject(state.Message)).Append(",");
				}
			else if (state.Message is NoteOnMessage)
				{
				builder.Append("\"NoteOnMessage\":").Append(JsonConvert.SerializeObject(state.Message)).Append(",");
				}
			else if (state.Message is NoteOffMessage)
				{
				builder.Append("\"NoteOffMessage\":").Append(JsonConvert.SerializeObject(state.Message)).Append(",");
				}
			else if (state.Message is NRPNMessage)
				{
				builder.Append("\"NRPNMessage\":").Append(JsonConvert.SerializeObject(state.Message)).Append(",");
				}
			else if (state.Message is PitchBendMessage)
				{
				builder.Append("\"PitchBendMessage\":").Append(JsonConvert.SerializeObject(state.Message)).Append(",");
				}
			else if (state.Message is PolyphonicKeyPressureMessage)
				{
				builder.Append("\"PolyphonicKeyPressureMessage\":").Append(JsonConvert.SerializeObject(state.Message)).Append(",");
				}
			else if (state.Message is ProgramChangeMessage)
				{
				builder.Append("\"ProgramChangeMessage\":").Append(JsonConvert.SerializeObject(state.Message)).Append(",");
				}
			else
				return string.Empty;

			// The "O" round-trip format keeps the full timestamp precision, which the maxAge check
			// and the newest-first ordering both use after a restore.
			builder.Append("\"EventTime\":").Append('"').Append(state.EventTime.ToString("O")).Append('"');
			builder.Append("}");

			return builder.ToString();
			}

		/// <summary>
		/// Returns false as soon as any entry throws while being read. The caller then keeps its
		/// current list, and none of the entries from this file are used.
		/// </summary>
		private bool DecipherJson(string jsontext, out List<MidiState> midiStates)
			{
			midiStates = new List<MidiState>();
			var parsed = JToken.Parse(jsontext).ToList();
			if (MyLogger.ShouldILog)
				{
				MyLogger.Log(TracingLevel.INFO, $"MidiStateCtrl:DecipherJson [Midi state item count={parsed.Count}]");
				}
			foreach (JObject child in parsed)
				{
				try
					{
					// This first pass fills EventTime and the other MidiState fields. The message
					// property is then set from whichever known type name appears among the
					// object's properties.
					var ms = child.ToObject<MidiState>();
					// Example: with maxAge 24, an entry stamped 30 hours ago is skipped, while one
					// stamped 2 hours ago is kept.
					if (ms.EventTime.AddHours(maxAge) > DateTime.Now)
						{
						foreach (var child2 in child.Children())
							{
							var prop = (JProperty)child2;
							if (prop.Name == "NoteOnMessage")
								{
								ms.Message = prop.Value.ToObject<NoteOnMessage>();
								}
							else if (prop.Name == "NoteOffMessage")
								{
								ms.Message = prop.Value.ToObject<NoteOffMessage>();
								}
							else if (prop.Name == "ControlChangeMessage")
								{
								ms.Message = prop.Value.ToObject<ControlChangeMessage>();
								}
							else if (prop.Name == "ChannelPressureMessage")
								{
								ms.Message = prop.Value.ToObject<ChannelPressureMessage>();
								}
							else if (prop.Name == "NRPNMessage")
								{
								ms.Message = prop.Value.ToObject<NRPNMessage>();
								}
							else if (prop.Name == "PitchBendMessage")
								{
								ms.Message = prop.Value.ToObject<PitchBendMessage>();
								}
							else if (prop.Name == "PolyphonicKeyPressureMessage")
								{
								ms.Message = prop.Value.ToObject<PolyphonicKeyPressureMessage>();
								}
							else if (prop.Name == "ProgramChangeMessage")
								{
								ms.Message = prop.Value.ToObject<ProgramChangeMessage>();
								}
							}
						// Entries with no recognised message property are dropped silently instead
						// of failing the restore.
						if (ms.Message != null)
							{
							midiStates.Add(ms);
							}
						}
					}
				catch (Exception ex)
					{
					if (MyLogger.ShouldILog)
						{
						MyLogger.Log(TracingLevel.INFO, $"MidiStateCtrl:DecipherJson [Exception: {ex}]");
						}
					return false;
					}
				}

			return true;
			}

		private void DoRestore()
			{
			if (string.IsNullOrWhiteSpace(filePath))
				return;

			if (File.Exists(filePath))
				{
				try
					{
					using (StreamReader reader = File.OpenText(filePath))
						{
						var output = reader.ReadToEnd();

						if (DecipherJson(output, out var states))
							{
							lock (stateLock)
								{
								// The list is replaced rather than merged, so any states stored
								// since start-up but missing from the file are lost.
								MidiStates = states;
								if (MyLogger.ShouldILog)
									{
									MyLogger.Log(TracingLevel.INFO, $"MidiStateCtrl:DoRestore [Midi state restored. {MidiStates.Count} items]");
									}
								}
							}
						}
					}
				catch (Exception ex)
					{
					if (MyLogger.ShouldILog)
						{
						MyLogger.Log(TracingLevel.INFO, $"MidiStateCtrl:DoRestore [Exception: {ex}]");
						}
					}
				}
			}

		/// <summary>
		/// A null message is ignored. An existing entry keeps its object identity and only has its
		/// message and time replaced, so a MidiState already returned by GetState sees the update.
		/// </summary>
		public void SaveMidiState(IMessage message)
			{
			if (message == null)
				return;

			lock (stateLock)
				{
				MidiState? state = FindState(message);

				if (state == null)
					{
					state = new MidiState();
					MidiStates.Add(state);
					}
				else
					{
					// Save the previous state.
					SavePreviousState(state, message);
					}
				state.Message = message;
				state.EventTime = DateTime.Now;
				statechanged = true;
				if (MyLogger.ShouldILog)
					{
					MyLogger.Log(TracingLevel.INFO, $"MidiStateCtrl:SaveMidiState [{message.ID} Saving state for {message}, time={state.EventTime}]");
					}
				}
			}

		/// <summary>
		/// The previous message is overwritten only when the tracked value differs. For example,
		/// control values 10, 20, 20 leave PreviousMessage holding 10, because the repeated 20
		/// changes nothing. Program changes compare Program and notes compare Velocity. Any
		/// exception here is ignored, so the store still goes ahead.
		/// </summary>
		private void SavePreviousState(MidiState state, IMessage message)
			{
			try
				{
				bool changed = false;
				if (message is ControlChangeMessage && message.Value != state.Message.Value)
					changed = true;
				else
				if (message is NRPNMessage && message.Value != state.Message.Value)
					changed = true;
				else
				if (message is ProgramChangeMessage && ((ProgramChangeMessage)message).Program != ((ProgramChangeMessage)state.Message).Program)
					changed = true;
				else if (message is NoteOnMessage && ((NoteOnMessage)message).Velocity != ((NoteOnMessage)state.Message).Velocity)
					changed = true;
				else if (message is NoteOffMessage && ((NoteOffMessage)message).Velocity != ((NoteOffMessage)state.Message).Velocity)
					changed = true;
				else if (message is PitchBendMessage && message.Value != state.Message.Value)
					changed = true;
				else if (message is ChannelPressureMessage && message.Value != state.Message.Value)
					changed = true;
				else if (message is PolyphonicKeyPressureMessage && message.Value != state.Message.Value)
					changed = true;

				if (changed)
					{
					state.PreviousMessage = state.Message;
					state.PreviousEventTime = state.EventTime;
					}
				}
			catch
				{
				}
			}

		/// <summary>
		/// Matching needs the exact same runtime type as well as SameAs, so a NoteOn entry never
		/// matches a NoteOff message. SysEx uses Equals instead. For any other type the result is
		/// null.
		/// </summary>
		private MidiState? FindState(IMessage message)
			{
			MidiState? state = null;

			if (message is ControlChangeMessage ctrlmsg)
				{
				state = MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(ControlChangeMessage) && ((ControlChangeMessage)x.Message).SameAs(ctrlmsg));
				}
			else
			if (message is NRPNMessage nrpnmsg)
				{
				state = MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(NRPNMessage) && ((NRPNMessage)x.Message).SameAs(nrpnmsg));
				}
			else if (message is ProgramChangeMessage pgmmsg)
				{
				state = MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(ProgramChangeMessage) && ((ProgramChangeMessage)x.Message).SameAs(pgmmsg));
				}
			else if (message is NoteOnMessage nonmsg)
				{
				state = MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(NoteOnMessage) && ((NoteOnMessage)x.Message).SameAs(nonmsg));
				}
			else if (message is NoteOffMessage nofmsg)
				{
				state = MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(NoteOffMessage) && ((NoteOffMessage)x.Message).SameAs(nofmsg));
				}
			else if (message is PitchBendMessage pbmsg)
				{
				state = MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(PitchBendMessage) && ((PitchBendMessage)x.Message).SameAs(pbmsg));
				}
			else if (message is ChannelPressureMessage chpmsg)
				{
				state = MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(ChannelPressureMessage) && ((ChannelPressureMessage)x.Message).SameAs(chpmsg));
				}
			else if (message is PolyphonicKeyPressureMessage ppmsg)
				{
				state = MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(PolyphonicKeyPressureMessage) && ((PolyphonicKeyPressureMessage)x.Message).SameAs(ppmsg));
				}
			else if (message is SysExMessage symsg)
				{
				state = MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(SysExMessage) && x.Message.Equals(symsg));
				}
			return state;
			}

		/// <summary>
		/// Unlike FindState, this returns every matching entry, so the range query can choose among
		/// them.
		/// </summary>
		private List<MidiState> FindStates(IMessage message)
			{
			List<MidiState> states = new List<MidiState>();
			if (message is ControlChangeMessage ctrlmsg)
				{
				if (ctrlmsg.Control <= 127)
					{
					states = MidiStates.Where(x => x.Message.GetType() == typeof(ControlChangeMessage) && ((ControlChangeMessage)x.Message).SameAs(ctrlmsg)).ToList();
					}
				else
					{
					// For controls above 127, the coarse part is read from control - 128 and the
					// fine part from that number + 32. For example, 135 reads controls 7 and 39.
					ControlChangeMessage msg1 = new ControlChangeMessage(ctrlmsg.ID, ctrlmsg.Channel, ctrlmsg.Control - 128, 0, ctrlmsg.MidiIn, ctrlmsg.MidiOut);
					ControlChangeMessage msg2 = new ControlChangeMessage(ctrlmsg.ID, ctrlmsg.Channel, ctrlmsg.Control - 128 + 32, 0, ctrlmsg.MidiIn, ctrlmsg.MidiOut);
					// OrderBy followed by FirstOrDefault picks the earliest-stamped match for each
					// part.
					var state1 = MidiStates.Where(x => x.Message.GetType() == typeof(ControlChangeMessage) && ((ControlChangeMessage)x.Message).SameAs(msg1)).OrderBy(x => x.EventTime).FirstOrDefault();
					var state2 = MidiStates.Where(x => x.Message.GetType() == typeof(ControlChangeMessage) && ((ControlChangeMessage)x.Message).SameAs(msg2)).OrderBy(x => x.EventTime).FirstOrDefault();

					if (state1 != null && state2 != null)
						{
						var msb = state1.Message.Value;
						var lsb = state2.Message.Value;
						// The returned state wraps the caller's own message object, so the
						// combined value is written into that object. Example: coarse 100 and fine
						// 5 give 100*128 + 5 = 12805.
						states.Add(new MidiState() { Message = message, EventTime = DateTime.Now });
						states[0].Message.Value = msb * 128 + lsb;
						}
					}
				}
			else
			if (message is NRPNMessage nrpnmsg)
				{
				states = MidiStates.Where(x => x.Message.GetType() == typeof(NRPNMessage) && ((NRPNMessage)x.Message).SameAs(nrpnmsg)).ToList();
				}
			else if (message is ProgramChangeMessage pgmmsg)
				{
				states = MidiStates.Where(x => x.Message.GetType() == typeof(ProgramChangeMessage) && ((ProgramChangeMessage)x.Message).SameAs(pgmmsg)).ToList();
				}
			else if (message is NoteOnMessage nonmsg)
				{
				states = MidiStates.Where(x => x.Message.GetType() == typeof(NoteOnMessage) && ((NoteOnMessage)x.Message).SameAs(nonmsg)).ToList();
				}
			else if (message is NoteOffMessage nofmsg)
				{
				states = MidiStates.Where(x => x.Message.GetType() == typeof(NoteOffMessage) && ((NoteOffMessage)x.Message).SameAs(nofmsg)).ToList();
				}
			else if (message is PitchBendMessage pbmsg)
				{
				states = MidiStates.Where(x => x.Message.GetType() == typeof(PitchBendMessage) && ((PitchBendMessage)x.Message).SameAs(pbmsg)).ToList();
				}
			else if (message is ChannelPressureMessage chpmsg)
				{
				states = MidiStates.Where(x => x.Message.GetType() == typeof(ChannelPressureMessage) && ((ChannelPressureMessage)x.Message).SameAs(chpmsg)).ToList();
				}
			else if (message is PolyphonicKeyPressureMessage ppmsg)
				{
				states = MidiStates.Where(x => x.Message.GetType() == typeof(PolyphonicKeyPressureMessage) && ((PolyphonicKeyPressureMessage)x.Message).SameAs(ppmsg)).ToList();
				}
			else if (message is SysExMessage symsg)
				{
				states = MidiStates.Where(x => x.Message.GetType() == typeof(SysExMessage) && x.Message.Equals(symsg)).ToList();
				}
			return states;
			}

		public int GetState(IMessage message, out MidiState? state)
			{
			lock (stateLock)
				{
				state = FindState(message);
				// Returns 0 both when no entry exists and when the stored value is 0.
				return state?.Message?.Value ?? 0;
				}
			}

		/// <summary>
		/// Returns the newest state whose value lies in the inclusive range lowValue to highValue.
		/// If none does and the flag is set, it returns the newest match at any value. It returns
		/// null when nothing matches at all.
		/// </summary>
		public MidiState? GetState(IMessage message, int lowValue, int highValue, bool getLatestIfNoneInRange = false)
			{
			lock (stateLock)
				{
				if (message == null)
					return null;

				List<MidiState> states = FindStates(message);

				IEnumerable<MidiState> valueStates = states.Where(x => x.Message?.Value >= lowValue && x.Message.Value <= highValue);

				// The non-short-circuit & still evaluates Count, which is harmless here because
				// both sides have no side effects.
				if (valueStates.Count() == 0 & getLatestIfNoneInRange)
					valueStates = states;

				return valueStates.OrderByDescending(x => x.EventTime)?.FirstOrDefault();
				}
			}

		/// <summary>
		/// Looks up by port name, channel and control number rather than by a message object. Any
		/// exception is swallowed and yields 0.
		/// </summary>
		public int GetState_ControlChange(string midiIn, int channel, int control)
			{
			lock (stateLock)
				{
				try
					{
					if (control <= 127)
						{
						var state = Find_ControlChange(midiIn, channel, control);
						if (state != null)
							return state.Message.Value;
						}
					else
						{
						// This path uses control - 128 for the coarse part and adds 32 for the
						// fine part. For example, 135 reads controls 7 and 39. The result is
						// coarse*128 + fine, and it is 0 unless both parts are stored.
						var msbstate = Find_ControlChange(midiIn, channel, control - 128);
						var lsbstate = Find_ControlChange(midiIn, channel, control - 128 + 32);
						if (msbstate != null && lsbstate != null)
							{
							return (msbstate.Message.Value * 128) + lsbstate.Message.Value;
							}
						}
					}
				catch
					{
					}
				return 0;
				}
			}

		public int GetState_NRPN(string midiIn, int channel, int control)
			{
			lock (stateLock)
				{
				try
					{
					MidiState? state = Find_NRPN(midiIn, channel, control);
					if (state != null)
						return state.Message.Value;
					}
				catch
					{
					}
				return 0;
				}
			}

		/// <summary>
		/// MidiOut is not compared, so the first entry for that input port, channel and control is
		/// returned, whichever output it was stored with.
		/// </summary>
		private MidiState? Find_ControlChange(string midiIn, int channel, int control)
			{
			return MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(ControlChangeMessage) &&
				((x.Message as ControlChangeMessage)?.MidiIn == midiIn &&
				(x.Message as ControlChangeMessage)?.Channel == channel &&
				(x.Message as ControlChangeMessage)?.Control == control));
			}

		private MidiState? Find_NRPN(string midiIn, int channel, int control)
			{
			return MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(NRPNMessage) &&
				((x.Message as NRPNMessage)?.MidiIn == midiIn &&
				(x.Message as NRPNMessage)?.Channel == channel &&
				(x.Message as NRPNMessage)?.Control == control));
			}

		public int GetState_ProgramChange(string midiIn, int channel)
			{
			//
			// Unique to ProgramChange, the message itself does not have a value, 
			// but it's the most recent message that determines the state.
			//
			lock (stateLock)
				{
				// Orders by EventTime and takes the last entry, which gives the most recent
				// program change for that port and channel.
				MidiState? state = MidiStates.Where(x => x.Message.GetType() == typeof(ProgramChangeMessage) &&
				((x.Message as ProgramChangeMessage)?.MidiIn == midiIn &&
				(x.Message as ProgramChangeMessage)?.Channel == channel)).OrderBy(x => x.EventTime).LastOrDefault();

				if (state != null)
					return (state.Message as ProgramChangeMessage)?.Program ?? 0;

				return 0;
				}
			}

		/// <summary>
		/// Returns the note-on velocity only when the note-on is stamped later than the matching
		/// note-off. A note-on at 10:00:01 with velocity 90 and a note-off at 10:00:00 return 90.
		/// When the times are equal, 0 is returned.
		/// </summary>
		public int GetState_Note(string midiIn, int channel, int key)
			{
			lock (stateLock)
				{
				var on = MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(NoteOnMessage) &&
				((x.Message as NoteOnMessage)?.MidiIn == midiIn &&
				(x.Message as NoteOnMessage)?.Channel == channel &&
				(x.Message as NoteOnMessage)?.Key == key));
				var off = MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(NoteOffMessage) &&
				((x.Message as NoteOffMessage)?.MidiIn == midiIn &&
				(x.Message as NoteOffMessage)?.Channel == channel &&
				(x.Message as NoteOffMessage)?.Key == key));
				if (on == null && off == null)
					{
					return 0;
					}
				else if (on != null && off == null)
					{
					return on.Message.Value; // Velocity
					}
				else if (on == null && off != null)
					{
					return 0;
					}
				if (on?.EventTime > off?.EventTime)
					{
					return on.Message.Value;	// Velocity
					}
				else
					{
					return 0;
					}
				}
			}

		/// <summary>
		/// Uses the same on/off comparison as GetState_Note, but reports true only when the later
		/// note-on has velocity exactly 127. A velocity of 126 gives false.
		/// </summary>
		public bool GetState_Mute(string midiIn, int channel, int key)
			{
			lock (stateLock)
				{
				var on = MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(NoteOnMessage) &&
				((x.Message as NoteOnMessage)?.MidiIn == midiIn &&
				(x.Message as NoteOnMessage)?.Channel == channel &&
				(x.Message as NoteOnMessage)?.Key == key));
				var off = MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(NoteOffMessage) &&
				((x.Message as NoteOffMessage)?.MidiIn == midiIn &&
				(x.Message as NoteOffMessage)?.Channel == channel &&
				(x.Message as NoteOffMessage)?.Key == key));
				if (on == null && off == null)
					{
					return false;
					}
				else if (on != null && off == null)
					{
					return on.Message.Value == 127;
					}
				else if (on == null && off != null)
					{
					return false;
					}
				if (on?.EventTime > off?.EventTime)
					{
					return on.Message.Value == 127;
					}
				else
					{
					return false;
					}
				}
			}

		/// <summary>
		/// Matches only on port and channel, so there is one channel-pressure value for each input
		/// and channel.
		/// </summary>
		public int GetState_ChannelPressure(string midiIn, int channel)
			{
			lock (stateLock)
				{
				var state = MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(ChannelPressureMessage) &&
				((x.Message as ChannelPressureMessage)?.MidiIn == midiIn &&
				(x.Message as ChannelPressureMessage)?.Channel == channel));
				if (state != null)
					return state.Message.Value;
				return 0;
				}
			}

		public int GetState_PitchBend(string midiIn, int channel)
			{
			lock (stateLock)
				{
				var state = MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(PitchBendMessage) &&
				((x.Message as PitchBendMessage)?.MidiIn == midiIn &&
				(x.Message as PitchBendMessage)?.Channel == channel));
				if (state != null)
					return state.Message.Value;
				return 0;
				}
			}

		public int GetState_PolyphonicKeyPressure(string midiIn, int channel, int key)
			{
			lock (stateLock)
				{
				var state = MidiStates.FirstOrDefault(x => x.Message.GetType() == typeof(PolyphonicKeyPressureMessage) &&
				((x.Message as PolyphonicKeyPressureMessage)?.MidiIn == midiIn &&
				(x.Message as PolyphonicKeyPressureMessage)?.Channel == channel &&
				(x.Message as PolyphonicKeyPressureMessage)?.Key == key));
				if (state != null)
					return state.Message.Value;
				return 0;
				}
			}

		/// <summary>
		/// The Received and Sent handlers record state in the same way, so the stored value
		/// reflects the last message in either direction.
		/// </summary>
		public void ControlChangeReceived(ControlChangeMessage message)
			{
			SaveMidiState(message);
			}
		public void NRPNReceived(NRPNMessage message)
			{
			SaveMidiState(message);
			}
		internal void NoteOnReceived(NoteOnMessage message)
			{
			SaveMidiState(message);
			}
		internal void NoteOffReceived(NoteOffMessage message)
			{
			SaveMidiState(message);
			}
		internal void ProgramChangeReceived(ProgramChangeMessage message)
			{
			SaveMidiState(message);
			}
		/// <summary>
		/// SysEx messages are not stored, so FindState and FindStates never find SysEx entries
		/// through these handlers.
		/// </summary>
		internal void SysExReceived(SysExMessage message)
			{
			}
		internal void PitchBendReceived(PitchBendMessage message)
			{
			SaveMidiState(message);
			}
		internal void ChannelPressureReceived(ChannelPressureMessage message)
			{
			SaveMidiState(message);
			}
		internal void PolyphonicKeyPressureReceived(PolyphonicKeyPressureMessage message)
			{
			SaveMidiState(message);
			}
		internal void ControlChangeSent(ControlChangeMessage message)
			{
			SaveMidiState(message);
			}
		internal void NRPNSent(NRPNMessage message)
			{
			SaveMidiState(message);
			}
		internal void NoteOnSent(NoteOnMessage message)
			{
			SaveMidiState(message);
			}
		internal void NoteOffSent(NoteOffMessage message)
			{
			SaveMidiState(message);
			}
		internal void ProgramChangeSent(ProgramChangeMessage message)
			{
			SaveMidiState(message);
			}
		internal void SysExSent(SysExMessage message)
			{
			}
		internal void PitchBendSent(PitchBendMessage message)
			{
			SaveMidiState(message);
			}
		internal void ChannelPressureSent(ChannelPressureMessage message)
			{
			SaveMidiState(message);
			}
		internal void PolyphonicKeyPressureSent(PolyphonicKeyPressureMessage message)
			{
			SaveMidiState(message);
			}

		#region IDisposable

		/// <summary>
		/// Only cancels the save loop. The loop exits without a final write, so messages stored
		/// since the last save are not written by Dispose.
		/// </summary>
		protected virtual void Dispose(bool disposing)
			{
			if (!disposedValue)
				{
				if (disposing)
					{
					DisposeSaveThread();
					if (MyLogger.ShouldILog)
						{
						MyLogger.Log(TracingLevel.INFO, $"MidiStateCtrl:Dispose [Disposed]");
						}
					}
				disposedValue = true;
				}
			}

		public void Dispose()
			{
			Dispose(true);
			GC.SuppressFinalize(this);
			}


		private bool disposedValue;
		#endregion
		}
	}
