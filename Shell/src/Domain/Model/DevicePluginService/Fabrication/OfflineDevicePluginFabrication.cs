/*
 * Turns a scanned offline device record into a plugin. It copies the record into an
 * `OfflineDeviceIdentifier` and offers it to the loaded device-family factories. If none accepts
 * it, it falls back to `NonFactoryDevicePlugin`. Either result must pass a serial-number check
 * before it is returned.
 */
using System;
using System.Linq;
using DevicePluginInterface;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.Model.MEFParts;
using Shell.Domain.Model.OfflineDeviceScanner;

namespace Shell.Domain.Model.DevicePluginService.Fabrication
{
    internal static class OfflineDevicePluginFabrication
    {
        public static IDevicePlugin Create(IMEFParts mefParts, OfflineDeviceInfo deviceInfo)
        {
            // Every field of the record is copied one to one, so factories decide only on these
            // values.
            OfflineDeviceIdentifier deviceIdentifier = new OfflineDeviceIdentifier
            {
                FirmwareVersion = deviceInfo.FirmwareVersion,
                VendorId = deviceInfo.VendorId,
                ProductName = deviceInfo.ProductName,
                MajorType = deviceInfo.MajorType,
                SubType = deviceInfo.SubType,
                ProductId = deviceInfo.ProductId,
                SupportsFirmwareVersion = deviceInfo.SupportsFirmwareVersion,
                SerialNumber = deviceInfo.SerialNumber
            };

            // Factories are tried in the order `DeviceFamilyFactoryParts` yields them, and the
            // first whose `CanCreateInstance` returns true wins.
            var factory = mefParts.DeviceFamilyFactoryParts.FirstOrDefault(deviceFamilyFactoryPart => deviceFamilyFactoryPart.CanCreateInstance(deviceIdentifier));

            IDevicePlugin devicePlugin;
            if (factory != null)
            {
                Logger.Write("OfflineDevicePluginFabrication.Create: Creating offline device plugin using a factory");

                devicePlugin = factory.CreateInstance(deviceIdentifier);
                if (devicePlugin == null)
                {
                    throw new Exception("OfflineDevicePluginFabrication.Create: factory.CreateInstance returned null");
                }
            }
            else
            {
                Logger.Write("OfflineDevicePluginFabrication.Create: Creating offline device plugin (NonFactoryDevicePlugin)");

                devicePlugin = new NonFactoryDevicePlugin(deviceIdentifier);
            }

            // This check applies to factory plugins and the fallback alike. The fallback always
            // claims serial support for offline records, so a record with a null or empty serial
            // throws here.
            if (devicePlugin.SupportsSerialNumber && string.IsNullOrEmpty(devicePlugin.SerialNumber))
            {
                throw new Exception("OfflineDevicePluginFabrication.Create Missing serial number with the SupportsSerialNumber property equals true");
            }

            return devicePlugin;
        }
    }
}
