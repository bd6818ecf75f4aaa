using System;

namespace FirmwareUpdateOtaFeatureInterface
{
    /// <summary>
    /// Firmware update over the air, through a dongle.
    /// </summary>
    public interface IFirmwareUpdateOtaFeature
    {
        bool SupportsFirmwareUpdateOtaCheckUrl { get; }

        Uri FirmwareUpdateOtaCheckUrl { get; }
    }
}
