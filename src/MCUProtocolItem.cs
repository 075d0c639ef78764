/*
 * Defines the base type for control-surface protocol items: the numeric codes for faders, switches
 * and rotary pots, a per-item selected-track flag, and a lazily built list of switch codes that
 * carry LEDs. The fader, switch, pot, meter, display and time-code classes derive from it and
 * share these codes. The switch codes run in channel blocks of eight, which the switch class
 * relies on when it maps a code to its group and track.
 */
using BarRaider.SdTools;
using System.Collections.Generic;

namespace Midi
{
    public class MCUProtocolItem
    {
        /// <summary>
        /// Codes 0 to 7 are the eight channel strips, 8 is the master and 9 the selected track;
        /// Dummy sits just past them.
        /// </summary>
        public enum eFaderID
        {
            Fader_Ch1 = 0x00,
            Fader_Ch2 = 0x01,
            Fader_Ch3 = 0x02,
            Fader_Ch4 = 0x03,
            Fader_Ch5 = 0x04,
            Fader_Ch6 = 0x05,
            Fader_Ch7 = 0x06,
            Fader_Ch8 = 0x07,
            Fader_Master = 0x08,
            Fader_Selected = 0x09,
            Dummy = 10
        }
        /// <summary>
        /// Channel switches come in blocks of eight: Rec 0x00–0x07, Solo 0x08–0x0F, Mute 0x10–0x17,
        /// Select 0x18–0x1F and VSelect 0x20–0x27, so code / 8 gives the block and code % 8 the
        /// channel.
        /// </summary>
        public enum eSwitchID
        {
            Rec_Ch1 = 0x00,
            Rec_Ch2 = 0x01,
            Rec_Ch3 = 0x02,
            Rec_Ch4 = 0x03,
            Rec_Ch5 = 0x04,
            Rec_Ch6 = 0x05,
            Rec_Ch7 = 0x06,
            Rec_Ch8 = 0x07,
            Solo_Ch1 = 0x08,
            Solo_Ch2 = 0x09,
            Solo_Ch3 = 0x0A,
            Solo_Ch4 = 0x0B,
            Solo_Ch5 = 0x0C,
            Solo_Ch6 = 0x0D,
            Solo_Ch7 = 0x0E,
            Solo_Ch8 = 0x0F,
            Mute_Ch1 = 0x10,
            Mute_Ch2 = 0x11,
            Mute_Ch3 = 0x12,
            Mute_Ch4 = 0x13,
            Mute_Ch5 = 0x14,
            Mute_Ch6 = 0x15,
            Mute_Ch7 = 0x16,
            Mute_Ch8 = 0x17,
            Select_Ch1 = 0x18,
            Select_Ch2 = 0x19,
            Select_Ch3 = 0x1A,
            Select_Ch4 = 0x1B,
            Select_Ch5 = 0x1C,
            Select_Ch6 = 0x1D,
            Select_Ch7 = 0x1E,
            Select_Ch8 = 0x1F,
            VSelect_Ch1 = 0x20,
            VSelect_Ch2 = 0x21,
            VSelect_Ch3 = 0x22,
            VSelect_Ch4 = 0x23,
            VSelect_Ch5 = 0x24,
            VSelect_Ch6 = 0x25,
            VSelect_Ch7 = 0x26,
            VSelect_Ch8 = 0x27,
            Assignment_Track = 0x28,
            Assignment_Send = 0x29,
            Assignment_Pan = 0x2A,
            Assignment_Plugin = 0x2B,
            Assignment_EQ = 0x2C,
            Assignment_Instrument = 0x2D,
            FaderBanks_BankLeft = 0x2E,
            FaderBanks_BankRight = 0x2F,
            FaderBanks_ChannelLeft = 0x30,
            FaderBanks_ChannelRight = 0x31,
            Flip = 0x32,
            GlobelView = 0x33,
            Name = 0x34,
            SMPTE = 0x35,
            F1 = 0x36,
            F2 = 0x37,
            F3 = 0x38,
            F4 = 0x39,
            F5 = 0x3A,
            F6 = 0x3B,
            F7 = 0x3C,
            F8 = 0x3D,
            GlobalView_MidiTracks = 0x3E,
            GlobalView_Inputs = 0x3F,
            GlobalView_AudioTracks = 0x40,
            GlobalView_AudioInstruments = 0x41,
            GlobalView_AUX = 0x42,
            GlobalView_Busses = 0x43,
            GlobalView_Outputs = 0x44,
            GlobalView_User = 0x45,
            Shift = 0x46,
            Option = 0x47,
            Control = 0x48,
            Alt = 0x49,
            Automation_Read = 0x4A,
            Automation_Write = 0x4B,
            Automation_Trim = 0x4C,
            Automation_Touch = 0x4D,
            Automation_Latch = 0x4E,
            Group = 0x4F,
            Utilities_Save = 0x50,
            Utilities_Undo = 0x51,
            Utilities_Cancel = 0x52,
            Utilities_Enter = 0x53,
            Marker = 0x54,
            Nudge = 0x55,
            Cycle = 0x56,
            Drop = 0x57,
            Replace = 0x58,
            Click = 0x59,
            Solo = 0x5A,
            Rewind = 0x5B,
            FastFwd = 0x5C,
            Stop = 0x5D,
            Play = 0x5E,
            Record = 0x5F,
            Cursor_Up = 0x60,
            Cursor_Down = 0x61,
            Cursor_Left = 0x62,
            Cursor_Right = 0x63,
            Zoom = 0x64,
            Scrub = 0x65,
            UserSwitchA = 0x66,
            UserSwitchB = 0x67,
            FaderTouch_Ch1 = 0x68,
            FaderTouch_Ch2 = 0x69,
            FaderTouch_Ch3 = 0x6A,
            FaderTouch_Ch4 = 0x6B,
            FaderTouch_Ch5 = 0x6C,
            FaderTouch_Ch6 = 0x6D,
            FaderTouch_Ch7 = 0x6E,
            FaderTouch_Ch8 = 0x6F,
            FaderTouch_Master = 0x70,
            SMPTELed = 0x71,
            BeatsLed = 0x72,
            RudeSoloLight = 0x73,
            RelayClick = 0x74,
            /// <summary>
            /// Rec_Selected, Solo_Selected, Mute_Selected, Sel_Selected and VSelect_Selected are
            /// matched to their channel groups by the switch class; 0x75 and 0x76 have no entry
            /// here.
            /// </summary>
            Rec_Selected = 0x77,
            Solo_Selected = 0x78,
            Mute_Selected = 0x79,
            VSelect_Selected = 0x7A,
            FaderTouch_Selected = 0x7B,
            LCD_Selected = 0x7C,
            Sel_Selected = 0x7D,
            Sel_SelectedPlusMinus = 0x7E,
            /// <summary>
            /// 0x7F is the largest seven-bit value, the top of the switch code space.
            /// </summary>
            Dummy = 0x7F
        }
        /// <summary>
        /// Codes 0 to 7 are the channel pots, 8 the selected-track pot and 9 the scrub wheel.
        /// </summary>
        public enum eVPotID
        {
            VPot_Ch1 = 0x00,
            Vpot_Ch2 = 0x01,
            Vpot_Ch3 = 0x02,
            Vpot_Ch4 = 0x03,
            Vpot_Ch5 = 0x04,
            Vpot_Ch6 = 0x05,
            Vpot_Ch7 = 0x06,
            Vpot_Ch8 = 0x07,
            Vpot_Selected = 0x08,
            Vpot_ScrubWheel = 0x09,
            Dummy = 0x0A
        }


