/*
 * Models one button of the control surface: its switch code, its LED state decoded from the
 * incoming value, and derived views of which channel block and track the code belongs to. Group,
 * the Is properties and MatchGroup all read the same blocks of eight from the switch codes. A Rec
 * switch on any channel, or on the selected track, therefore falls in group 1.
 */
namespace Midi
{
    public class MCUSwitch : MCUProtocolItem
    {
        public enum eLedState
        {
            Off = 0x00,
            Flashing = 0x01,
            On = 0x7F
        }

        public MCUSwitch() : base() { }

        public MCUSwitch(int switchNr, int value, bool onSelectedChannel = false) : base()
        {
            eLedState led = eLedState.Off;

            // 1 makes the lamp flash and 127 lights it; any other value, including 0, leaves it
            // Off.
            if (value == 1) led = eLedState.Flashing;
            else if (value == 127) led = eLedState.On;


            // Key, Group, Track and the Is properties are all derived from this byte.
            ID = (byte)switchNr;
            LedState = led;
            OnSelectedTrack = onSelectedChannel;
        }

        public byte ID { get; set; }

        public int Key
        {
            // The switch code itself, so Zoom (0x64) gives Key 0x64.
            get { return ID; }
        }
        /// <summary>
        /// Mirrors the non-channel ranges of SwitchesWithLEDs, but unlike that list it leaves out
        /// VSelect (group 5) and takes in the Rec, Solo, Mute and Sel Selected codes.
        /// </summary>
        public bool HaveButtonStates
        {
            get
            {
                if (Group >= 1 && Group <= 4) return true;
                else if (Key >= (int)eSwitchID.Assignment_Track && Key <= (int)eSwitchID.Assignment_Instrument) return true;
                else if (Key >= (int)eSwitchID.Flip && Key <= (int)eSwitchID.GlobelView) return true;
                else if (Key >= (int)eSwitchID.Automation_Read && Key <= (int)eSwitchID.Utilities_Undo) return true;
                else if (Key >= (int)eSwitchID.Marker && Key <= (int)eSwitchID.Record) return true;
                else if (Key >= (int)eSwitchID.Zoom && Key <= (int)eSwitchID.Scrub) return true;
                else if (Key >= (int)eSwitchID.SMPTELed && Key < (int)eSwitchID.Rec_Selected) return true;
                else return false;
            }
        }

        /// <summary>
        /// Checks run in order, so a code gets the first block it falls in; for example Mute_Ch3
        /// (0x12) gives 3 and Zoom gives 0.
        /// </summary>
        public int Group
        {
            get
            {
                if (IsRec) return 1;
                else if (IsSolo) return 2;
                else if (IsMute) return 3;
                else if (IsSelect) return 4;
                else if (IsVSelect) return 5;
                else return 0;
            }
        }

        /// <summary>
        /// Compares this switch's group with the group of another switch code, so Solo_Ch5 passed
        /// to a Solo_Ch1 switch gives true. Null gives false, as do codes outside the five channel
        /// blocks and their Selected codes.
        /// </summary>
        public bool MatchGroup(int? switchReference)
        {
            if (switchReference == null)  return false;
            else if (switchReference < (int)eSwitchID.Solo_Ch1 || switchReference == (int)eSwitchID.Rec_Selected) return IsRec;
            else if (switchReference >= (int)eSwitchID.Solo_Ch1 && switchReference < (int)eSwitchID.Mute_Ch1 || switchReference == (int)eSwitchID.Solo_Selected) return IsSolo;
            else if (switchReference >= (int)eSwitchID.Mute_Ch1 && switchReference < (int)eSwitchID.Select_Ch1 || switchReference == (int)eSwitchID.Mute_Selected) return IsMute;
            else if (switchReference >= (int)eSwitchID.Select_Ch1 && switchReference < (int)eSwitchID.VSelect_Ch1 || switchReference == (int)eSwitchID.Sel_Selected) return IsSelect;
            else if (switchReference >= (int)eSwitchID.VSelect_Ch1 && switchReference < (int)eSwitchID.Assignment_Track || switchReference == (int)eSwitchID.VSelect_Selected) return IsVSelect;
            else return false;
        }

        /// <summary>
        /// Tested against Key, the switch code, or against the matching Selected code.
        /// </summary>
        public bool IsRec  { get { return (Key < (int)eSwitchID.Solo_Ch1 || ID == (int)eSwitchID.Rec_Selected); } }
        public bool IsSolo { get { return (Key >= (int)eSwitchID.Solo_Ch1 && Key < (int)eSwitchID.Mute_Ch1 || ID == (int)eSwitchID.Solo_Selected); } }
        public bool IsMute { get { return (Key >= (int)eSwitchID.Mute_Ch1 && Key < (int)eSwitchID.Select_Ch1 || ID == (int)eSwitchID.Mute_Selected); } }
        public bool IsSelect { get { return (Key >= (int)eSwitchID.Select_Ch1 && Key < (int)eSwitchID.VSelect_Ch1 || ID == (int)eSwitchID.Sel_Selected); } }
        public bool IsVSelect { get { return (Key >= (int)eSwitchID.VSelect_Ch1 && Key < (int)eSwitchID.Assignment_Track  || ID == (int)eSwitchID.VSelect_Selected); } }
        /// <summary>
        /// Only channel codes up to VSelect_Ch8 have a track: Mute_Ch6 (0x15) gives 21 % 8 = 5, a
        /// zero-based index. Every other code, the Selected ones included, gives -1.
        /// </summary>
        public int Track { get { if (Key <= (int)eSwitchID.VSelect_Ch8) return Key % 8; else return -1; } }

        public eLedState LedState { get; set; } = eLedState.Off;
        /// <summary>
        /// Flashing counts as on.
        /// </summary>
        public bool IsOn { get { return (LedState != eLedState.Off); } }


        public override string ToString()
        {
            return $"Key({Key}), Track({Track}), IsOn({IsOn})";
        }
    }
}
