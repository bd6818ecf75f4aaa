// Stand-in for the maker's USB device scanner (Windows device enumeration and arrival/removal
// notifications): reports the maker's HID devices among the simulated devices of
// FenlarioHidDevice.SimulatedDevices, i.e. those with the maker's vendor id that are on their own
// USB port (no ParentSerialNumber) and not in a DFU mode (no "DfuMode" state). A device with a
// telephony side (the "Telephony" state of FenlarioTelephonyApi's stand-in) also has a telephony
// collection (usage page 0x0B) at its path.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using FenlarioHidDevice;
using UsbDeviceInfo;
using UsbDeviceScannerInterface;

namespace UsbDeviceScanner
{
    public class UsbDeviceScanner : IUsbDeviceScanner, IDisposable
    {
        internal const int FENLARIO_USB_VID = 0x0B0E;
        private const int VENDOR_DEFINED_USAGE_PAGE = 0xFF00;
        private const int TELEPHONY_USAGE_PAGE = 0x0B;

        private readonly object startLock = new object();
        private BlockingCollection<Action> notifications;

        public event UsbHidDevicesChangedHandler FenlarioUsbHidDeviceAdded;

        public event UsbHidDevicesChangedHandler FenlarioUsbHidDeviceRemoved;

        public IEnumerable<UsbHidDeviceInfo> AttachedFenlarioHidDevices
        {
            get { return SimulatedDevices.All.Where(IsFenlarioHidDevice).Select(CreateDeviceInfo).ToList(); }
        }

        /// <summary>
        /// Starts watching for devices that are added or removed; the events arrive on the
        /// scanner's thread.
        /// </summary>
        public void Start()
        {
            lock (this.startLock)
            {
                if (this.notifications != null)
                {
                    return;
                }

                this.notifications = new BlockingCollection<Action>();
                var thread = new Thread(Notify) { IsBackground = true, Name = "UsbDeviceScanner" };
                thread.Start(this.notifications);
            }

            SimulatedDevices.Plugged += OnPlugged;
            SimulatedDevices.Unplugged += OnUnplugged;
        }

        public void Dispose()
        {
            SimulatedDevices.Plugged -= OnPlugged;
            SimulatedDevices.Unplugged -= OnUnplugged;
            lock (this.startLock)
            {
                if (this.notifications != null)
                {
                    this.notifications.CompleteAdding();
                }
            }
        }

        internal static bool IsFenlarioHidDevice(SimulatedDevice device)
        {
            return device.VendorId == FENLARIO_USB_VID && device.ParentSerialNumber == null && !device.States.ContainsKey("DfuMode");
        }

        internal static UsbHidDeviceInfo CreateDeviceInfo(SimulatedDevice device)
        {
            Version firmwareVersion;
            Version.TryParse(device.FirmwareVersion, out firmwareVersion);
            string instanceId = string.Format(@"USB\VID_{0:X4}&PID_{1:X4}\{2}", device.VendorId, device.ProductId, device.SerialNumber);

            var deviceInfo = new UsbHidDeviceInfo(device.VendorId, device.ProductId, device.ProductName, firmwareVersion, device.SerialNumber, instanceId);
            Func<int, string, UsbHidDeviceInterfaceInfo> collection = (usagePage, usagePageName) => new UsbHidDeviceInterfaceInfo
            {
                Name = device.ProductName,
                DevicePath = device.DevicePath,
                VendorId = device.VendorId,
                ProductId = device.ProductId,
                FirmwareVersion = firmwareVersion,
                SerialNumber = device.SerialNumber,
                MainUsagePage = usagePage,
                MainUsagePageName = usagePageName,
                ParentDeviceInstanceId = instanceId
            };
            deviceInfo.TopLevelCollections.Add(collection(VENDOR_DEFINED_USAGE_PAGE, "Vendor-defined"));
            lock (device.States)
            {
                if (device.States.ContainsKey("Telephony"))
                {
                    deviceInfo.TopLevelCollections.Add(collection(TELEPHONY_USAGE_PAGE, "Telephony"));
                }
            }
            return deviceInfo;
        }

        private void OnPlugged(SimulatedDevice device)
        {
            if (IsFenlarioHidDevice(device))
            {
                UsbHidDeviceInfo deviceInfo = CreateDeviceInfo(device);
                Post(() => this.FenlarioUsbHidDeviceAdded?.Invoke(deviceInfo));
            }
        }

        private void OnUnplugged(SimulatedDevice device)
        {
            if (IsFenlarioHidDevice(device))
            {
                UsbHidDeviceInfo deviceInfo = CreateDeviceInfo(device);
                Post(() => this.FenlarioUsbHidDeviceRemoved?.Invoke(deviceInfo));
            }
        }

        private void Post(Action notification)
        {
            lock (this.startLock)
            {
                if (!this.notifications.IsAddingCompleted)
                {
                    this.notifications.Add(notification);
                }
            }
        }

        private static void Notify(object queue)
        {
            foreach (Action notification in ((BlockingCollection<Action>)queue).GetConsumingEnumerable())
            {
                try
                {
                    notification();
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("UsbDeviceScanner: event handler threw " + ex);
                }
            }
        }
    }
}
