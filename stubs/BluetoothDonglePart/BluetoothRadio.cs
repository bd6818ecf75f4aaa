// Stand-in for the radio of the maker's Bluetooth dongles and adapters (their pairing list, search
// and connections, and the dongle's scanner that reports them) and for the Bluetooth devices in
// range. A device in range (BluetoothRange.Add) is a simulated device that is not plugged in: its
// SerialNumber is its Bluetooth address, its ProductName its Bluetooth name and its States
// "MajorType"/"SubType" its type. A connected device is plugged in (SimulatedDevices) with the
// dongle's serial number as its ParentSerialNumber, so the wireless child-device scanner reports
// it, and the GN protocol requests that reach the dongle go on to it. A dongle keeps one
// connection: a device paired while another one is connected stays disconnected.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using BluetoothLowEnergyDongleFeatureInterface;
using BluetoothLowEnergyDongleFeatureInterface.Types;
using FenlarioHidDevice;
using GnProtocol;
using UsbDeviceInfo;

namespace BluetoothDongle
{
    public static class BluetoothRange
    {
        private static readonly List<SimulatedDevice> devices = new List<SimulatedDevice>();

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

        public static void Add(SimulatedDevice device)
        {
            lock (devices)
            {
                devices.Add(device);
            }
        }

        public static void Remove(SimulatedDevice device)
        {
            lock (devices)
            {
                devices.Remove(device);
            }
        }
    }

    public class BluetoothRadio : IBluetoothDeviceScanner
    {
        /// <summary>
        /// The GN protocol address at which the dongle reaches its connected device.
        /// </summary>
        private const int ConnectedGnpAddress = 4;

        private readonly SimulatedDevice dongle;
        private readonly List<SimulatedDevice> paired = new List<SimulatedDevice>();
        private Timer searchTimer;
        private bool isSearching;

        private BluetoothRadio(SimulatedDevice dongle)
        {
            this.dongle = dongle;
            this.AutoPairing = true;
            dongle.GnpHandler = this.Forward;
        }

        public event EventHandler<BluetoothDeviceInfo> DevicePaired;

        public event EventHandler<BluetoothDeviceInfo> DeviceDeleted;

#pragma warning disable 67 // the simulated devices never change while paired
        public event EventHandler<BluetoothDeviceInfo> PairedDeviceUpdated;
#pragma warning restore 67

        public event EventHandler<BluetoothDeviceInfo> PairedDeviceConnectionStateChanged;

        public event EventHandler<SearchResultInfo> DeviceSearchResult;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsSearching
        {
            get { return this.isSearching; }
        }

        public bool CanStopSearch
        {
            get { return this.isSearching; }
        }

        public bool AutoPairing { get; set; }

        public IList<BluetoothDeviceInfo> PairingList
        {
            get { return this.Paired.Select(this.Info).ToList(); }
        }

        public SimulatedDevice Connected
        {
            get { return this.Paired.FirstOrDefault(this.IsConnected); }
        }

        public IList<SimulatedDevice> Paired
        {
            get
            {
                lock (this.paired)
                {
                    return this.paired.ToList();
                }
            }
        }

        /// <summary>
        /// The radio of a dongle, kept with the simulated dongle as its pairings are.
        /// </summary>
        public static BluetoothRadio Of(SimulatedDevice dongle)
        {
            lock (dongle.States)
            {
                object radio;
                if (!dongle.States.TryGetValue("BluetoothRadio", out radio))
                {
                    radio = new BluetoothRadio(dongle);
                    dongle.States["BluetoothRadio"] = radio;
                }

                return (BluetoothRadio)radio;
            }
        }

        /// <summary>
        /// Reports the devices in range now; the search ends after timeout seconds.
        /// </summary>
        public void StartSearch(SearchType searchType, int timeout)
        {
            this.SetSearching(true);
            this.searchTimer = new Timer(state => this.SetSearching(false), null, timeout * 1000, Timeout.Infinite);
            foreach (var device in BluetoothRange.All)
            {
                this.DeviceSearchResult?.Invoke(this, new SearchResultInfo { ParentSerialNumber = this.dongle.SerialNumber, BluetoothAddress = device.SerialNumber, BluetoothName = device.ProductName });
            }
        }

        public void StopSearch()
        {
            this.searchTimer?.Dispose();
            this.SetSearching(false);
        }

        /// <summary>
        /// Pairs with the device in range at the address, and connects it unless another device is
        /// connected.
        /// </summary>
        public void Pair(string bluetoothAddress)
        {
            var device = BluetoothRange.All.FirstOrDefault(d => d.SerialNumber == bluetoothAddress);
            if (device == null)
            {
                throw new InvalidOperationException("No Bluetooth device in range at " + bluetoothAddress);
            }

            lock (this.paired)
            {
                this.paired.Remove(device);
                this.paired.Add(device);
            }

            if (this.Connected == null)
            {
                this.Plug(device);
            }

            this.DevicePaired?.Invoke(this, this.Info(device));
        }

