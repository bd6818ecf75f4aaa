// Stand-in for the maker's USB helper functions (Windows device and driver-installation
// queries), answered from the simulated devices of FenlarioHidDevice.SimulatedDevices. A device
// whose driver Windows is still installing has the state "DriverInstallationInProgress" = true.
using System.Linq;
using FenlarioHidDevice;

namespace UsbDeviceScanner
{
    public static class UsbUtilities
    {
        /// <summary>
        /// True when a USB device with these ids is attached, in whatever mode.
        /// </summary>
        public static bool IsUsbDevicePresent(int vendorId, int productId)
        {
            return SimulatedDevices.All.Any(device => device.VendorId == vendorId && device.ProductId == productId && device.ParentSerialNumber == null);
        }

        public static bool IsDriverInstallationInProgress()
        {
            return SimulatedDevices.All.Any(device => device.States.ContainsKey("DriverInstallationInProgress") && (bool)device.States["DriverInstallationInProgress"]);
        }
    }
}
