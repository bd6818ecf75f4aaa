// Stand-in for the headset hardware: the simulated devices that are "plugged in" on this machine.
// The stand-ins of the maker's HID access library (DeviceApi, FenlarioHidDeviceFactory), of the USB
// and wireless scanners, of the HID transport and GN protocol and of the telephony API all read
// this registry; nothing in the product's code knows that a device is simulated. A test plugs a
// device in with SimulatedDevices.Plug and takes it out with Unplug.
using System;
using System.Collections.Generic;
using System.Linq;
using GnProtocol;

namespace FenlarioHidDevice
{
    public class SimulatedDevice
    {
        public SimulatedDevice()
        {
            this.Values = new Dictionary<int, string>();
            this.ReceivedGnpPackets = new List<GnpPacket>();
            this.States = new Dictionary<string, object>();
        }

        public string DevicePath { get; set; }

        public int VendorId { get; set; }

        public int ProductId { get; set; }

        public string ProductName { get; set; }

        public string FirmwareVersion { get; set; }

        public string SerialNumber { get; set; }

        /// <summary>
        /// The serial number of the dongle or base this device is connected through, or null for a
        /// device on its own USB port.
        /// </summary>
        public string ParentSerialNumber { get; set; }

        /// <summary>
        /// Parameter values by parameter id, as the HID access library reads and writes them.
        /// </summary>
        public Dictionary<int, string> Values { get; private set; }

        /// <summary>
        /// Further named state that a stand-in keeps for the device (telephony states, GN protocol
        /// settings, ...).
        /// </summary>
        public Dictionary<string, object> States { get; private set; }

        /// <summary>
        /// Answers a GN protocol request as the device would; set by the stand-in or the test that
        /// speaks that part of the protocol. Without it a request is echoed back as its response.
        /// </summary>
        public Func<GnpPacket, GnpPacket> GnpHandler { get; set; }

        /// <summary>
        /// Every GN protocol request the device received, oldest first.
        /// </summary>
        public List<GnpPacket> ReceivedGnpPackets { get; private set; }

        public GnpPacket HandleGnpPacket(GnpPacket request)
        {
            lock (this.ReceivedGnpPackets)
            {
                this.ReceivedGnpPackets.Add(request);
            }

            var handler = this.GnpHandler;
            return handler != null ? handler(request) : new GnpPacket { Command = request.Command, Type = request.Type, DestinationAddress = request.DestinationAddress, Data = request.Data };
        }

        /// <summary>
        /// Every command the device received through the HID access library, oldest first.
        /// </summary>
        public List<int> ReceivedCommands { get; } = new List<int>();

        /// <summary>
        /// Raised with the parameter id and its new value when SetValue changes a value.
        /// </summary>
        public event Action<int, string> ValueChanged;

        /// <summary>
        /// Changes a parameter value as the device does, on its own (a test) or on a write through
        /// the HID access library, and announces the change. An unchanged value raises nothing.
        /// </summary>
        public void SetValue(int parameterId, string value)
        {
            lock (this.Values)
            {
                string oldValue;
                if (this.Values.TryGetValue(parameterId, out oldValue) && oldValue == value)
                {
                    return;
                }

                this.Values[parameterId] = value;
            }

            this.ValueChanged?.Invoke(parameterId, value);
        }
    }

    public static class SimulatedDevices
    {
        private static readonly List<SimulatedDevice> devices = new List<SimulatedDevice>();

        public static event Action<SimulatedDevice> Plugged;

        public static event Action<SimulatedDevice> Unplugged;

        public static IList<SimulatedDevice> All
        {
            get
            {
                lock (devices)
                {
                    return devices.ToList();
                }
            }
        }

        public static SimulatedDevice Find(string devicePath)
        {
            lock (devices)
            {
                return devices.FirstOrDefault(d => string.Equals(d.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase));
            }
        }

        public static SimulatedDevice Plug(string devicePath, int vendorId, int productId, string productName, string firmwareVersion, string serialNumber, IDictionary<int, string> values = null)
        {
            var device = new SimulatedDevice
            {
                DevicePath = devicePath,
                VendorId = vendorId,
                ProductId = productId,
                ProductName = productName,
                FirmwareVersion = firmwareVersion,
                SerialNumber = serialNumber
            };
            if (values != null)
            {
                foreach (var value in values)
                {
                    device.Values[value.Key] = value.Value;
                }
            }

            return Plug(device);
        }

        public static SimulatedDevice Plug(SimulatedDevice device)
        {
            lock (devices)
            {
                devices.Add(device);
            }

            Plugged?.Invoke(device);
            return device;
        }

        public static void Unplug(string devicePath)
        {
            var device = Find(devicePath);
            if (device == null)
            {
                return;
            }

            lock (devices)
            {
                devices.Remove(device);
            }

            Unplugged?.Invoke(device);
        }
    }
}
