/*
 * Exposes a factory part that the host finds through MEF export, asks whether a device identifier
 * belongs to this device family, and then asks to build a PluginDevice for it. CanCreateInstance
 * gates CreateInstance. Identifiers that cast to UsbDeviceIdentifier pass for vendor id 0x0B0E and
 * six product ids. Offline identifiers pass only for four of those product ids, and only when both
 * ids have values. CreateInstance then picks the PluginDevice constructor by the identifier's
 * runtime type, while Version and Id describe the factory part itself.
 */
namespace BIZ2400_II
{
    using System;
    using System.ComponentModel.Composition;
    using System.Reflection;
    using DeviceFamilyFactoryPartInterface;
    using DevicePluginInterface;
    using Microsoft.Practices.EnterpriseLibrary.Logging;

    /// <summary>
    /// The Export attribute lets a MEF container discover this class under the
    /// IDeviceFamilyFactoryPart contract without any direct reference to it.
    /// </summary>
    [Export(typeof(IDeviceFamilyFactoryPart))]
    public class FamilyFactory : IDeviceFamilyFactoryPart
    {
        #region IDeviceFamilyFactoryPart

        /// <summary>
        /// Returns null when CanCreateInstance rejects the identifier, or when it matches none of
        /// the three handled types.
        /// </summary>
        public IDevicePlugin CreateInstance(DeviceIdentifier deviceId)
        {
            IDevicePlugin device = null;

            if (CanCreateInstance(deviceId))
            {
                // Order matters here: a type that passes both `is` tests gets the HID constructor,
                // which opens the device, and not the plain USB one, which builds a
                // firmware-update-mode instance.
                if (deviceId is UsbHidDeviceIdentifier)
                {
                    device = new PluginDevice(deviceId as UsbHidDeviceIdentifier);
                }
                else if (deviceId is UsbDeviceIdentifier)
                {
                    device = new PluginDevice(deviceId as UsbDeviceIdentifier);
                }
                else if (deviceId is OfflineDeviceIdentifier)
                {
                    device = new PluginDevice(deviceId as OfflineDeviceIdentifier);
                }
            }

            return device;
        }

        /// <summary>
        /// A null deviceId fails both casts and yields false.
        /// </summary>
        public bool CanCreateInstance(DeviceIdentifier deviceId)
        {
            UsbDeviceIdentifier usbDeviceId = deviceId as UsbDeviceIdentifier;
            // Example: vendor 0x0B0E with product 2412 returns true here, but the same product in
            // an offline identifier reaches the second block, which does not list 2412, and
            // returns false.
            if (usbDeviceId != null && usbDeviceId.VendorId == 0x0B0E)
            {
                switch (usbDeviceId.ProductId)
                {
                    case 2410:
                    case 2412:
                    case 9296:
                    case 9297:
                    case 9298:
                    case 9299:
                        return true;
                    default:
                        break;
                }
            }

            OfflineDeviceIdentifier offlineDeviceId = deviceId as OfflineDeviceIdentifier;
            if (offlineDeviceId != null)
            {
                // Offline ids are nullable, so an offline identifier missing either value is
                // rejected before any comparison.
                if (offlineDeviceId.VendorId != null && offlineDeviceId.ProductId != null)
                {
                    if (offlineDeviceId.VendorId == 0x0B0E)
                    {
                        switch (offlineDeviceId.ProductId)
                        {
                            case 9296:
                            case 9297:
                            case 9298:
                            case 9299:
                                return true;
                            default:
                                break;
                        }
                    }
                }
            }

            return false;
        }

        public Version Version
        {
            get
            {
                // Reports the version of the assembly containing this code, read again on each
                // call.
                return Assembly.GetExecutingAssembly().GetName().Version;
            }
        }

        public Guid Id
        {
            get
            {
                // A fixed GUID literal, built anew on each read but always equal, so the host sees
                // the same identity every time.
                return new Guid("3507A73B-E0D4-4103-953F-18013F53416F");
            }
        }

        #endregion
    }
}
