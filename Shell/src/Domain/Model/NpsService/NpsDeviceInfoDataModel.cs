using System;

namespace Shell.Domain.Model.NpsService
{
    /// <summary>
    /// One device row of the rating report. The ids are hexadecimal text, null when the device
    /// has none.
    /// </summary>
    [Serializable]
    public class NpsDeviceInfoDataModel
    {
        public string ProductName { get; set; }
        public string DirectVersion { get; set; }
        public string VendorId { get; set; }
        public string ProductId { get; set; }
        public string MajorType { get; set; }
        public string Identifier { get; set; }
        public string Esn { get; set; }
        public string FirmwareVersion { get; set; }
        public bool IsRated { get; set; }
        public string SkuId { get; set; }
    }
}