        public void Connect(string bluetoothAddress)
        {
            var device = this.Find(bluetoothAddress);
            if (this.IsConnected(device))
            {
                return;
            }

            if (!BluetoothRange.All.Contains(device))
            {
                throw new IOException(bluetoothAddress + " is not in range");
            }

            if (this.Connected != null)
            {
                throw new InvalidOperationException("The dongle is connected to " + this.Connected.SerialNumber);
            }

            this.Plug(device);
            this.PairedDeviceConnectionStateChanged?.Invoke(this, this.Info(device));
        }

        public void Disconnect(string bluetoothAddress)
        {
            var device = this.Find(bluetoothAddress);
            if (this.IsConnected(device))
            {
                this.Unplug(device);
                this.PairedDeviceConnectionStateChanged?.Invoke(this, this.Info(device));
            }
        }

        /// <summary>
        /// Ends a connection only as it stands: over classic Bluetooth, at the GN protocol address
        /// the dongle reaches its device at.
        /// </summary>
        public void Disconnect(string bluetoothAddress, bool isClassic, int gnpAddress)
        {
            if (isClassic && gnpAddress == ConnectedGnpAddress)
            {
                this.Disconnect(bluetoothAddress);
            }
        }

        public void Delete(string bluetoothAddress)
        {
            var device = this.Find(bluetoothAddress);
            if (this.IsConnected(device))
            {
                this.Unplug(device);
            }

            lock (this.paired)
            {
                this.paired.Remove(device);
            }

            this.DeviceDeleted?.Invoke(this, this.Info(device));
        }

        private SimulatedDevice Find(string bluetoothAddress)
        {
            var device = this.Paired.FirstOrDefault(d => d.SerialNumber == bluetoothAddress);
            if (device == null)
            {
                throw new InvalidOperationException(bluetoothAddress + " is not paired");
            }

            return device;
        }

        private bool IsConnected(SimulatedDevice device)
        {
            return device.ParentSerialNumber == this.dongle.SerialNumber && SimulatedDevices.Find(device.DevicePath) == device;
        }

        private void Plug(SimulatedDevice device)
        {
            device.ParentSerialNumber = this.dongle.SerialNumber;
            SimulatedDevices.Plug(device);
        }

        private void Unplug(SimulatedDevice device)
        {
            SimulatedDevices.Unplug(device.DevicePath);
            device.ParentSerialNumber = null;
        }

        private GnpPacket Forward(GnpPacket request)
        {
            var device = this.Connected;
            if (device == null || request.DestinationAddress != ConnectedGnpAddress)
            {
                throw new IOException(string.Format("No device connected at GN protocol address {0}", request.DestinationAddress));
            }

            return device.HandleGnpPacket(request);
        }

        private void SetSearching(bool searching)
        {
            if (this.isSearching != searching)
            {
                this.isSearching = searching;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSearching"));
            }
        }

        private BluetoothDeviceInfo Info(SimulatedDevice device)
        {
            object majorType, subType;
            device.States.TryGetValue("MajorType", out majorType);
            device.States.TryGetValue("SubType", out subType);
            bool connected = this.IsConnected(device);

            Version firmwareVersion;
            Version.TryParse(this.dongle.FirmwareVersion, out firmwareVersion);
            string instanceId = string.Format(@"USB\VID_{0:X4}&PID_{1:X4}\{2}", this.dongle.VendorId, this.dongle.ProductId, this.dongle.SerialNumber);
            var parent = new ParentUsbHidDeviceInfo { VendorId = this.dongle.VendorId, ProductId = this.dongle.ProductId, ProductName = this.dongle.ProductName, FirmwareVersion = firmwareVersion, SerialNumber = this.dongle.SerialNumber, DeviceInstanceId = instanceId };
            parent.TopLevelCollections.Add(new UsbHidDeviceInterfaceInfo { Name = this.dongle.ProductName, DevicePath = this.dongle.DevicePath, VendorId = this.dongle.VendorId, ProductId = this.dongle.ProductId, FirmwareVersion = firmwareVersion, SerialNumber = this.dongle.SerialNumber, MainUsagePage = 0xFF00, MainUsagePageName = "Vendor-defined", ParentDeviceInstanceId = instanceId });

            return new BluetoothDeviceInfo
            {
                BluetoothAddress = device.SerialNumber,
                BluetoothName = device.ProductName,
                MajorType = majorType as int?,
                Identifier = subType as int?,
                ConnectionInfo = new ConnectionInfo
                {
                    ConnectionState = connected ? BluetoothConnectionState.Connected : BluetoothConnectionState.Disconnected,
                    ConnectionType = BluetoothConnectionType.Classic,
                    GnpAddress = connected ? ConnectedGnpAddress : 0
                },
                ParentUsbHidDeviceInfo = parent
            };
        }
    }
}
