namespace DevicePluginInterface
{
    /// <summary>
    /// A USB device that is not (or not yet) a HID device, e.g. a device in firmware update mode.
    /// </summary>
    public class UsbDeviceIdentifier : DeviceIdentifier
    {
        public int VendorId { get; set; }

        public int ProductId { get; set; }
    }
}
