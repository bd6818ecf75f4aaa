using System;

namespace UsbDeviceInfo
{
    /// <summary>
    /// One HID top-level collection of a device, opened through its own device path.
    /// </summary>
    public class UsbHidDeviceInterfaceInfo
    {
        public string Name { get; set; }

        public string DevicePath { get; set; }

        public int VendorId { get; set; }

        public int ProductId { get; set; }

        public Version FirmwareVersion { get; set; }

        public string SerialNumber { get; set; }

        public int MainUsagePage { get; set; }

        public string MainUsagePageName { get; set; }

        public string ParentDeviceInstanceId { get; set; }

        public string ParentParentDeviceInstanceId { get; set; }
    }
}
