// Stand-in for the maker's wireless child-device scanner (devices connected behind a dongle):
// reports the simulated devices of FenlarioHidDevice.SimulatedDevices whose ParentSerialNumber
// names a plugged-in dongle. A child's "MajorType", "SubType" and "SupportsGnProtocol" states give
// its type; it is connected while it is plugged in.
using System.Collections.Generic;
using System.Linq;
using ChildDeviceScannerInterface;
using FenlarioHidDevice;

namespace ChildDeviceScanner
{
    /// <summary>
    /// Builds each ChildDeviceInfo afresh from SimulatedDevices: ConnectedChildDevices returns a
    /// new list on every read, a missing SupportsGnProtocol state counts as true, and plug or
    /// unplug events are raised only while the child's parent is found.
    /// </summary>
    public class ChildDeviceScanner : IChildDeviceScanner
    {
        public ChildDeviceScanner()
        {
            SimulatedDevices.Plugged += device => this.Notify(device, this.ChildDeviceConnected);
            SimulatedDevices.Unplugged += device => this.Notify(device, this.ChildDeviceDisconnected);
        }

        public event ChildDevicesChangedHandler ChildDeviceConnected;

        public event ChildDevicesChangedHandler ChildDeviceDisconnected;

        public IEnumerable<ChildDeviceInfo> ConnectedChildDevices
        {
            get { return SimulatedDevices.All.Select(CreateChildDeviceInfo).Where(info => info != null).ToList(); }
        }

        private void Notify(SimulatedDevice device, ChildDevicesChangedHandler handler)
        {
            ChildDeviceInfo childDeviceInfo = CreateChildDeviceInfo(device);
            if (childDeviceInfo != null && handler != null)
            {
                handler(childDeviceInfo);
            }
        }

        private static ChildDeviceInfo CreateChildDeviceInfo(SimulatedDevice device)
        {
            SimulatedDevice parent = device.ParentSerialNumber == null ? null : SimulatedDevices.All.FirstOrDefault(d => d.SerialNumber == device.ParentSerialNumber && UsbDeviceScanner.UsbDeviceScanner.IsFenlarioHidDevice(d));
            if (parent == null)
            {
                return null;
            }

            object majorType, subType, supportsGnProtocol;
            device.States.TryGetValue("MajorType", out majorType);
            device.States.TryGetValue("SubType", out subType);
            device.States.TryGetValue("SupportsGnProtocol", out supportsGnProtocol);
            return new ChildDeviceInfo(device.ProductName, supportsGnProtocol as bool? ?? true, majorType as int?, subType as int?, device.SerialNumber, UsbDeviceScanner.UsbDeviceScanner.CreateDeviceInfo(parent));
        }
    }
}
