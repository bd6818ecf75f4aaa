/*
 * Keeps three lists of device plugins, for USB HID devices, offline devices and wireless child
 * devices, in step with what three scanners report. Scanner events are turned into actions on the
 * shared work queue. Each queued action creates or removes a plugin, registers USB and offline
 * plugins with the feature service, raises the matching added or removed event and logs the new
 * list size. Initialize must run first: its queued action subscribes to the scanners and then
 * replays the devices they already know. The Bluetooth methods can skip the queue when passed
 * false.
 */
namespace Shell.Domain.Model.DevicePluginService
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ChildDeviceScannerInterface;
    using DevicePluginInterface;
    using FeatureService;
    using FirmwareUpdateFeatureInterface;
    using Helpers;
    using Microsoft.Practices.EnterpriseLibrary.Logging;
    using MEFParts;
    using OfflineDeviceScanner;
    using UsbDeviceInfo;
    using UsbDeviceScannerInterface;
    using Fabrication;
    using System.Threading.Tasks;
    using System.Threading;

    /// <summary>
    /// The six events are raised synchronously inside the try block of the handler that raises
    /// them, so an exception from a subscriber is reported to the error reporting service like a
    /// failure of that handler.
    /// </summary>
    public class DevicePluginService : IDevicePluginService
    {
        public event DevicePluginHandler UsbDevicePluginAdded;
        public event DevicePluginHandler UsbDevicePluginRemoved;
        public event DevicePluginHandler OfflineDevicePluginAdded;
        public event DevicePluginHandler OfflineDevicePluginRemoved;
        public event DevicePluginHandler WirelessDevicePluginAdded;
        public event DevicePluginHandler WirelessDevicePluginRemoved;

        /// <summary>
        /// Product ids of the parent USB devices whose child devices get a wireless plugin; a child
        /// whose parent has any other id is ignored on connect and on disconnect.
        /// </summary>
        private const int LINK_360_MS_PID = 0xA345;
        private const int LINK_360_UC_PID = 0xA346;
        private const int LINK_370_MS_PID = 0x245E;
        private const int LINK_370_UC_PID = 0x245D;

        #region dependencies
        private readonly IUsbDeviceScanner usbDeviceScanner;
        private readonly IOfflineDeviceScanner offlineDeviceScanner;
        private readonly IChildDeviceScanner wirelessDeviceScanner;
        private readonly Shell.Domain.Model.Configuration.IConfiguration configuration;
        private readonly Shell.Domain.Model.ErrorReportingService.IErrorReportingService errorReportingService;
        private readonly IMEFParts mefParts;
        private readonly IFeatureService featureService;
        private readonly Shell.Domain.Synchronization.IWorkQueue workQueue;
        #endregion
        /// <summary>
        /// The public properties below return these lists themselves, not copies, so callers see
        /// later changes; the lists have no locks and are changed only inside the handlers below.
        /// </summary>
        private readonly List<IDevicePlugin> offlineDevicePlugins;
        private readonly List<IDevicePlugin> usbDevicePlugins;
        private readonly List<IDevicePlugin> wirelessDevicePlugins;

        public IEnumerable<IDevicePlugin> OfflineDevicePlugins { get { return offlineDevicePlugins; } }
        public IEnumerable<IDevicePlugin> UsbDevicePlugins { get { return usbDevicePlugins; } }
        public IEnumerable<IDevicePlugin> WirelessDevicePlugins { get { return wirelessDevicePlugins; } }

        public DevicePluginService(IMEFParts mefParts,
                                   Shell.Domain.Synchronization.IWorkQueue workQueue,
                                   IUsbDeviceScanner usbDeviceScanner,
                                   IOfflineDeviceScanner offlineDeviceScanner,
                                   IChildDeviceScanner wirelessDeviceScanner,
                                   Shell.Domain.Model.Configuration.IConfiguration configuration,
                                   IFeatureService featureService,
                                   Shell.Domain.Model.ErrorReportingService.IErrorReportingService errorReportingService)
        {
            this.mefParts = mefParts;
            this.workQueue = workQueue;
            this.offlineDeviceScanner = offlineDeviceScanner;
            this.usbDeviceScanner = usbDeviceScanner;
            this.wirelessDeviceScanner = wirelessDeviceScanner;
            this.configuration = configuration;
            this.featureService = featureService;
            this.errorReportingService = errorReportingService;
            this.offlineDevicePlugins = new List<IDevicePlugin>();
            this.usbDevicePlugins = new List<IDevicePlugin>();
            this.wirelessDevicePlugins = new List<IDevicePlugin>();
        }

        /// <summary>
        /// Subscribing and the replay of already known devices run in one queued action; an added
        /// event raised during the replay is queued as its own action. If a USB or wireless device
        /// arrives both ways, the duplicate checks in the add methods skip the second one, while
        /// offline devices are added without such a check.
        /// </summary>
        public void Initialize()
        {
            Logger.Write("Starting DevicePluginService");
            
            // This must happen on the worker thread.
            Action addingDevicesAction = () =>
            {
                this.offlineDeviceScanner.DeviceAdded += OnOfflineDeviceAdded;
                this.offlineDeviceScanner.DeviceRemoved += OnOfflineDeviceRemoved;

                this.usbDeviceScanner.FenlarioUsbHidDeviceAdded += OnFenlarioHidUsbDeviceAdded;
                this.usbDeviceScanner.FenlarioUsbHidDeviceRemoved += OnFenlarioHidUsbDeviceRemoved;

                this.wirelessDeviceScanner.ChildDeviceConnected += OnChildDeviceConnected;
                this.wirelessDeviceScanner.ChildDeviceDisconnected += OnChildDeviceDisconnected;

                // Replays devices the scanners already knew before the subscriptions above,
                // offline first, then USB, then wireless.
                foreach (OfflineDeviceInfo deviceInfo in this.offlineDeviceScanner.OfflineDevices)
                {
                    OfflineDeviceAdded(deviceInfo);
                }

                foreach (UsbHidDeviceInfo deviceInfo in this.usbDeviceScanner.AttachedFenlarioHidDevices)
                {
                    FenlarioHidUsbDeviceAdded(deviceInfo);
                }

                foreach (ChildDeviceInfo deviceInfo in wirelessDeviceScanner.ConnectedChildDevices)
                {
                    ChildDeviceConnected(deviceInfo);
                }
            };

            this.workQueue.AddWork(addingDevicesAction);
        }

        /// <summary>
        /// Runs on the caller's thread, not on the work queue, and re-applies the configured
        /// softphone to each USB plugin; offline and wireless plugins are not touched.
        /// </summary>
        public void SoftphoneIntegrationAddedOrUpdated()
        {
            foreach (var plugin in usbDevicePlugins)
            {
                UpdatePreferredSoftphone(plugin, this.configuration, this.mefParts);
            }
        }

        /// <summary>
        /// With queue set to false, the whole connect logic, including the product id filter and
        /// the duplicate check, runs at once on the caller's thread instead of on the work queue.
        /// </summary>
        public void AddBluetoothDevice(ChildDeviceInfo deviceInfo, bool queue = true)
        {
            Action action = () =>
            {
                ChildDeviceConnected(deviceInfo);
            };

            if (queue)
            {
                workQueue.AddWork(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Unlike the scanner's disconnect handler, this does not filter by parent product id
        /// before queueing; for a parent with no plugin, ChildDeviceDisconnected finds no match and
        /// only logs the count.
        /// </summary>
        public void RemoveBluetoothDevice(ChildDeviceInfo deviceInfo, bool queue = true)
        {
            Action action = () =>
            {
                ChildDeviceDisconnected(deviceInfo);
            };

            if (queue)
            {
                workQueue.AddWork(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Scanner callback that only queues the work, so plugin creation runs on the work queue
        /// rather than on the scanner's thread.
        /// </summary>
        private void OnFenlarioHidUsbDeviceAdded(UsbHidDeviceInfo deviceInfo)
        {
            Action action = () =>
            {
                FenlarioHidUsbDeviceAdded(deviceInfo);
            };

            this.workQueue.AddWork(action);
        }

        /// <summary>
        /// Steps in order: skip if a USB plugin already has a device path this device contains,
        /// create the plugin, drop it if null or in firmware update mode, apply softphone settings,
        /// set protected parameter ids when configuration.XpressDeployed is true, then register it
        /// with the feature service, add it to the list and raise UsbDevicePluginAdded. An
        /// exception from any step, a subscriber included, is reported and keeps the steps already
        /// done; a throwing subscriber leaves the plugin listed and registered but skips the count
        /// log.
        /// </summary>
        private void FenlarioHidUsbDeviceAdded(UsbHidDeviceInfo deviceInfo)
        {
            try
            {
                // OfType drops identifiers that aren't UsbHidDeviceIdentifier, so only USB HID
                // plugins take part in the duplicate check.
                if (this.usbDevicePlugins.Select(usbDevicePlugin => usbDevicePlugin.Id).OfType<UsbHidDeviceIdentifier>().Any(usbHidDeviceinfo => deviceInfo.ContainsDevicePath(usbHidDeviceinfo.DevicePath)))
                {
                    Logger.Write(String.Format("USB device plugin for a {0} with the same USB device path already exists. Skip this plugin.",
                                    deviceInfo.Name));
                    return;
                }

                IDevicePlugin devicePlugin = UsbHidDevicePluginFabrication.Create(mefParts, deviceInfo);
                if (devicePlugin == null)
                {
                    Logger.Write(String.Format("Could not create device plugin for a {0}. Factory returned null.", deviceInfo.Name));
                    return;
                }

                // A device in firmware update mode gets no plugin, is not added to the list and
                // raises no event. The plugin created for it is released.
                if (devicePlugin is IFirmwareUpdateFeature && (devicePlugin as IFirmwareUpdateFeature).IsInFirmwareUpdateMode)
                {
                    Logger.Write(String.Format("Device ({0} - {1}) detected in firmware update mode.", devicePlugin.ProductName, devicePlugin.SerialNumber));
                    devicePlugin.Dispose();
                    return;
                }
                // Done before the plugin is registered or announced, so subscribers already see
                // its available softphones and preferred softphone setting.
                UpdatePreferredSoftphone(devicePlugin, this.configuration, this.mefParts);

                Logger.Write(String.Format("Add FenlarioHidDevice Plugin for a {0}", deviceInfo.Name));

                if (this.configuration.XpressDeployed)
                {
                    SetXpressProtectedSetting(devicePlugin);
                }
                this.featureService.AddDevicePlugin(devicePlugin);
                this.usbDevicePlugins.Add(devicePlugin);

                if (UsbDevicePluginAdded != null)
                {
                    UsbDevicePluginAdded(devicePlugin);
                }

                // Logs the new list size; see TrackAttachedDeviceCount.
                TrackAttachedDeviceCount();
            }
            catch (Exception ex)
            {
                this.errorReportingService.ReportError(ex, "Exception in DevicePluginService.OnFenlarioHidUsbDeviceAdded", true);
            }
        }

        private void OnFenlarioHidUsbDeviceRemoved(UsbHidDeviceInfo deviceInfo)
        {
            Action action = () =>
            {
                FenlarioHidUsbDeviceRemoved(deviceInfo);
            };

            this.workQueue.AddWork(action);
        }

        /// <summary>
        /// Finds the first USB plugin whose device path the removed device contains, unregisters it
        /// from the feature service, removes it from the list and raises UsbDevicePluginRemoved
        /// while the plugin is still undisposed. The break right after Remove ends the foreach
        /// before it enumerates the changed list, so at most one plugin is removed per call. If
        /// nothing matches, only the count log runs.
        /// </summary>
        private void FenlarioHidUsbDeviceRemoved(UsbHidDeviceInfo deviceInfo)
        {
            try
            {
                foreach (IDevicePlugin devicePlugin in this.usbDevicePlugins)
                {
                    UsbHidDeviceIdentifier devIdentifier = devicePlugin.Id as UsbHidDeviceIdentifier;
                    if (devIdentifier == null)
                    {
                        continue;
                    }

                    if (deviceInfo.ContainsDevicePath(devIdentifier.DevicePath))
                    {
                        Logger.Write(String.Format("Dispose FenlarioHidDevice Plugin for a {0} started", deviceInfo.Name));
                        this.featureService.RemoveDevicePlugin(devicePlugin);
                        this.usbDevicePlugins.Remove(devicePlugin);

                        if (UsbDevicePluginRemoved != null)
                        {
                            UsbDevicePluginRemoved(devicePlugin);
                        }

                        // Copy captured by the task; disposal runs on a thread-pool task after a
                        // 3000 ms sleep, so this handler and the work queue move on without
                        // waiting for Dispose, and the plugin stays undisposed for about three
                        // seconds after subscribers got the removed event.
                        var tempPlugin = devicePlugin;
                        Task.Factory.StartNew(() =>
                        {
                            var tempName = tempPlugin.ProductName;
                            Logger.Write(String.Format("Dispose-thread for disposing {0} called", tempName));
                            Thread.Sleep(3000);
                            tempPlugin.Dispose();
                            Logger.Write(String.Format("Dispose-thread for disposing {0} done", tempName));
                        }).ContinueWith(o =>
                        {
                            if (o.Exception != null)
                            {
                                Logger.Write(String.Format("Dispose-thread exception: {0}", o.Exception.InnerException));
                            }
                        }, TaskContinuationOptions.OnlyOnFaulted);

                        Logger.Write(String.Format("Dispose FenlarioHidDevice Plugin for a {0} done", deviceInfo.Name));
                        break;
                    }
                }

                TrackAttachedDeviceCount();
            }
            catch (Exception ex)
            {
                this.errorReportingService.ReportError(ex, "Exception in DevicePluginService.OnFenlarioHidUsbDeviceRemoved", false);
            }
        }

        #region On Wireless Device Added Removed

        private void OnChildDeviceConnected(ChildDeviceInfo deviceInfo)
        {
            Action action = () =>
            {
                ChildDeviceConnected(deviceInfo);
            };

            this.workQueue.AddWork(action);
        }

        /// <summary>
        /// Accepts a child only when its parent's ProductId equals one of the four constants above:
        /// a parent with 0x245D passes, any other id returns silently. The duplicate check allows
        /// one wireless plugin per parent device path. Unlike USB plugins, wireless plugins are not
        /// registered with the feature service and get no firmware update mode check.
        /// </summary>
        private void ChildDeviceConnected(ChildDeviceInfo deviceInfo)
        {

            try
            {
                if (deviceInfo.ParentDeviceInfo.ProductId != LINK_360_UC_PID 
                    && deviceInfo.ParentDeviceInfo.ProductId != LINK_360_MS_PID
                    && deviceInfo.ParentDeviceInfo.ProductId != LINK_370_UC_PID
                    && deviceInfo.ParentDeviceInfo.ProductId != LINK_370_MS_PID
                    )
                {
                    return;
                }
                if (this.wirelessDevicePlugins.Select(wirelessDevicePlugin => wirelessDevicePlugin.Id).OfType<ChildDeviceIdentifier>().Any(childDeviceInfo => deviceInfo.ParentDeviceInfo.ContainsDevicePath(childDeviceInfo.ParentDeviceUsbDevicePath)))
                {
                    Logger.Write(String.Format("Wireless device plugin for a {0} with the same parent USB device path already exists. Skip this plugin.",
                                    deviceInfo.ChildDeviceName));
                    return;
                }

                // A child flagged by ChildDeviceSupportsGnProtocol whose major type and sub type
                // are both present and both zero is rejected by throwing, which the catch below
                // turns into an error report; if either value is missing or non-zero, creation
                // goes ahead.
                if (deviceInfo.ChildDeviceSupportsGnProtocol && deviceInfo.ChildDeviceMajorType.HasValue && deviceInfo.ChildDeviceSubType.HasValue && deviceInfo.ChildDeviceMajorType == 0 &&
                    deviceInfo.ChildDeviceSubType == 0)
                {
                    throw new Exception(string.Format("ChildDeviceConnected: Both ChildDeviceMajorType and ChildDeviceSubType are zero for {0}", deviceInfo.ChildDeviceName));
                }

                IDevicePlugin devicePlugin = WirelessDevicePluginFabrication.Create(mefParts, deviceInfo);

                Logger.Write(String.Format("Add Wireless Device Plugin for a {0}", deviceInfo.ChildDeviceName));

                this.wirelessDevicePlugins.Add(devicePlugin);

                if (WirelessDevicePluginAdded != null)
                {
                    WirelessDevicePluginAdded(devicePlugin);
                }

                TrackAttachedWirelessDeviceCount();
            }
            catch (Exception ex)
            {
                this.errorReportingService.ReportError(ex, "Exception in DevicePluginService.OnChildDeviceConnected", true);
            }
        }

        /// <summary>
        /// Filters by parent product id before queueing, so disconnects of children on other
        /// parents never reach the work queue.
        /// </summary>
        private void OnChildDeviceDisconnected(ChildDeviceInfo deviceInfo)
        {
            if (deviceInfo.ParentDeviceInfo.ProductId != LINK_360_UC_PID
                && deviceInfo.ParentDeviceInfo.ProductId != LINK_360_MS_PID
                && deviceInfo.ParentDeviceInfo.ProductId != LINK_370_UC_PID
                && deviceInfo.ParentDeviceInfo.ProductId != LINK_370_MS_PID)
            {
                return;
            }

            Action action = () =>
            {
                ChildDeviceDisconnected(deviceInfo);
            };

            this.workQueue.AddWork(action);
        }

        /// <summary>
        /// Matches by parent device path, the same key the connect check uses. The first matching
        /// plugin is removed, announced and then disposed synchronously here, unlike the delayed
        /// disposal of USB plugins. No feature service call is made because wireless plugins were
        /// never added to it.
        /// </summary>
        private void ChildDeviceDisconnected(ChildDeviceInfo deviceInfo)
        {

            try
            {
                foreach (IDevicePlugin wirelessDevicePlugin in this.wirelessDevicePlugins)
                {
                    ChildDeviceIdentifier devId = wirelessDevicePlugin.Id as ChildDeviceIdentifier;
                    if (devId == null)
                    {
                        continue;
                    }

                    if (deviceInfo.ParentDeviceInfo.ContainsDevicePath(devId.ParentDeviceUsbDevicePath))
                    {
                        Logger.Write(String.Format("Dispose Wireless Device Plugin for a {0}", deviceInfo.ChildDeviceName));

                        this.wirelessDevicePlugins.Remove(wirelessDevicePlugin);

                        if (WirelessDevicePluginRemoved != null)
                        {
                            WirelessDevicePluginRemoved(wirelessDevicePlugin);
                        }
                        wirelessDevicePlugin.Dispose();
                        break;
                    }
                }

                TrackAttachedWirelessDeviceCount();
            }
            catch (Exception ex)
            {
                this.errorReportingService.ReportError(ex, "Exception in DevicePluginService.OnChildDeviceDisconnected", false);
            }
        }
        #endregion

        // Assume that this method is only called from the working thread. The access to this.offlineDevicePlugins is not synchronized.
        private void OnOfflineDeviceAdded(OfflineDeviceInfo deviceInfo)
        {
            Action action = () =>
            {
                OfflineDeviceAdded(deviceInfo);
            };

            this.workQueue.AddWork(action);
        }

        /// <summary>
        /// Adds a new plugin on every call. The event is raised before the plugin is registered
        /// with the feature service, the opposite of the USB order, so subscribers run before the
        /// feature service holds the plugin.
        /// </summary>
        private void OfflineDeviceAdded(OfflineDeviceInfo deviceInfo)
        {
            try
            {
                IDevicePlugin devicePlugin = OfflineDevicePluginFabrication.Create(mefParts, deviceInfo);

                Logger.Write(String.Format("Add OfflineDevice Plugin for a {0}", deviceInfo.ProductName));

                this.offlineDevicePlugins.Add(devicePlugin);

                if (OfflineDevicePluginAdded != null)
                {
                    OfflineDevicePluginAdded(devicePlugin);
                }
                this.featureService.AddDevicePlugin(devicePlugin);
                TrackOfflineDeviceCount();
            }
            catch (Exception ex)
            {
                this.errorReportingService.ReportError(ex, "Exception in DevicePluginService.OnOfflineDeviceAdded", true);
            }
        }

        private void OnOfflineDeviceRemoved(OfflineDeviceInfo deviceInfo)
        {
            Action action = () =>
            {
                OfflineDeviceRemoved(deviceInfo);
            };

            this.workQueue.AddWork(action);
        }

        /// <summary>
        /// Matches by serial number rather than by device path: the first plugin with an equal
        /// SerialNumber is unregistered, removed, announced and disposed at once, and the break
        /// ends the loop right after Remove.
        /// </summary>
        private void OfflineDeviceRemoved(OfflineDeviceInfo deviceInfo)
        {
            try
            {
                foreach (IDevicePlugin devicePlugin in this.offlineDevicePlugins)
                {
                    OfflineDeviceIdentifier devIdentifier = devicePlugin.Id as OfflineDeviceIdentifier;
                    if (devIdentifier == null)
                    {
                        continue;
                    }

                    if (deviceInfo.SerialNumber == devIdentifier.SerialNumber)
                    {
                        Logger.Write(String.Format("Dispose OfflineDevice Plugin for a {0}", deviceInfo.ProductName));
                        this.featureService.RemoveDevicePlugin(devicePlugin);
                        this.offlineDevicePlugins.Remove(devicePlugin);

                        if (OfflineDevicePluginRemoved != null)
                        {
                            OfflineDevicePluginRemoved(devicePlugin);
                        }

                        devicePlugin.Dispose();
                        break;
                    }
                }

                TrackOfflineDeviceCount();
            }
            catch (Exception ex)
            {
                this.errorReportingService.ReportError(ex, "Exception in DevicePluginService.OnOfflineDeviceRemoved", false);
            }
        }

        /// <summary>
        /// Always refreshes the plugin's list of available softphones and the parts' focus id; it
        /// writes the preferred softphone into the device's settings only when
        /// configuration.PreferredSoftphoneId isn't Guid.Empty.
        /// </summary>
        private static void UpdatePreferredSoftphone(IDevicePlugin devicePlugin, Shell.Domain.Model.Configuration.IConfiguration configuration, IMEFParts mefParts)
        {
            SoftphoneIntegrationHelper.UpdatePreferredSoftphoneForDevice(devicePlugin, configuration.PreferredSoftphoneId, mefParts);

            if (configuration.PreferredSoftphoneId != Guid.Empty)
            {
                SoftphoneIntegrationHelper.SetPreferredSoftphone(devicePlugin, configuration.PreferredSoftphoneId, mefParts);
            }
        }

        /// <summary>
        /// Overwrites the plugin's ProtectedParameterIds with the ids the helper returns for this
        /// plugin.
        /// </summary>
        private static void SetXpressProtectedSetting(IDevicePlugin devicePlugin)
        {
            devicePlugin.ProtectedParameterIds = XpressConfigurationReaderHelper.GetProtectedIds(devicePlugin);
        }

		/// <summary>
		/// Writes a tagged entry to log category "RI" with the offline list size, skipped when the
		/// list is empty: 2 plugins give "[TrackValue:Offline Devices.Count,2]", and removing the
		/// last one logs nothing, so a drop to zero never appears in the log.
		/// </summary>
		private void TrackOfflineDeviceCount()
        {
            var campaignValue = offlineDevicePlugins.Count;
            if (campaignValue != 0)
            {
                Logger.Write(String.Format("[TrackValue:Offline Devices.Count,{0}]", campaignValue), "RI");
            }
        }

        /// <summary>
        /// Same pattern for the USB list: with one plugin left after a removal it logs a count of
        /// 1; with none left it logs nothing.
        /// </summary>
        private void TrackAttachedDeviceCount()
        {
            var campaignValue = usbDevicePlugins.Count;
            if (campaignValue != 0)
            {
                Logger.Write(String.Format("[TrackValue:Attached USB Devices.Count,{0}]", campaignValue), "RI");
            }
        }

        /// <summary>
        /// Same pattern for the wireless list, again skipping the entry when the count is zero.
        /// </summary>
        private void TrackAttachedWirelessDeviceCount()
        {
            var campaignValue = wirelessDevicePlugins.Count;
            if (campaignValue != 0)
            {
                Logger.Write(String.Format("[TrackValue:Attached Wireless Devices.Count,{0}]", campaignValue), "RI");
            }
        }
    }
}
