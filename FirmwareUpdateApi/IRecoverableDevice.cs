namespace FirmwareUpdateApi
{
    /// <summary>
    /// A device that is already in firmware update mode, for example after an interrupted update.
    /// </summary>
    public interface IRecoverableDevice
    {
        int FirmwareUpdateModeProductId { get; }
    }
}
