/*
 * Identifies a wireless device to the device family factory parts. It carries the device's own
 * name, serial number and nullable types, plus the parent dongle's name, USB ids, serial number,
 * path, firmware version and instance id. Every property is settable and none is validated.
 */
using System;

namespace DevicePluginInterface
{
    /// <summary>
    /// A wireless device reached through a USB dongle (its parent device).
    /// </summary>
    public class ChildDeviceIdentifier : DeviceIdentifier
    {
        public string ChildDeviceName { get; set; }

        public string ChildDeviceSerialNumber { get; set; }

        public int? ChildDeviceMajorType { get; set; }

        public int? ChildDeviceSubType { get; set; }

        public string ParentDeviceName { get; set; }

        public int ParentDeviceVendorId { get; set; }

        public int ParentDeviceProductId { get; set; }

        public string ParentDeviceSerialNumber { get; set; }

        public string ParentDeviceUsbDevicePath { get; set; }

        public Version ParentDeviceFirmwareVersion { get; set; }

        public string ParentDeviceInstanceId { get; set; }
    }
}
