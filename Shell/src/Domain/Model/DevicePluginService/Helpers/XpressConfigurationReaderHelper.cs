/*
 * Collects the parameter ids a device's configuration fixes, reading XML files from the `Device
 * Updater` folder beside the application. `DeviceInfo.xml` maps USB vendor and product ids to
 * configuration file names. Each of those files lists parameters, and any whose value is not
 * "Leave unchanged" counts as protected. The result is a de-duplicated id list, which is empty
 * when the file is missing, the device is not USB HID, or nothing matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DevicePluginInterface;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Shell.Domain.Model.DevicePluginService.Helpers
{
    internal static class XpressConfigurationReaderHelper
    {
        public static List<int> GetProtectedIds(IDevicePlugin devicePlugin)
        {
            Logger.Write("XpressConfigurationReaderHelper.GetProtectedIds: Start");

            List<int> protectedIds = new List<int>();

            string appPath = AppDomain.CurrentDomain.BaseDirectory;
            string deviceInfoFilePath = appPath + "\\Device Updater\\DeviceInfo.xml";
            // A missing `DeviceInfo.xml` returns the empty list without logging anything.
            if (File.Exists(deviceInfoFilePath))
            {
                Logger.Write(string.Format("XpressConfigurationReaderHelper.GetProtectedIds: Loading {0}", deviceInfoFilePath));

                try
                {
                    //Remark: We have three different logical levels (always in that order):
                    //(1) Lookup devices in "DeviceInfo.xml"
                    //(2) Lookup the configuration files of those devices.
                    //(3) Lookup the parameters which are fixed.

                    XDocument deviceInfo = XDocument.Load(deviceInfoFilePath);
                    // Only USB HID identifiers are looked up; any other identifier yields an empty
                    // list.
                    var usbId = devicePlugin.Id as UsbHidDeviceIdentifier;

                    if (usbId != null)
                    {
                        // Ids are parsed as hex. Because `&&` binds tighter than `||`, each test
                        // is (has "0x" and the rest matches) or the whole value matches. For
                        // example, "0x0B0E" becomes "0B0E", which is 2830. A device without both
                        // attributes throws and ends the whole lookup. Devices lacking a
                        // configuration or filename element are skipped. The query runs lazily
                        // inside the loop below.
                        var deviceNodes = deviceInfo.Descendants("device")
                                                                .Where(device => (device.Attribute("usbVendorId").Value.StartsWith("0x")
                                                                                    && Convert.ToInt32(device.Attribute("usbVendorId").Value.Substring(2), 16) == usbId.VendorId
                                                                                    || Convert.ToInt32(device.Attribute("usbVendorId").Value, 16) == usbId.VendorId)
                                                                                    &&
                                                                                    (device.Attribute("usbProductId").Value.StartsWith("0x")
                                                                                    && Convert.ToInt32(device.Attribute("usbProductId").Value.Substring(2), 16) == usbId.ProductId
                                                                                    || Convert.ToInt32(device.Attribute("usbProductId").Value, 16) == usbId.ProductId))
                                                                .Select(device => new { Device = device, ConfigurationElement = device.Element("configuration") })
                                                                .Where(a => a.ConfigurationElement != null)
                                                                .Select(a => new { a.Device, a.ConfigurationElement, FilenameElement = a.ConfigurationElement.Element("filename") })
                                                                .Where(a => a.FilenameElement != null)
                                                                .Select(a => a.FilenameElement.Value);

                        foreach(var deviceSettingsFile in deviceNodes)
                        {
                            // File names in `DeviceInfo.xml` are taken relative to the `Device
                            // Updater` folder.
                            string settingsFilePath = appPath + "\\Device Updater\\" + deviceSettingsFile;
                            Logger.Write(string.Format("XpressConfigurationReaderHelper.GetProtectedIds: Loading settings file {0}", settingsFilePath));

                            // A parameter counts as fixed only if it has a value element whose
                            // text is not "Leave unchanged", compared without regard to case. A
                            // parameter with no value element is skipped.
                            var fixedIds = XDocument.Load(settingsFilePath).Descendants("parameter").Select(parameter => new { Parameter = parameter, ValueElement = parameter.Element("value") })
                                                            .Where(a => a.ValueElement != null && !a.ValueElement.Value.Equals("Leave unchanged", StringComparison.InvariantCultureIgnoreCase))
                                                            .Select(a => a.Parameter.Attribute("id").Value);

                            foreach(var id in fixedIds)
                            {
                                // Ids are parsed as decimal, so a non-numeric id throws into the
                                // catch below.
                                int intId = Convert.ToInt32(id);
                                // An id fixed by several matched files is added once, keeping the
                                // order it was first seen.
                                if (!protectedIds.Contains(intId))
                                {
                                    protectedIds.Add(intId);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure is logged with its message only, and the ids gathered before the
                    // failure are still returned.
                    Logger.Write(string.Format("XpressConfigurationReaderHelper.GetProtectedIds: Got an exception {0}", e.Message));
                }

            }

            // The result is never null; callers get an empty list when nothing is protected.
            return protectedIds;
        }
    }
}
