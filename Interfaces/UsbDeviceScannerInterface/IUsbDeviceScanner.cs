using System.Collections.Generic;
using UsbDeviceInfo;

namespace UsbDeviceScannerInterface
{
    public delegate void UsbHidDevicesChangedHandler(UsbHidDeviceInfo deviceInfo);

    /// <summary>
    /// Watches for the maker's HID devices. Start begins scanning; the events arrive on the
    /// scanner's thread.
    /// </summary>
    public interface IUsbDeviceScanner
    {
        event UsbHidDevicesChangedHandler FenlarioUsbHidDeviceAdded;

        event UsbHidDevicesChangedHandler FenlarioUsbHidDeviceRemoved;

        IEnumerable<UsbHidDeviceInfo> AttachedFenlarioHidDevices { get; }

        void Start();
    }
}
