// Stand-in for the maker's HID device access (opening a HID device through Windows): opens the
// simulated device of FenlarioHidDevice.SimulatedDevices at the device's vendor-defined
// top-level collection for GN protocol traffic.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenlarioHidDevice;
using UsbDeviceInfo;
using UsbHidDeviceInterface;

namespace UsbHidDevice
{
    public class UsbHidDevice : IUsbHidDevice, IDisposable
    {
        private const int VENDOR_DEFINED_USAGE_PAGE = 0xFF00;

        public UsbHidDevice(UsbHidDeviceInfo deviceInfo)
        {
            UsbHidDeviceInterfaceInfo collection = deviceInfo.TopLevelCollections.FirstOrDefault(tlc => tlc.MainUsagePage == VENDOR_DEFINED_USAGE_PAGE)
                ?? deviceInfo.TopLevelCollections.FirstOrDefault();
            if (collection == null || SimulatedDevices.Find(collection.DevicePath) == null)
            {
                throw new IOException("HID device not found: " + deviceInfo.Name);
            }

            this.DevicePath = collection.DevicePath;
            this.IsOpen = true;
        }

        public string DevicePath { get; private set; }

        public bool IsOpen { get; private set; }

        /// <summary>
        /// The simulated device keeps its feature reports in its States under "FeatureReports",
        /// by report id; a report never written reads as empty.
        /// </summary>
        public byte[] GetFeatureReport(byte reportId)
        {
            Dictionary<byte, byte[]> reports = this.FeatureReports();
            lock (reports)
            {
                byte[] data;
                return reports.TryGetValue(reportId, out data) ? data : new byte[0];
            }
        }

        public void SetFeatureReport(byte reportId, byte[] data)
        {
            Dictionary<byte, byte[]> reports = this.FeatureReports();
            lock (reports)
            {
                reports[reportId] = data;
            }
        }

        public void Dispose()
        {
            this.IsOpen = false;
        }

        private Dictionary<byte, byte[]> FeatureReports()
        {
            SimulatedDevice device = SimulatedDevices.Find(this.DevicePath);
            if (!this.IsOpen || device == null)
            {
                throw new IOException("Device not connected: " + this.DevicePath);
            }

            lock (device.States)
            {
                object reports;
                if (!device.States.TryGetValue("FeatureReports", out reports))
                {
                    reports = new Dictionary<byte, byte[]>();
                    device.States["FeatureReports"] = reports;
                }
                return (Dictionary<byte, byte[]>)reports;
            }
        }
    }
}
