/*
 * Decodes one rotary pot's LED ring byte into position, ring mode and centre-LED flag, and maps
 * its track to a controller number.
 */
using BarRaider.SdTools;
using System;

namespace Midi
{
    public class MCUVPot : MCUProtocolItem
    {

        //  Bit4-5: LED ring mode
        //  Bit6: center LED On
        //  Bit0-3: Value (0000 to 1010)

        public int Track;
        public int Value;
        public int Position;
        public bool isCentered;
        
        public enum eMode
        {
            SingleDot = 0,
            Boost = 1,
            Wrap = 2,
            Spread = 3
        }
        public eMode LedRingMode = eMode.SingleDot;
        public MCUVPot() : base() { }

        public MCUVPot(int track, int value) : base()
        {
            Track = track;
            // For example, value 0x35 (53) gives Position 5, isCentered false and ring mode 3,
            // Spread, taken from bits 4–5.
            Position = value & 15;
            isCentered = (value&64) != 0;
            LedRingMode =  (eMode)((value & 48)>>4);
            Value = value;

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCUVPot:Constructor [PotNr=({Track}), isCentered=({isCentered}), LedRingMode=({Enum.GetName(typeof(eMode), LedRingMode)}), LedRingState=({Value}), Position=({Position}) ]");
        }

        public int CC
        {
            get { 
                // Setting bit 4 turns track 3 into 0x13; track 9, which matches Vpot_ScrubWheel,
                // would give 0x19 and goes to 0x3C instead.
                int nr = Track | 0x10;
                if (nr == 0x19)  return 0x3C;
                else  return nr ;
            }
        }

        public override string ToString()
        {
            return $"Track({Track}), CC({CC}), Position({Position}), LedRingState({Value}), LedRingMode({Enum.GetName(typeof(eMode), LedRingMode)})";
        }
    }
}
