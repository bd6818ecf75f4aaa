using System;

namespace FirmwareUpdateFeatureInterface
{
    public interface IFirmwareUpdateFeature
    {
        bool SupportsFirmwareUpdateCheckUrl { get; }

        Uri FirmwareUpdateCheckUrl { get; }

        bool CanStartFirmwareUpdate { get; }

        /// <summary>
        /// True while the device runs its firmware loader rather than its normal firmware.
        /// </summary>
        bool IsInFirmwareUpdateMode { get; }
    }
}
