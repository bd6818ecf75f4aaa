// Stand-in for the device plug-in part of the maker's Bluetooth dongles and USB Bluetooth adapters
// (not in the code): found through MEF as the other device parts are, it creates the plug-in of a
// simulated dongle (DonglePlugin.cs) for a HID identifier of one of their product ids.
using System;
using System.ComponentModel.Composition;
using System.Linq;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;

namespace BluetoothDongle
{
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        /// <summary>
        /// Dongles that search, pair and connect by Bluetooth address (classic and low energy).
        /// </summary>
        public static readonly int[] BleDongleProductIds = { 0x245D, 0x245E };

        /// <summary>
        /// Classic adapters, paired through their pairing mode.
        /// </summary>
        public static readonly int[] AdapterProductIds = { 0xA345, 0xA346 };

        public Guid Id
        {
            get { return new Guid("6B1C0E52-93A4-4F0B-8D55-2A7E4C19B3D1"); }
        }

        public Version Version
        {
            get { return new Version(1, 0); }
        }

        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            var usbId = deviceId as UsbHidDeviceIdentifier;
            return usbId != null && usbId.VendorId == 0x0B0E && (BleDongleProductIds.Contains(usbId.ProductId) || AdapterProductIds.Contains(usbId.ProductId));
        }

        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            if (!this.CanCreateInstance(deviceId))
            {
                return null;
            }

            var usbId = (UsbHidDeviceIdentifier)deviceId;
            return BleDongleProductIds.Contains(usbId.ProductId) ? new BleDonglePlugin(usbId) : new DonglePlugin(usbId);
        }
    }
}
