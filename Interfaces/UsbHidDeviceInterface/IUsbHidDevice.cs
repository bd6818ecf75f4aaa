namespace UsbHidDeviceInterface
{
    /// <summary>
    /// An opened HID device that carries GN protocol traffic. Implementations are disposable.
    /// </summary>
    public interface IUsbHidDevice
    {
    }
}
