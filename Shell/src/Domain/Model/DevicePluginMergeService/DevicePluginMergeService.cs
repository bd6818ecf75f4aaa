/*
 * Merges device plugins from offline, USB and wireless sources into one `DevicePluginAdapter` per
 * serial number. It keeps the shared `DevicePlugins` list and raises events when adapters are
 * added, updated or removed. `Initialize` queues a work item that runs every known plugin through
 * `AddPlugin`, then subscribes `AddPlugin` and `RemovePlugin` to the plugin service's events, so
 * later changes take the same path. `AddPlugin` picks or generates a serial, finds or creates the
 * adapter and attaches the plugin as a context of the matching kind. It also links a dongle's USB
 * context to the wireless device it serves, as a wireless enabler context. `RemovePlugin` detaches
 * contexts again; only offline removal drops the adapter from the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using DevicePluginInterface;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.Model.DevicePluginMergeService;
using Shell.Domain.Model.DevicePluginService;
using Shell.Domain.Model.ErrorReportingService;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Synchronization;

namespace Shell.Domain.Model.DevicePluginMergeService
{
    public class DevicePluginMergeService : IDevicePluginMergeService
    {
        /// <summary>
        /// Supplies the initial plugin lists and the add/remove events that `Initialize` subscribes
        /// to.
        /// </summary>
        private readonly IDevicePluginService pluginService;

        /// <summary>
        /// Receives any exception thrown while `Initialize`'s work item runs.
        /// </summary>
        private IErrorReportingService errorReportingService;

        /// <summary>
        /// Passed to each new `DevicePluginAdapter`; this class does not read it itself.
        /// </summary>
        private IConfiguration configuration;

        #region IDevicePluginMergeService implementation

        /// <summary>
        /// Holds one adapter per serial number. `AddPlugin` and `RemovePlugin` change it, and
        /// lookups cast its items to `DevicePluginAdapter`.
        /// </summary>
        public IList<IDevicePluginAdapter> DevicePlugins { get; }

        /// <summary>
        /// Raised only for a newly created adapter without an offline context, before that adapter
        /// joins `DevicePlugins`.
        /// </summary>
        public event DevicePluginHandler VirginDevicePluginAdded;

        /// <summary>
        /// Raised for every newly created adapter, after it is in `DevicePlugins`.
        /// </summary>
        public event DevicePluginHandler DevicePluginAdded;

        /// <summary>
        /// Raised only when an offline plugin is removed, after its adapter has left
        /// `DevicePlugins`.
        /// </summary>
        public event DevicePluginHandler DevicePluginRemoved;

        /// <summary>
        /// Raised when a context is added to an existing adapter, and after each USB or wireless
        /// context removal.
        /// </summary>
        public event DevicePluginHandler DevicePluginUpdated;

        /// <summary>
        /// Runs the loading work built in `Initialize`.
        /// </summary>
        private readonly IWorkQueue workQueue;

        public DevicePluginMergeService(IWorkQueue workQueue, IDevicePluginService pluginService, IErrorReportingService errorReportingService, IConfiguration configuration)
        {
            this.workQueue = workQueue;
            this.pluginService = pluginService;
            this.errorReportingService = errorReportingService;
            this.DevicePlugins = new List<IDevicePluginAdapter>();
            this.configuration = configuration;
        }

        public void Initialize()
        {
            // Run this on a thread instead
            Action work = delegate ()
            {
                // An exception from any `AddPlugin` call lands in the catch, which skips the
                // remaining plugins and leaves the subscriptions below unmade.
                try
                {
                    // Offline plugins go first, so their adapters exist when USB or wireless
                    // plugins with the same serial arrive and merge into them.
                    foreach (var offlineDevicePlugin in this.pluginService.OfflineDevicePlugins)
                    {
                        this.AddPlugin(offlineDevicePlugin);
                    }

                    // USB goes before wireless because a child device looks up its parent's USB
                    // context for the enabler, which is found only if the parent came first. The
                    // dongle branch in `AddPlugin` covers the reverse order.
                    foreach (var devicePlugin in this.pluginService.UsbDevicePlugins)
                    {
                        this.AddPlugin(devicePlugin);
                    }

                    foreach (var devicePlugin in this.pluginService.WirelessDevicePlugins)
                    {
                        this.AddPlugin(devicePlugin);
                    }

                    // From here on, every add or remove from the three sources goes through the
                    // same two handlers as the initial load.
                    this.pluginService.UsbDevicePluginAdded += this.AddPlugin;
                    this.pluginService.UsbDevicePluginRemoved += this.RemovePlugin;
                    this.pluginService.WirelessDevicePluginAdded += this.AddPlugin;
                    this.pluginService.WirelessDevicePluginRemoved += this.RemovePlugin;
                    this.pluginService.OfflineDevicePluginAdded += this.AddPlugin;
                    this.pluginService.OfflineDevicePluginRemoved += this.RemovePlugin;
                }
                catch (Exception e)
                {
                    errorReportingService.ReportError(e, "Exception in DevicePluginMergeService.Initialize()", true);
                }
            };

            workQueue.AddWork(work);
        }

        /// <summary>
        /// Merges one plugin into `DevicePlugins`. The type of the plugin's `Id` decides both how
        /// the serial is found and which context the plugin fills.
        /// </summary>
        private void AddPlugin(IDevicePlugin devicePlugin)
        {
            string serialNumber = null;

            DumpAdapterContextInfo("Entering DevicePluginMergeService.AddPlugin");

            // Determine serial number
            if (devicePlugin.Id is OfflineDeviceIdentifier)
            {
                // Offline identifiers carry their own serial, so it is used even when the plugin
                // does not support serial numbers.
                serialNumber = (devicePlugin.Id as OfflineDeviceIdentifier).SerialNumber;
            }
            else if (devicePlugin.SupportsSerialNumber)
            {
                // This checks whether an adapter with this serial already holds a context of the
                // same kind: USB for a USB `Id`, wireless for a child `Id`. If so, the plugin gets
                // a generated serial and its own adapter instead of being merged into that one.
                // For example, if two headsets report serial X over USB, the second gets an
                // auto-numbered serial.
                if (this.DevicePlugins.Where(d => d.SerialNumber == devicePlugin.SerialNumber).Select(d => d as DevicePluginAdapter).Any(d => (d.ContainsContext(DevicePluginAdapter.ContextType.UsbContext) && devicePlugin.Id is UsbDeviceIdentifier) || (d.ContainsContext(DevicePluginAdapter.ContextType.WirelessContext) && devicePlugin.Id is ChildDeviceIdentifier)))
                {
                    serialNumber = this.GetFreeDeviceSerialNumber(devicePlugin.ProductName);
                }
                else
                {
                    serialNumber = devicePlugin.SerialNumber;
                }
            }
            else
            {
                // Without serial support, the serial comes from `GetFreeDeviceSerialNumber`, which
                // may return a disconnected adapter's serial, so the plugin merges into that
                // adapter.
                serialNumber = this.GetFreeDeviceSerialNumber(devicePlugin.ProductName);
            }

            // Find existing plugin or create a new instance
            var pluginAdapter = this.DevicePlugins.FirstOrDefault(d => d.SerialNumber == serialNumber) as DevicePluginAdapter;

            // Decides at the end between the added events and `DevicePluginUpdated`.
            bool newPlugin = false;
            if (pluginAdapter == null)
            {
                // Create new adapter
                pluginAdapter = new DevicePluginAdapter(serialNumber, devicePlugin.ProductName, this.configuration);
                newPlugin = true;
            }

            if (devicePlugin.Id is UsbDeviceIdentifier)
            {
                Logger.Write(string.Format("Add USB context for {0}", devicePlugin.ProductName));
                pluginAdapter.AddContext(devicePlugin, DevicePluginAdapter.ContextType.UsbContext);

                // Some products have seperate device plugins for headset and dongle,
                // hence we need profile device plugin for dongle to find wireless device plugin
                if (devicePlugin is BluetoothDongleFeatureInterface.IBluetoothDongleFeature)
                {
                    // Finds the adapter whose wireless child `Id` names this dongle's serial as
                    // its parent, which covers a child added before its dongle. It compares
                    // against `devicePlugin.SerialNumber`, not the serial chosen above.
                    var wirelessPluginAdapter = this.DevicePlugins.OfType<DevicePluginAdapter>().Where(plugin => plugin.ContainsContext(DevicePluginAdapter.ContextType.WirelessContext)).Select(plugin => new { plugin = plugin, id = plugin.GetContext(DevicePluginAdapter.ContextType.WirelessContext).Id as ChildDeviceIdentifier }).Where(a => a.id.ParentDeviceSerialNumber == devicePlugin.SerialNumber).Select(a => a.plugin).FirstOrDefault();
                    if (wirelessPluginAdapter != null)
                    {
                        Logger.Write(string.Format("Add wireless enabler context for {0}", wirelessPluginAdapter.ProductName));
                        // The USB context just attached for the dongle becomes the wireless
                        // adapter's enabler.
                        wirelessPluginAdapter.AddContext(pluginAdapter.GetContext(DevicePluginAdapter.ContextType.UsbContext), DevicePluginAdapter.ContextType.WirelessEnablerContext);
                    }
                    else
                    {
                        Logger.Write(string.Format("Unable to add wireless enabler context. No child device plugin found for dongle."));
                    }
                }
            }
            else if (devicePlugin.Id is ChildDeviceIdentifier)
            {
                Logger.Write(string.Format("Add wireless context for {0}", devicePlugin.ProductName));
                pluginAdapter.AddContext(devicePlugin, DevicePluginAdapter.ContextType.WirelessContext);

                // Determine if device is able to connect wireless
                var childId = (devicePlugin.Id as ChildDeviceIdentifier);
                // The parent is matched by the child `Id`'s parent serial; this is the mirror of
                // the dongle branch, for a dongle that was added first.
                var parentPluginAdapter = this.DevicePlugins.FirstOrDefault(d => d.SerialNumber == childId.ParentDeviceSerialNumber) as DevicePluginAdapter;
                if (parentPluginAdapter != null)
                {
                    Logger.Write(string.Format("Add wireless enabler context for {0}", devicePlugin.ProductName));
                    // A parent adapter can exist without a USB context, in which case `GetContext`
                    // gives null and no enabler is set.
                    var parentUsbPluginDeviceAdapter = parentPluginAdapter.GetContext(DevicePluginAdapter.ContextType.UsbContext);
                    if (parentUsbPluginDeviceAdapter != null)
                    {
                        pluginAdapter.AddContext(parentUsbPluginDeviceAdapter, DevicePluginAdapter.ContextType.WirelessEnablerContext);
                    }
                    else
                    {
                        Logger.Write(string.Format("Add wireless enabler context failed for {0}. No parent device USB context detected.", devicePlugin.ProductName));
                    }
                }
                else
                {
                    Logger.Write(string.Format("Add wireless enabler context failed for {0}. No parent device plugin detected.", devicePlugin.ProductName));
                }
            }
            else if (devicePlugin.Id is OfflineDeviceIdentifier)
            {
                Logger.Write(string.Format("Add offline context for {0}", devicePlugin.ProductName));
                pluginAdapter.AddContext(devicePlugin, DevicePluginAdapter.ContextType.OfflineContext);
            }
            else
            {
                // Thrown before the adapter joins the list or any event fires, so an unknown
                // identifier leaves `DevicePlugins` unchanged.
                throw new Exception(string.Format("No valid DeviceIdentifier for device plugin {0}", devicePlugin.ProductName));
            }

            if (newPlugin)
            {
                // A new adapter holds only the context just added, so this rules out adapters
                // created from an offline plugin.
                if (!pluginAdapter.ContainsContext(DevicePluginAdapter.ContextType.OfflineContext))
                {
                    VirginDevicePluginAdded?.Invoke(pluginAdapter);
                }
                DevicePlugins.Add(pluginAdapter);
                DevicePluginAdded?.Invoke(pluginAdapter);
            }
            else
            {
                DevicePluginUpdated?.Invoke(pluginAdapter);
            }

            DumpAdapterContextInfo("Leaving DevicePluginMergeService.AddPlugin");
        }

        /// <summary>
        /// Finds the adapter whose context of the matching kind equals this plugin object, and
        /// throws if none does. USB and wireless removal leave the adapter in `DevicePlugins`, even
        /// with no contexts left. Only offline removal takes it out and raises
        /// `DevicePluginRemoved`.
        /// </summary>
        private void RemovePlugin(IDevicePlugin devicePlugin)
        {
            DevicePluginAdapter pluginAdapter = null;

            DumpAdapterContextInfo("Entering DevicePluginMergeService.RemovePlugin");

            if (devicePlugin.Id is UsbDeviceIdentifier)
            {
                // Find existing plugin
                pluginAdapter = DevicePlugins.Cast<DevicePluginAdapter>().FirstOrDefault(d => d.GetContext(DevicePluginAdapter.ContextType.UsbContext) == devicePlugin);
                if (pluginAdapter == null)
                {
                    throw new Exception("Unable to find an adapter with UsbContext");
                }

                pluginAdapter.RemoveContext(DevicePluginAdapter.ContextType.UsbContext);
                DevicePluginUpdated?.Invoke(pluginAdapter);
            }
            else if (devicePlugin.Id is ChildDeviceIdentifier)
            {
                // Find existing plugin
                pluginAdapter = DevicePlugins.Cast<DevicePluginAdapter>().FirstOrDefault(d => d.GetContext(DevicePluginAdapter.ContextType.WirelessContext) == devicePlugin);

                Logger.Write(string.Format("Remove wireless enabler context for {0} (if any)", devicePlugin.ProductName));

                if (pluginAdapter == null)
                {
                    throw new Exception("Unable to find an adapter with WirelessContext");
                }

                // The enabler goes together with the wireless context. A dongle's USB removal
                // above does not touch the enabler held by the child's adapter.
                if (pluginAdapter.HasContext(DevicePluginAdapter.ContextType.WirelessEnablerContext))
                {
                    pluginAdapter.RemoveContext(DevicePluginAdapter.ContextType.WirelessEnablerContext);
                }

                Logger.Write(string.Format("Remove wireless context for {0}", devicePlugin.ProductName));
                pluginAdapter.RemoveContext(DevicePluginAdapter.ContextType.WirelessContext);
                DevicePluginUpdated?.Invoke(pluginAdapter);
            }
            else if (devicePlugin.Id is OfflineDeviceIdentifier)
            {
                // Find existing plugin
                pluginAdapter = DevicePlugins.Cast<DevicePluginAdapter>().FirstOrDefault(d => d.GetContext(DevicePluginAdapter.ContextType.OfflineContext) == devicePlugin);

                Logger.Write(string.Format("Remove offline context for {0}", devicePlugin.ProductName));

                if (pluginAdapter == null)
                {
                    throw new Exception("Unable to find an adapter with OfflineContext");
                }

                pluginAdapter.RemoveContext(DevicePluginAdapter.ContextType.OfflineContext);
                Logger.Write(string.Format("Remove device plugin adapter for {0}", devicePlugin.ProductName));
                DevicePlugins.Remove(pluginAdapter);
                DevicePluginRemoved?.Invoke(pluginAdapter);
            }
            else
            {
                throw new Exception(string.Format("No valid DeviceIdentifier for device plugin {0}", devicePlugin.ProductName));
            }

            DumpAdapterContextInfo("Leaving DevicePluginMergeService.RemovePlugin");
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Any listed serial starting with "&lt;productName&gt;_" counts as a match. The first
        /// match with neither Bluetooth nor USB connected is reused. Otherwise the result takes the
        /// lowest number from 1 that no match uses: with "Headset_1_AutoGenerated" and
        /// "Headset_2_AutoGenerated", both connected, it returns "Headset_3_AutoGenerated".
        /// </summary>
        public string GetFreeDeviceSerialNumber(string productName)
        {
            Logger.Write(string.Format("Auto generating serial number for {0}.", productName));
            // The prefix is the product name plus an underscore, so for "Headset" it also matches
            // serials of a product named "Headset_Pro".
            var devicesWithEqualProductName = this.DevicePlugins.Where(d => d.SerialNumber.StartsWith(string.Format("{0}{1}", productName, "_"))).Select(d => d as DevicePluginAdapter).ToList();

            string serial = devicesWithEqualProductName.Where(d => !d.IsBluetoothConnected && !d.IsUsbConnected).Select(d => d.SerialNumber).FirstOrDefault();

            // `Range` yields the `Count + 1` candidates 1 to `Count + 1`, and at most `Count`
            // adapters can hold them, so `First` always finds one. For example, with Headset_1 and
            // Headset_3 taken, `Count` is 2, the candidates are 1 to 3, and 2 is chosen. The
            // number is computed even when a serial is reused.
            int number = Enumerable.Range(1, devicesWithEqualProductName.Count + 1).First(n => devicesWithEqualProductName.All(d => d.SerialNumber != string.Format("{0}_{1}_AutoGenerated", productName, n)));
            return serial ?? string.Format("{0}_{1}_AutoGenerated", productName, number);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Writes the description once per adapter, not once per call, so an empty list logs
        /// nothing. Each adapter gets one line of [X] or [ ] marks for its four context kinds.
        /// </summary>
        private void DumpAdapterContextInfo(string description)
        {
            foreach (DevicePluginAdapter device in this.DevicePlugins)
            {
                Logger.Write(string.Format("DumpAdapterContextInfo: {0}", description));
                Logger.Write(string.Format("DevicePluginAdapter {0} - {1}", device.ProductName, device.SerialNumber));
                Logger.Write(string.Format("Offline {0}, Usb {1}, Wireless {2}, WirelessEnabler {3}",
                    device.GetContext(DevicePluginAdapter.ContextType.OfflineContext) == null ? "[ ]" : "[X]",
                    device.GetContext(DevicePluginAdapter.ContextType.UsbContext) == null ? "[ ]" : "[X]",
                    device.GetContext(DevicePluginAdapter.ContextType.WirelessContext) == null ? "[ ]" : "[X]",
                    device.GetContext(DevicePluginAdapter.ContextType.WirelessEnablerContext) == null ? "[ ]" : "[X]"));
            }
        }

        #endregion
    }
}
