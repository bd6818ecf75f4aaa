/*
 * Builds a diagnostic report as a zip archive at the path in the message bag, with one entry per
 * topic. The report holds software and settings info, per-device details, softphone integration
 * states, the user's configuration files, firmware updater logs, OS information and installed
 * software. Each section is gathered into a list of strings, joined with Environment.NewLine and
 * written as one text entry. All entries go into the same archive file in turn, so the old file is
 * deleted before the first entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using DevicePluginInterface.Settings;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.DevicePluginMergeService;
using Shell.Domain.Model.SoftphoneIntegrationService;
using Shell.Foundation;
using Shell.Technical_Services;

namespace Shell.Domain.Model.DomainService
{
    using Environment = System.Environment;

    [ExcludeFromCodeCoverage]
    internal static class DiagnosticReport
    {
        /// <summary>
        /// Runs in a single pass with no state kept between calls, and reads each service only
        /// through the members shown here.
        /// </summary>
        public static void Create(RequestSaveDiagnosticReportMessageBag bag, IConfiguration configuration, IDevicePluginMergeService devicePluginMergeService, ISoftphoneIntegrationService softphoneIntegrationService)
        {
            // Delete any old file with the same name
            if (File.Exists(bag.FileName))
            {
                // Deleting first means the zip calls below, which all target bag.FileName, start
                // from no file rather than from a leftover report.
                File.Delete(bag.FileName);
            }

            // Add software info to report
            List<string> softwareData = new List<string>
            {
                string.Format("{0}",DateTime.Now.ToString("O", CultureInfo.CreateSpecificCulture("en-US"))),
                string.Empty,
                string.Format("{0} version {1}", Assembly.GetExecutingAssembly().CodeBase, Assembly.GetExecutingAssembly().GetName().Version),
                string.Empty,
                string.Format("Setting EnablePresence: {0}", configuration.GeneralSettings.EnablePresence),
                string.Format("Setting ShowDashboard: {0}", configuration.GeneralSettings.ShowDashboard),
                string.Format("Setting ShowNotConnectedDevicesInDashboard: {0}", configuration.GeneralSettings.ShowNotConnectedDevicesInDashboard),
                string.Format("Setting AutoCheckForUpdates: {0}", configuration.GeneralSettings.AutoCheckForUpdates),
                string.Format(string.Empty),
                string.Format("Working Set: {0} bytes", Environment.WorkingSet),
                string.Empty,
                string.Format("Application Data Folder: {0}{1}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"\Fenlario\Direct"),
                string.Empty
            };
            // The loaded-assembly lines follow the fixed header lines in the same text entry.
            softwareData.AddRange(LoadedAssemblies.GetList());

            // Empty strings in the list become blank lines once joined, which separates the
            // sections inside the text entry.
            ZipPackaging.AddTextFileToZip(bag.FileName, "RalmeVex.txt", string.Join(Environment.NewLine, softwareData), @".\");

            // Add device info to report
            List<string> deviceData = new List<string>();
            foreach (var device in devicePluginMergeService.DevicePlugins)
            {
                deviceData.Add(device.ProductName);
                // Zero means no product id is known, so the check further down leaves the USB
                // Product ID line out.
                var productId = 0;

                // Only these three identifier types carry a product id, and any other type leaves
                // productId at 0.
                if (device.Id is DevicePluginInterface.UsbHidDeviceIdentifier)
                {
                    productId = ((DevicePluginInterface.UsbHidDeviceIdentifier)device.Id).ProductId;
                }
                else if (device.Id is DevicePluginInterface.UsbDeviceIdentifier)
                {
                    productId = ((DevicePluginInterface.UsbDeviceIdentifier)device.Id).ProductId;
                }
                else if (device.Id is DevicePluginInterface.OfflineDeviceIdentifier)
                {
                    var identifier = device.Id as DevicePluginInterface.OfflineDeviceIdentifier;
                    // The offline identifier's ProductId can be null, and the cast runs only when
                    // it has a value.
                    if (identifier.ProductId != null)
                        productId = (int)identifier.ProductId;
                }

                if (productId != 0)
                    deviceData.Add(string.Format("USB Product ID: 0x{0:X04}", productId));
                if (device.SupportsSerialNumber)
                    deviceData.Add(string.Format("Serial number: {0}", device.SerialNumber));
                deviceData.Add(string.Format("Firmware version: {0}", device.FirmwareVersion));
                deviceData.Add(string.Format("USB connected: {0}", device.IsUsbConnected ? "Yes" : "No"));
                deviceData.Add(string.Format("Bluetooth connected: {0}", device.IsBluetoothConnected ? "Yes" : "No"));
                // The softphone-support line appears only for a device connected over USB.
                if (device.IsUsbConnected)
                {
                    deviceData.Add(string.Format("Supports softphone integration: {0}", device.SupportsSoftphoneIntegration ? "Yes" : "No"));
                }
                var list = device.DiagnosticsData;
                if (list != null && list.Count > 0)
                {
                    // The header is written only when the plugin gives a non-empty list, so a null
                    // or empty list adds nothing.
                    deviceData.Add("Plugin diagnostics data:");
                    foreach (var s in list)
                    {
                        deviceData.Add(s);
                    }
                }
                // Each group is written as a [Name] header followed by "name = value" lines.
                foreach (var sg in device.Settings.SettingsGroups)
                {
                    deviceData.Add(string.Format("[{0}]", sg.Name));
                    foreach (var s in sg.Settings)
                    {
                        // Each setting value is tested against five types one after another, and a
                        // value that matches none of them adds no line.
                        var bvalue = s.Value as BoolSettingValue;
                        if (bvalue != null)
                        {
                            deviceData.Add(string.Format("{0} = {1}", s.Name, bvalue.Value));
                        }

                        var lvalue = s.Value as ListSettingValue;
                        if (lvalue != null)
                        {
                            deviceData.Add(string.Format("{0} = {1}", s.Name, lvalue.Value));
                        }

                        var stvalue = s.Value as StaticTextSettingValue;
                        if (stvalue != null)
                        {
                            deviceData.Add(string.Format("{0} = {1}", s.Name, stvalue.Text));
                        }

                        var tvalue = s.Value as TextSettingValue;
                        if (tvalue != null)
                        {
                            deviceData.Add(string.Format("{0} = {1}", s.Name, tvalue.Value));
                        }

                        var bsvalue = s.Value as ButtonSettingValue;
                        if (bsvalue != null)
                        {
                            deviceData.Add(string.Format("{0} = {1}", s.Name, bsvalue.ButtonText));
                        }
                    }
                }
                // A blank line closes each device's block in Devices.txt.
                deviceData.Add(string.Empty);
            }
            ZipPackaging.AddTextFileToZip(bag.FileName, "Devices.txt", string.Join(Environment.NewLine, deviceData), @".\");

            // Add softphone info to report
            var softphoneData = softphoneIntegrationService.GetClonedIntegrationDataModels().Select(model => string.Format("{0}, Id:{1}, {2}{3}, {4}{5}", model.SoftphoneName, model.Id, model.State.Connected ? "Ready" : "Not ready", !String.IsNullOrEmpty(model.State.Information) ? ", " + model.State.Information : String.Empty, "SupportsAudioInputDevice: " + (model.SupportsAudioInputDevice ? "True" : "False"), model.SupportsAudioInputDevice ? (model.AudioInputDevice != null ? ", " + model.AudioInputDevice : ", No audio input reported") : String.Empty)).ToList();
            // Each integration becomes one line, so a connected model named "X" with Id 3, no
            // information text and no audio input support gives "X, Id:3, Ready,
            // SupportsAudioInputDevice: False". A model that supports audio input but reports no
            // device ends with ", No audio input reported".
            ZipPackaging.AddTextFileToZip(bag.FileName, "SoftphoneIntegrations.txt", string.Join(Environment.NewLine, softphoneData), @".\");

            // Add user config to report
            string[] userConfigFiles = Directory.GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Fenlario\Direct\");
            // Directory.GetFiles returns only top-level files, so subfolders of the application
            // data folder are not copied, and each file goes into the archive's AppData folder.
            foreach (var file in userConfigFiles)
            {
                ZipPackaging.AddFileToZip(bag.FileName, file, @".\AppData\");
            }
            String logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Fenlario\FenlarioFirmwareUpdater\LogFiles\FirmwareUpdateLog.txt");
            // Each firmware updater log is added only if it exists, so a missing log leaves no
            // entry behind.
            if (File.Exists(logFile))
            {
                ZipPackaging.AddFileToZip(bag.FileName, logFile, @".\FwuLogFiles\");
            }
            String oldLogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Fenlario\SitelFwu.log");
            if (File.Exists(oldLogFile))
            {
                // Both logs share the FwuLogFiles folder in the archive.
                ZipPackaging.AddFileToZip(bag.FileName, oldLogFile, @".\FwuLogFiles\");
            }

            // Add OS information to report
            var osInformation = string.Join(Environment.NewLine, Technical_Services.OsInformation.GetList());
            // The OS details list is joined into one text entry in the same way as the earlier
            // sections.
            ZipPackaging.AddTextFileToZip(bag.FileName, "OsInformation.txt", osInformation, @".\");

            // Add Installed Software information to report
            var installedSoftware = string.Join(Environment.NewLine, Technical_Services.InstalledSoftware.GetList());
            // The installed software list is the last entry added, and the archive is complete
            // once this call returns.
            ZipPackaging.AddTextFileToZip(bag.FileName, "InstalledSoftware.txt", installedSoftware, @".\");
        }
    }
}
