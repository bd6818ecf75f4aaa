/*
 * Describes one HID top-level collection of a parent dongle: its device path, USB ids, main usage
 * page, and the instance ids of the two levels above it.
 */
using System;

namespace ChildDeviceIdentifierEx
{
    public class TopLevelCollection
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