        /// <summary>
        /// Set from the derived constructors' onSelectedTrack or onSelectedChannel argument; false
        /// unless given.
        /// </summary>
        public bool OnSelectedTrack { get; set; } = false;

        /// <summary>
        /// Null until the first read of SwitchesWithLEDs fills it; later reads return the same
        /// list.
        /// </summary>
        private static List<int> switchesWithLEDs;
        public static List<int> SwitchesWithLEDs
        {
            get
            {
                if (switchesWithLEDs == null)
                {
                    // Each loop adds an inclusive range except the last, which stops before
                    // Rec_Selected and so also takes the unnamed codes 0x75 and 0x76. The seven
                    // ranges give 40, 6, 2, 8, 12, 2 and 6 codes, 76 in all. Skipped codes such as
                    // the bank, function and modifier keys get no entry.
                    switchesWithLEDs = new List<int>();
                        for (int i = (int)eSwitchID.Rec_Ch1; i <= (int)eSwitchID.Select_Ch8; i++) switchesWithLEDs.Add(i);
                        for (int i = (int)eSwitchID.Assignment_Track; i <= (int)eSwitchID.Assignment_Instrument; i++)   switchesWithLEDs.Add(i);
                        for (int i = (int)eSwitchID.Flip; i <= (int)eSwitchID.GlobelView; i++) switchesWithLEDs.Add(i);
                        for (int i = (int)eSwitchID.Automation_Read; i <= (int)eSwitchID.Utilities_Undo; i++) switchesWithLEDs.Add(i);
                        for (int i = (int)eSwitchID.Marker; i <= (int)eSwitchID.Record; i++)  switchesWithLEDs.Add(i);
                        for (int i = (int)eSwitchID.Zoom; i <= (int)eSwitchID.Scrub; i++)  switchesWithLEDs.Add(i);
                        for (int i = (int)eSwitchID.SMPTELed; i < (int)eSwitchID.Rec_Selected; i++)  switchesWithLEDs.Add(i);

                }

                return switchesWithLEDs;
            }
        }
    }
}
