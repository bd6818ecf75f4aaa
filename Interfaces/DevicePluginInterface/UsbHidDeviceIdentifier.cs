/*
 * Adds HID details to the USB identifier. DevicePluginAdapter.UsbDevicePath reads DevicePath from
 * the USB context's identifier.
 */
using System;

namespace DevicePluginInterface
{
    public class UsbHidDeviceIdentifier : UsbDeviceIdentifier
    {
        public string DevicePath { get; set; }

        public string ProductName { get; set; }

        public Version FirmwareVersion { get; set; }

        public string SerialNumber { get; set; }

        public string DeviceInstanceId { get; set; }
    }
}
