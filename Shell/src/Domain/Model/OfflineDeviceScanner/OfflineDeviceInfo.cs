using System;

namespace Shell.Domain.Model.OfflineDeviceScanner
{
    /// <summary>
    /// A device known only from the device cache. Each id is null when it was not recorded.
    /// </summary>
    public class OfflineDeviceInfo
    {
        public Version FirmwareVersion { get; set; }
        public int? VendorId { get; set; }
        public int? ProductId { get; set; }
        public int? MajorType { get; set; }
        public int? SubType { get; set; }
        public string ProductName { get; set; }
        public string SerialNumber { get; set; }
        public bool SupportsFirmwareVersion { get; set; }
    }
}
