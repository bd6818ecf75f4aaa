namespace FirmwareUpdateApi
{
    /// <summary>
    /// A headset that is updated over the air through a dongle.
    /// </summary>
    public interface IOtaDevice
    {
        /// <summary>
        /// True when the headset runs from external power, so its battery level does not matter.
        /// </summary>
        bool IsSelfPowered { get; }

        int FirmwareUpdateModeProductId { get; }
    }
}
