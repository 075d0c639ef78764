using System.Collections.Generic;
using BarRaider.SdTools;
using Midi.Messages;

namespace Midi
{
    /// <summary>
    /// Wrapper around the functionality Midi components to interact with a Mackie Control device
    /// </summary>
    public class MCUConnection : BaseMCUConnection
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="allowEventToOriginator"></param>
        public MCUConnection(string contextID, int deviceNr, string inPort, string outPort, int vutimeout, List<bool> isExtender, bool allowEventToOriginator)
        {
            MidiIn = inPort;
            MidiOut = outPort;
            ID = contextID;
            DeviceNr = deviceNr;
            AllowEventToOriginator = allowEventToOriginator;
            VUTimeout = vutimeout;
            IsExtender = isExtender;

            // attach to MCU ports
            MCUDeviceController.Instance.AttachToMCUPorts(deviceNr, inPort, outPort, isExtender[deviceNr - 1]);

            // attach to midi ports
            AttachToMidiPorts();

            // attach to midi events
            AttachToMidiEvents();

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCUConnection:Instance [{ID} Instance created]");
        }

    }
}
