/*
 * Describes one attached HID device. Its identity values are set once in the constructor, while
 * its top-level collection list starts empty and can still be added to, because only the
 * property's setter is private. ContainsDevicePath searches that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UsbDeviceInfo
{
    /// <summary>
    /// One attached HID device of the maker with its top-level collections.
    /// </summary>
    public class UsbHidDeviceInfo
    {
        public UsbHidDeviceInfo(int vendorId, int productId, string name, Version firmwareVersion, string serialNumber, string deviceInstanceId)
        {
            this.VendorId = vendorId;
            this.ProductId = productId;
            this.Name = name;
            this.FirmwareVersion = firmwareVersion;
            this.SerialNumber = serialNumber;
            this.DeviceInstanceId = deviceInstanceId;
            // The list starts empty, so ContainsDevicePath never meets a null list; a device with
            // no collections matches no path.
            this.TopLevelCollections = new List<UsbHidDeviceInterfaceInfo>();
        }

        public int VendorId { get; private set; }

        public int ProductId { get; private set; }

        public string Name { get; private set; }

        public Version FirmwareVersion { get; private set; }

        public string SerialNumber { get; private set; }

        public string DeviceInstanceId { get; private set; }

        public IList<UsbHidDeviceInterfaceInfo> TopLevelCollections { get; private set; }

        /// <summary>
        /// True when one of the device's top-level collections has this path.
        /// </summary>
        public bool ContainsDevicePath(string devicePath)
        {
            // String == is ordinal and case-sensitive, so a path that differs only in letter case
            // does not match. A null devicePath matches a collection whose DevicePath is null.
            return this.TopLevelCollections.Any(tlc => tlc.DevicePath == devicePath);
        }
    }
}
