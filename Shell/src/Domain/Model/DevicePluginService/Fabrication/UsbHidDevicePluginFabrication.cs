/*
 * Builds a plugin for an attached USB HID device. It copies the device and each of its top-level
 * collections into an extended identifier and picks one collection's device path. It then offers
 * the identifier to the device-family factories, falling back to `NonFactoryDevicePlugin`. After
 * the serial-number check, it writes tracking log entries for the product, its product id and its
 * firmware version.
 */
using System.Linq;
using DevicePluginInterface;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.Model.MEFParts;
using UsbDeviceInfo;
using System;
using UsbHidDeviceIdentifierEx;
using ChildDeviceIdentifierEx;

namespace Shell.Domain.Model.DevicePluginService.Fabrication
{
    public static class UsbHidDevicePluginFabrication
    {
        public static IDevicePlugin Create(IMEFParts mefParts, UsbHidDeviceInfo deviceInfo)
        {
            Logger.Write(string.Format("UsbHidDevicePluginFabrication.Create for a {0}", deviceInfo.Name));

            UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx deviceIdentifier = new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx
            {
                ProductId = deviceInfo.ProductId,
                VendorId = deviceInfo.VendorId,
                ProductName = deviceInfo.Name,
                FirmwareVersion = deviceInfo.FirmwareVersion,
                SerialNumber = deviceInfo.SerialNumber,
                DeviceInstanceId = deviceInfo.DeviceInstanceId
            };

            //Append toplevel colections
            foreach (UsbHidDeviceInterfaceInfo topLevelCollection in deviceInfo.TopLevelCollections)
            {
                // Collections are added in the device's order, so identifier indexes match
                // `deviceInfo.TopLevelCollections` indexes.
                UsbHidDeviceIdentifierEx.TopLevelCollection identifierTopLevelCollection = new UsbHidDeviceIdentifierEx.TopLevelCollection
                {
                    VendorId = topLevelCollection.VendorId,
                    ProductId = topLevelCollection.ProductId,
                    Name = topLevelCollection.Name,
                    FirmwareVersion = topLevelCollection.FirmwareVersion,
                    SerialNumber = topLevelCollection.SerialNumber,
                    DevicePath = topLevelCollection.DevicePath,
                    ParentDeviceInstanceId = topLevelCollection.ParentDeviceInstanceId,
                    ParentParentDeviceInstanceId = topLevelCollection.ParentParentDeviceInstanceId,
                    MainUsagePage = topLevelCollection.MainUsagePage,
                    MainUsagePageName = topLevelCollection.MainUsagePageName
                };
                deviceIdentifier.TopLevelCollections.Add(identifierTopLevelCollection);
            }

            // The device path priority is: first a collection with usage page `0xFF00`, then one
            // with `0x0B`, then the first collection. For example, pages `0x0C` and `0x0B` give
            // the `0x0B` collection's path.
            UsbHidDeviceInterfaceInfo uploadInterface = deviceInfo.TopLevelCollections.FirstOrDefault(d => d.MainUsagePage == 0xFF00);
            if (uploadInterface != null)
            {
                deviceIdentifier.DevicePath = uploadInterface.DevicePath;
            }
            else
            {
                UsbHidDeviceInterfaceInfo dialingInterface = deviceInfo.TopLevelCollections.FirstOrDefault(d => d.MainUsagePage == 0x0B);
                if (dialingInterface != null)
                {
                    deviceIdentifier.DevicePath = dialingInterface.DevicePath;
                }
                else if (deviceInfo.TopLevelCollections.Any())
                {
                    deviceIdentifier.DevicePath = deviceInfo.TopLevelCollections[0].DevicePath;
                }
                else
                {
                    // A device with no collections fails here, before any factory is asked.
                    throw new Exception("No TopLevelCollections items");
                }
            }

            // The path chosen above is already on the identifier, so factories can use it when
            // deciding.
            var factory = mefParts.DeviceFamilyFactoryParts.FirstOrDefault(deviceFamilyFactoryPart => deviceFamilyFactoryPart.CanCreateInstance(deviceIdentifier));

            IDevicePlugin devicePlugin = null;
            if (factory != null)
            {
                Logger.Write("UsbHidDevicePluginFabrication.Create: Creating Usb Hid device plugin using a factory");

                devicePlugin = factory.CreateInstance(deviceIdentifier);
                if (devicePlugin == null)
                {
                    // A factory that accepted but returned null is an error, not a reason to fall
                    // back.
                    throw new Exception("UsbHidDevicePluginFabrication.Create: factory.CreateInstance returned null");
                }
            }
            else
            {
                Logger.Write("UsbHidDevicePluginFabrication.Create: Creating offline device plugin (NonFactoryDevicePlugin)");

                devicePlugin = new NonFactoryDevicePlugin(deviceIdentifier);
            }

            // This guards plugins that claim serial support but have no serial, whether they come
            // from a factory or the fallback.
            if (devicePlugin.SupportsSerialNumber && string.IsNullOrEmpty(devicePlugin.SerialNumber))
            {
                throw new Exception("UsbHidDevicePluginFabrication.Create Missing serial number with the SupportsSerialNumber property equals true");
            }

            //Create event for all device plugins, so we can see what product we are starting
            Logger.Write(string.Format("[Track:Attached Devices.{0}]", devicePlugin.ProductName), "RI");
            // The PID line is written only when the plugin's `Id` is a `UsbHidDeviceIdentifier`.
            // `X4` gives four uppercase hex digits, so `ProductId` 2587 logs as `0x0A1B`.
            if (devicePlugin.Id is UsbHidDeviceIdentifier)
            {
                Logger.Write(string.Format("[Track:Attached Devices (PID).0x{0:X4}]", (devicePlugin.Id as UsbHidDeviceIdentifier).ProductId), "RI");
            }

            // The plugin's own firmware version is preferred, and the raw device info is used
            // otherwise. For example, a plugin without firmware support on a device reporting 1.2
            // logs `Name_1.2`.
            Version firmwareVersion = null;
            if (devicePlugin.SupportsFirmwareVersion && devicePlugin.FirmwareVersion != null)
            {
                firmwareVersion = devicePlugin.FirmwareVersion;
            }
            else
            {
                if (deviceInfo.FirmwareVersion != null)
                    firmwareVersion = deviceInfo.FirmwareVersion;
            }

            if (firmwareVersion != null)
            {
                Logger.Write(string.Format("[Track:Firmware Versions.{0}_{1}]", devicePlugin.ProductName, firmwareVersion), "RI");
            }
            else
            {
                // With neither source giving a version, the entry ends in `_unknown` so every
                // product still gets a firmware line.
                Logger.Write(string.Format("[Track:Firmware Versions.{0}_unknown]", devicePlugin.ProductName), "RI");
            }


            return devicePlugin;
        }
    }
}
