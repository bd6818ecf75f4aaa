using System;

namespace DevicePluginInterface
{
    /// <summary>
    /// A device known from an earlier session but not attached now. Each id is null when it was
    /// not recorded.
    /// </summary>
    public class OfflineDeviceIdentifier : DeviceIdentifier
    {
        public int? VendorId { get; set; }

        public int? ProductId { get; set; }

        public int? MajorType { get; set; }

        public int? SubType { get; set; }

        public string SerialNumber { get; set; }

        public string ProductName { get; set; }

        public bool SupportsFirmwareVersion { get; set; }

        public Version FirmwareVersion { get; set; }
    }
}
