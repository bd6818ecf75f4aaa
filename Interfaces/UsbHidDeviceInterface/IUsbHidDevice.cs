namespace UsbHidDeviceInterface
{
    /// <summary>
    /// An opened HID device that carries GN protocol traffic. Implementations are disposable.
    /// </summary>
    public interface IUsbHidDevice
    {
        /// <summary>
        /// The data of the device's feature report with this id.
        /// </summary>
        byte[] GetFeatureReport(byte reportId);

        void SetFeatureReport(byte reportId, byte[] data);
    }
}
