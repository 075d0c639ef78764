/*
 * Keeps one shared registry of Mackie Control devices, each tied to a MIDI input and output port
 * pair, and attaches those ports through MidiController under each device's generated ID.
 * AttachToMCUPorts adds or updates a device and raises MCUPortChangedEvent when an existing
 * device's ports change. The lookups find a device by number or by port name. A separate
 * DeviceOrder list of device numbers drives next/previous navigation, skipping devices that lack a
 * port. Disposing detaches every registered device's ports.
 */
using BarRaider.SdTools;
using Midi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Midi
{
    public class MCUDeviceController : IDisposable
    {
        public const string DefaultMackieInPort = "Daw2Mackie";
        public const string DefaultMackieOutPort = "Mackie2Daw";
        private static object instanceLock = new object();
        private static MCUDeviceController instance = null;
        private bool disposedValue;

        public delegate void MCUPortChanged(int devNr, string midiIn, string midiOut);
        public event MCUPortChanged MCUPortChangedEvent;

        public List<MCUDeviceItem> Devices { get; set; } = new List<MCUDeviceItem>();
        public List<int> DeviceOrder { get; set; } = new List<int>();

        public static MCUDeviceController Instance
        {
            get
            {
                // The lock makes concurrent first callers share one instance; it does not guard
                // Devices or DeviceOrder afterwards.
                lock (instanceLock)
                {
                    if (instance == null)
                    {
                        instance = new MCUDeviceController();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// A new device attaches both ports. An existing device reattaches only the port whose name
        /// differs. The event fires only for an existing device whose ports changed, not when a
        /// device is first added.
        /// </summary>
        public void AttachToMCUPorts(int devNr, string midiIn, string midiOut, bool isExtender)
        {
            var dev = Devices.FirstOrDefault(x => x.DeviceNr == devNr);
            if (dev == null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCUDevCtrl:AttachToMCUPorts  [New device nr({devNr}), midiIn({midiIn}), midiOut({midiOut}), isExtender({isExtender})]");
                dev = new MCUDeviceItem { DeviceNr = devNr, MidiIn = midiIn, MidiOut = midiOut, IsExtender = isExtender };
                Devices.Add(dev);
                MidiController.Instance.AttachToMidiInput(dev.ID, midiIn, true);
                MidiController.Instance.AttachToMidiOutput(dev.ID, midiOut, true);
            }
            else
            {
                // Only update if something has changed
                if (dev.MidiIn != midiIn || dev.MidiOut != midiOut || dev.IsExtender != isExtender)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCUDevCtrl:AttachToMCUPorts  [Updated device nr({devNr}), midiIn({dev.MidiIn} => {midiIn}), midiOut({dev.MidiOut} => {midiOut}), isExtender({dev.IsExtender} => {isExtender})]");

                    // These comparisons and portsChanged must run before the assignments below,
                    // since those overwrite the old names; reordering would make portsChanged
                    // always false.
                    if (dev.MidiIn != midiIn) MidiController.Instance.AttachToMidiInput(dev.ID, midiIn, true);
                    if (dev.MidiOut != midiOut) MidiController.Instance.AttachToMidiOutput(dev.ID, midiOut, true);

                    bool portsChanged = dev.MidiIn != midiIn || dev.MidiOut != midiOut;
                    dev.MidiIn = midiIn;
                    dev.MidiOut = midiOut;
                    dev.IsExtender = isExtender;
                    // A change to IsExtender alone updates the item but raises no event.
                    if (portsChanged) MCUPortChangedEvent?.Invoke(devNr, midiIn, midiOut);
                }
            }
        }

        private void DetachFromMCUPorts()
        {
            foreach (var dev in Devices)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCUDevCtrl:DetachFromMCUPorts  [Device nr({dev.DeviceNr}), midiIn({dev.MidiIn}), midiOut({dev.MidiOut})]");

                MidiController.Instance.DetachFromMidiInput(dev.ID, dev.MidiIn);
                MidiController.Instance.DetachFromMidiOutput(dev.ID, dev.MidiOut);
            }
        }

        public void SetDeviceOrder(List<int> deviceOrder)
        {
            // Stores a copy, so later edits to the caller's list do not affect navigation.
            DeviceOrder = deviceOrder.ToList();
        }
        public int? GetDeviceForInPort(string midiIn)
        {
            MCUDeviceItem dev = Devices.FirstOrDefault(x => x.MidiIn == midiIn);
            return dev?.DeviceNr;
        }

        public MCUDeviceItem GetDeviceForPort(string port)
        {
            return Devices.FirstOrDefault(x => x.MidiIn == port || x.MidiOut == port);
        }

        public MCUDeviceItem GetMCUDevice(int deviceNr)
        {
            return Devices.FirstOrDefault(x => x.DeviceNr == deviceNr);
        }

        public MCUDeviceItem GetMCUDevice(string midiIn)
        {
            return Devices.FirstOrDefault(x => x.MidiIn == midiIn);
        }

        public bool IsMCUDevice(string midiIn)
        {
            return Devices.Any(x => x.MidiIn == midiIn);
        }

        public MCUDeviceItem GetMainDevice()
        {
            // Picks the lowest-numbered non-extender; e.g. devices 2 (main), 0 (extender), 1
            // (main) yield device 1. Returns null if all are extenders or none exist.
            return Devices.Where(x => !x.IsExtender).OrderBy(x => x.DeviceNr).FirstOrDefault();
        }
        /// <summary>
        /// Walks DeviceOrder forward from deviceNr and returns the first registered device with
        /// both ports non-blank. E.g. order [3,1,2] and deviceNr 1 gives idx 1, so device 2 is
        /// checked. If deviceNr is absent, IndexOf gives -1 and the search starts at index 0. An
        /// empty list gives -1 == Count-1, so it returns null.
        /// </summary>
        public MCUDeviceItem GetNextMCUDevice(int deviceNr)
        {
            try
            {
                int idx = DeviceOrder.IndexOf(deviceNr);
                if (idx == DeviceOrder.Count - 1)
                {
                    return null;
                }
                for (int idx2 = idx + 1; idx2 < DeviceOrder.Count; idx2++)
                {
                    MCUDeviceItem dev = Devices.FirstOrDefault(x => x.DeviceNr == DeviceOrder[idx2]);
                    if (dev != null && !string.IsNullOrWhiteSpace(dev.MidiIn) && !string.IsNullOrWhiteSpace(dev.MidiOut))
                    {
                        return dev;
                    }
                }
                return null;
            }
            catch
            {

            }
            return null;
        }

        /// <summary>
        /// Mirror of GetNextMCUDevice, walking backwards. If deviceNr is absent, idx is -1, the
        /// loop starts at -2 and runs zero times, so the result is null rather than the last
        /// device.
        /// </summary>
        public MCUDeviceItem GetPreviousMCUDevice(int deviceNr)
        {
            try
            {
                int idx = DeviceOrder.IndexOf(deviceNr);
                if (idx == 0)
                {
                    return null;
                }
                for (int idx2 = idx - 1; idx2 >= 0; idx2--)
                {
                    MCUDeviceItem dev = Devices.FirstOrDefault(x => x.DeviceNr == DeviceOrder[idx2]);
                    if (dev != null && !string.IsNullOrWhiteSpace(dev.MidiIn) && !string.IsNullOrWhiteSpace(dev.MidiOut))
                    {
                        return dev;
                    }
                }
                return null;
            }
            catch
            {
 
            }
            return null;
        }

        /// <summary>
        /// disposedValue makes repeated calls do nothing. Ports are detached only when disposing is
        /// true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DetachFromMCUPorts();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }

    public class MCUDeviceItem
    {
        /// <summary>
        /// Set once per item to a new GUID in "N" format (32 hex digits, no hyphens).
        /// MidiController uses this as the key for the port attachments, so detaching must pass the
        /// same ID.
        /// </summary>
        public string ID = Guid.NewGuid().ToString("N");
        public int DeviceNr { get; set; }
        public string MidiIn { get; set; }
        public string MidiOut { get; set; }
        public bool IsExtender {  get; set; }
    }
}
