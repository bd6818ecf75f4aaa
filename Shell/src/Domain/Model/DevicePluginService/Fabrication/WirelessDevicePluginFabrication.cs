/*
 * Turns information about a wireless child device into a device plugin. Create and CanCreate both
 * first build a ChildDeviceIdentifierEx from the child's fields and its parent's data. They then
 * ask the MEF-supplied device family factories whether any of them accepts that identifier. Create
 * uses the first factory that accepts it, or falls back to NonFactoryDevicePlugin when none does,
 * then checks the serial-number contract and writes tracking entries under the "RI" category.
 * CanCreate only reports whether some factory accepts the identifier; a false answer does not stop
 * Create, which still returns the fallback plugin.
 */
using System;
using System.Linq;

using ChildDeviceIdentifierEx;
using ChildDeviceScannerInterface;
using DevicePluginInterface;
using DeviceFamilyFactoryPartInterface;

using Shell.Domain.Model.MEFParts;
using UsbDeviceInfo;

using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Shell.Domain.Model.DevicePluginService.Fabrication
{
    static class WirelessDevicePluginFabrication
    {
        public static IDevicePlugin Create(IMEFParts mefParts, ChildDeviceInfo deviceInfo)
        {
            Logger.Write(string.Format("WirelessDevicePluginFabrication.Create for a {0}", deviceInfo.ChildDeviceName));

            var deviceIdentifier = BuildChildDeviceIdentifierEx(deviceInfo);

            // When several factories accept the identifier, the first one in the part collection's
            // order wins; null here means none accepted it.
            var factory = mefParts.DeviceFamilyFactoryParts.FirstOrDefault(deviceFamilyFactoryPart => deviceFamilyFactoryPart.CanCreateInstance(deviceIdentifier));

            IDevicePlugin device;

            if (factory != null)
            {
                Logger.Write(string.Format("WirelessDevicePluginFabrication.Create: Creating child device plugin for '{0}' using a factory", deviceInfo));

                device = factory.CreateInstance(deviceIdentifier);

                // A factory that accepts the identifier but then produces nothing is an error; it
                // does not fall back to NonFactoryDevicePlugin.
                if (device == null)
                {
                    throw new Exception("WirelessDevicePluginFabrication.Create: factory.CreateInstance returned null");
                }
            }
            else
            {
                Logger.Write("WirelessDevicePluginFabrication.Create: Creating child device plugin (NonFactoryDevicePlugin)");
                device = new NonFactoryDevicePlugin(deviceIdentifier);
            }

            // A plugin that claims serial-number support must report a serial, so both null and ""
            // throw; plugins without that support pass whatever their serial is.
            if (device.SupportsSerialNumber && string.IsNullOrEmpty(device.SerialNumber))
            {
                throw new Exception( "WirelessDevicePluginFabrication.Create Missing serial number with the SupportsSerialNumber property equals true");
            }

            Logger.Write(string.Format("[Track:Attached Devices.{0}]", device.ProductName), "RI");
            // The firmware track entry uses the version only when it is supported and known;
            // otherwise the product name gets an "_unknown" suffix, e.g. "Foo_unknown".
            if (device.SupportsFirmwareVersion && device.FirmwareVersion != null)
            {
                Logger.Write(string.Format("[Track:Firmware Versions.{0}_{1}]", device.ProductName, device.FirmwareVersion), "RI");
            }
            else
            {
                Logger.Write(string.Format("[Track:Firmware Versions.{0}_unknown]", device.ProductName), "RI");
            }

            return device;
        }

        public static bool CanCreate(IMEFParts mefParts, ChildDeviceInfo deviceInfo)
        {
            Logger.Write(string.Format("WirelessDevicePluginFabrication.CanCreate for a {0}", deviceInfo.ChildDeviceName));
            
            var deviceIdentifier = BuildChildDeviceIdentifierEx(deviceInfo);

            // Uses the same acceptance test as Create's factory lookup, and Any stops at the first
            // factory that accepts; the NonFactoryDevicePlugin fallback is not counted.
            return mefParts.DeviceFamilyFactoryParts.Any(deviceFamilyFactoryPart => deviceFamilyFactoryPart.CanCreateInstance(deviceIdentifier));
        }

        /// <summary>
        /// Throws on unusable parent data. Substring throws ArgumentOutOfRangeException if the
        /// parent serial is shorter than ParentDeviceSerialNumberFixedPartLength, and First throws
        /// InvalidOperationException if no top-level collection has main usage page 0xff00. For
        /// example, serial "ABCDEF12" with a fixed part length of 4 becomes "ABCD".
        /// </summary>
        private static ChildDeviceIdentifierEx.ChildDeviceIdentifierEx BuildChildDeviceIdentifierEx(ChildDeviceInfo deviceInfo)
        {            
            var deviceIdentifier = new ChildDeviceIdentifierEx.ChildDeviceIdentifierEx
                                       {
                                           ChildDeviceName = deviceInfo.ChildDeviceName,
                                           ChildDeviceSerialNumber = deviceInfo.ChildDeviceSerialNumber,
                                           ChildDeviceMajorType = deviceInfo.ChildDeviceMajorType,
                                           ChildDeviceSubType = deviceInfo.ChildDeviceSubType,
                                           ParentDeviceName = deviceInfo.ParentDeviceInfo.Name,
                                           ParentDeviceProductId = deviceInfo.ParentDeviceInfo.ProductId,
                                           ParentDeviceSerialNumber =deviceInfo.ParentDeviceInfo.SerialNumber.Substring(0, deviceInfo.ParentDeviceSerialNumberFixedPartLength),
                                           ParentDeviceUsbDevicePath = deviceInfo.ParentDeviceInfo.TopLevelCollections.First(x => x.MainUsagePage == 0xff00).DevicePath,
                                           ParentDeviceFirmwareVersion = deviceInfo.ParentDeviceInfo.FirmwareVersion.Clone() as Version,
                                           ParentDeviceInstanceId = deviceInfo.ParentDeviceInfo.DeviceInstanceId,
                                           ParentDeviceVendorId = deviceInfo.ParentDeviceInfo.VendorId,
                                       };

            // Copies each parent top-level collection field by field into a new
            // TopLevelCollection, including the 0xff00 collection already used above, and clones
            // each firmware Version.
            foreach (var x in deviceInfo.ParentDeviceInfo.TopLevelCollections)
            {
                deviceIdentifier.ParentDeviceTopLevelCollections.Add(new TopLevelCollection()
                {
                    ParentDeviceInstanceId = x.ParentDeviceInstanceId,
                    Name = x.Name,
                    DevicePath = x.DevicePath,
                    VendorId = x.VendorId,
                    SerialNumber = x.SerialNumber,
                    FirmwareVersion = x.FirmwareVersion.Clone() as Version,
                    MainUsagePage = x.MainUsagePage,
                    MainUsagePageName = x.MainUsagePageName,
                    ParentParentDeviceInstanceId = x.ParentParentDeviceInstanceId,
                    ProductId = x.ProductId
                });
            }

            return deviceIdentifier;
        }
    }
}
