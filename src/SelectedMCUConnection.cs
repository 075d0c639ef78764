/*
 * Exposes a Mackie Control style connection that follows whichever track SelectedChannelController
 * reports as selected, rather than a fixed strip. Port names, reads and sends are forwarded to
 * that controller singleton, so most strip, fader and vpot number arguments are ignored. The
 * constructor attaches the device ports through MCUDeviceController and then subscribes to the
 * controller's selection-filtered events plus the protocol controller's LCD event.
 * DetachFromMidiEvents removes the same handlers so no further callbacks arrive.
 */
using BarRaider.SdTools;
using RtMidi.Core.Devices;
using RtMidi.Core.Enums;
using RtMidi.Core.Messages;
using StreamDeckLogger;
using System.Collections.Generic;
using static Midi.MCUProtocolItem;

namespace Midi
{
    public class SelectedMCUConnection : BaseMCUConnection
    {
        /// <summary>
        /// The setter is empty, so the port name always follows the controller's current selection
        /// and any assignment from the base class has no effect.
        /// </summary>
        public override string MidiIn
        {
            get
            {
                return SelectedChannelController.Instance.SelectedMidiIn;
            }
            protected set
            {
            }
        }
		public override string MidiOut
		{
			get
			{
				return SelectedChannelController.Instance.SelectedMidiOut;
			}
			protected set
			{
			}
		}
		/// <summary>
		/// Tells the base class that this connection tracks the selected track instead of a
		/// numbered strip.
		/// </summary>
		protected override bool onSelectedTrack
		{
			get
			{
				return true;
			}
		}

		public bool SelectedTrackKnown
		{
			get
			{
				return SelectedChannelController.Instance.SelectedTrack.HasValue;
			}
		}
		/// <summary>
		/// Returns 0 when no track is selected, so callers get the first channel instead of an
		/// exception from reading an empty nullable.
		/// </summary>
		public int SelectedTrack
		{
			get
			{
				return SelectedTrackKnown? SelectedChannelController.Instance.SelectedTrack.Value: 0;
			}
		}
		public SelectedMCUConnection(string contextID, int deviceNr, string inPort, string outPort, int vutimeout, List<bool> isExtender, bool allowEventToOriginator)
		{
			ID = contextID;
			DeviceNr = deviceNr;
			AllowEventToOriginator = allowEventToOriginator;
			VUTimeout = vutimeout;
			IsExtender = isExtender;
			// isExtender is indexed with deviceNr - 1, so device numbers are 1-based: deviceNr 1
			// reads isExtender[0], while 0 or a number past the list length throws.
			MCUDeviceController.Instance.AttachToMCUPorts(deviceNr, inPort, outPort, isExtender[deviceNr - 1]);

			AttachToMidiEvents();
			if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "SelMCUConn:Instance [" + ID + " Instance created]");
		}
		/// <summary>
		/// Ports are already attached in the constructor through MCUDeviceController, so nothing is
		/// done here.
		/// </summary>
		protected override void AttachToMidiPorts()
        {
        }
		protected override void DetachFromMidiPorts()
		{
		}
        protected override void AttachToMidiEvents()
        {
			if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG,"SelMCUConn:AttachToMidiEvents [" + ID + " Attaching to events]");
			// Only messages for the selected track come through these controller events, and they
			// are routed to the inherited handlers.
			SelectedChannelController.Instance.SelectedChannelChangedEvent += SelectedChannelChangedEvent;
			SelectedChannelController.Instance.SelectedNoteOnReceivedEvent += NoteOnReceived;
			SelectedChannelController.Instance.SelectedNoteOffReceivedEvent += NoteOffReceived;
			SelectedChannelController.Instance.SelectedVpotReceivedEvent += ControlChangeReceived;
			SelectedChannelController.Instance.SelectedFaderReceivedEvent += PitchBendReceived;
			SelectedChannelController.Instance.SelectedVUReceivedEvent += ChannelPressureReceived;
			MCUProtocolController.Instance.LCDChangedEvent += Instance_LCDChangedEvent;
		}

		protected override void DetachFromMidiEvents()
        {
			if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, "SelMCUConn:DetachFromMidiEvents [" + ID + " Detaching from events]");
			SelectedChannelController.Instance.SelectedChannelChangedEvent -= SelectedChannelChangedEvent;
			SelectedChannelController.Instance.SelectedNoteOnReceivedEvent -= NoteOnReceived;
			SelectedChannelController.Instance.SelectedNoteOffReceivedEvent -= NoteOffReceived;
			SelectedChannelController.Instance.SelectedVpotReceivedEvent -= ControlChangeReceived;
			SelectedChannelController.Instance.SelectedFaderReceivedEvent -= PitchBendReceived;
			SelectedChannelController.Instance.SelectedVUReceivedEvent -= ChannelPressureReceived;
			MCUProtocolController.Instance.LCDChangedEvent -= Instance_LCDChangedEvent;
		}
		/// <summary>
		/// faderNr is ignored because the selected channel decides the target; only the context ID
		/// and value are passed on.
		/// </summary>
		public override bool Send_Fader(int faderNr, int value)
		{
			return SelectedChannelController.Instance.Send_Fader(ID, value);
		}
		public override bool Send_Vpot(int vpotNr, bool isClockwise, int stepSize)
		{
			return SelectedChannelController.Instance.Send_Vpot(ID, isClockwise, stepSize);
		}
		/// <summary>
		/// Unlike the fader and vpot numbers, switchNr is forwarded unchanged.
		/// </summary>
		public override bool Send_Switch(int switchNr, bool isOn)
		{
			return SelectedChannelController.Instance.Send_Switch(ID, switchNr, isOn, null, null);
		}
		public override MCUVPot Get_Vpot(int VpotNr)
		{
			return SelectedChannelController.Instance.Get_Vpot();
		}
		public override MCUSwitch Get_Switch(int switchNr)
		{
			return SelectedChannelController.Instance.Get_Switch(switchNr);
		}
		public override MCUFader Get_Fader(int faderNr = 0)
		{
			return SelectedChannelController.Instance.Get_Fader();
		}
		public override MCUVU Get_VU(int track)
		{
			return SelectedChannelController.Instance.Get_VU();
		}
		public override bool GetState_Mute(int track = 0)
		{
			// The mute state is looked up by switch ID, which is the selected track plus Mute_Ch1.
			// With track 2 selected the ID is Mute_Ch1 + 2, and the track argument is ignored.
			return MidiStateController.Instance.GetState_Mute(MidiIn, 0, SelectedTrack + (int)eSwitchID.Mute_Ch1);
		}

		/// <summary>
		/// nr is ignored; only the row selector reaches the controller.
		/// </summary>
		public override string GetLCDRow(int nr, string row)
		{
			return SelectedChannelController.Instance.GetLCDRow(row);
		}
		public override string GetLCDStrip(int nr)
		{
			return SelectedChannelController.Instance.GetLCDStrip();
		}
	}
}
