/*
 * Presents several plugins that share one serial number as a single device. Most reads go through
 * DeviceContexts, which is rebuilt from the locked dictionary on every call, so getters see the
 * current set of plugins rather than a snapshot. Plain properties and the settings commands go to
 * the active context, feature properties go to the first context implementing the feature
 * interface, and identity numbers fall back to the cached model. Adding or removing a context
 * moves the event subscriptions, so the adapter re-raises its plugins' PropertyChanged and worker
 * exceptions as its own. Cache-backed setters reread the configuration entry before writing one
 * field.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ApplySettingsAsyncFeatureInterface;
using AudioLinkFeatureInterface;
using BatteryStatusFeatureInterface;
using BluetoothDongleFeatureInterface;
using BluetoothLowEnergyDongleFeatureInterface;
using CallManagerFeatureInterface;
using CommunicationLinkFeatureInterface;
using ConnectedHeadsetFeatureInterface;
using CustomNameFeatureInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DiagnosticsDataFeatureInterface;
using DockableHeadsetFeatureInterface;
using FirmwareUpdateFeatureInterface;
using FirmwareUpdateOtaFeatureInterface;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.Configuration.ConfigurationModels;
using Shell.Domain.Types;

namespace Shell.Domain.Model.DevicePluginMergeService
{
    /// <summary>
    /// One device, known by its serial number, seen through up to four plugins (contexts): the
    /// offline plugin built from the device cache, the USB plugin, the wireless plugin and the USB
    /// plugin of the dongle the wireless device connects through (the wireless enabler). The
    /// device's own contexts count in the order USB, wireless, offline: the first present one is
    /// the active context, and a feature is served by the first one that implements it. The
    /// enabler only answers Enabler. The adapter keeps the device in the configuration's device
    /// cache, which makes it known offline once it is unplugged.
    /// </summary>
    public class DevicePluginAdapter : IDevicePluginAdapter
    {
        /// <summary>
        /// These values are the keys of the contexts dictionary. Their declaration order does not
        /// decide which context serves; DeviceContextOrder does, and it leaves
        /// WirelessEnablerContext out.
        /// </summary>
        public enum ContextType
        {
            OfflineContext,
            UsbContext,
            WirelessContext,
            WirelessEnablerContext
        }

        /// <summary>
        /// The device's own contexts, in the order in which they serve the adapter.
        /// </summary>
        private static readonly ContextType[] DeviceContextOrder = { ContextType.UsbContext, ContextType.WirelessContext, ContextType.OfflineContext };

        /// <summary>
        /// Holds at most one plugin per context type. Every access locks the dictionary itself, and
        /// calls into plugins and event wiring happen outside the lock. Each GetContext takes the
        /// lock on its own, so DeviceContexts is built under three separate locks.
        /// </summary>
        private readonly Dictionary<ContextType, IDevicePlugin> contexts = new Dictionary<ContextType, IDevicePlugin>();

        /// <summary>
        /// Matched with == against each cached model's SerialNumber. That comparison is ordinal, so
        /// a difference in case or whitespace means a different cache entry.
        /// </summary>
        private readonly string serialNumber;

        /// <summary>
        /// Used when the active context or a newly stored plugin reports a null or empty
        /// ProductName. ActiveOrThrow also puts it in its error message.
        /// </summary>
        private readonly string productName;

        /// <summary>
        /// Every read and write of the device cache goes through this configuration.
        /// </summary>
        private readonly IConfiguration configuration;

        /// <summary>
        /// The device's entry in the device cache as last read or written, or null while it is not
        /// cached.
        /// </summary>
        private CachedDeviceModel cachedDevice;

        /// <summary>
        /// These two flags live only in the adapter: they are not cached and not taken from any
        /// context. They are set from outside through their properties, which raise PropertyChanged
        /// only on a real change.
        /// </summary>
        private bool isBleEnablerConnectable;

        private bool supportsConnectToBleEnabler;

        /// <summary>
        /// Reads the cache entry at once, so cache-backed getters such as IsUpdateAvailable already
        /// answer for a device that has no context yet.
        /// </summary>
        public DevicePluginAdapter(string serialNumber, string productName, IConfiguration configuration)
        {
            this.serialNumber = serialNumber;
            this.productName = productName;
            this.configuration = configuration;
            // This is null when no cached model has this serial number. Cache-backed getters then
            // give false, null or DateTime.MinValue until a USB or wireless context stores the
            // device.
            this.cachedDevice = this.ReadCachedInstance();
        }

        /// <summary>
        /// Raised with the adapter as sender, for exceptions from the device's own contexts only.
        /// The bool is passed through exactly as the plugin gave it.
        /// </summary>
        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        public event PropertyChangedEventHandler PropertyChanged;

        #region Contexts

        /// <summary>
        /// Sets the plugin of one context, replacing the one it held. Property changes and worker
        /// exceptions of the device's own contexts are passed on as the adapter's. A USB or
        /// wireless context stores the device in the device cache, or refreshes its entry there.
        /// </summary>
        public void AddContext(IDevicePlugin devicePlugin, ContextType contextType)
        {
            // Detaching first unsubscribes the old plugin, so replacing a context never leaves two
            // plugins forwarding events. Adding the same plugin again ends up subscribed exactly
            // once.
            this.DetachContext(contextType);

            lock (this.contexts)
            {
                this.contexts[contextType] = devicePlugin;
            }

            // The enabler's events are not forwarded, so a change on the dongle raises nothing on
            // this adapter. DetachContext uses the same condition to unsubscribe.
            if (contextType != ContextType.WirelessEnablerContext)
            {
                devicePlugin.PropertyChanged += this.OnContextPropertyChanged;
                devicePlugin.ExceptionFromWorkerThread += this.OnContextExceptionFromWorkerThread;
            }

            // Only a live USB or wireless connection refreshes the cache, including
            // LastDateConnected. Adding an offline or enabler context writes nothing.
            if (contextType == ContextType.UsbContext || contextType == ContextType.WirelessContext)
            {
                // This runs after the plugin is in the dictionary and subscribed, and it reads the
                // plugin's ProductName, firmware, audio name and identifier.
                this.StoreCachedInstance(devicePlugin);
            }
        }

        /// <summary>
        /// Empties one context; the plugin itself stays with the plugin service, which disposes it.
        /// Losing the USB context records when the device was last disconnected from USB.
        /// </summary>
        public void RemoveContext(ContextType contextType)
        {
            // DetachContext returns false for an empty context, so removing a USB context that is
            // not there leaves LastDateUsbDisconnected alone. For a device with no cache entry,
            // UpdateCachedInstance does nothing.
            if (this.DetachContext(contextType) && contextType == ContextType.UsbContext)
            {
                this.UpdateCachedInstance(model => model.LastDateUsbDisconnected = DateTime.Now);
            }
        }

        /// <summary>
        /// The plugin of one context, or null when the context is empty.
        /// </summary>
        public IDevicePlugin GetContext(ContextType contextType)
        {
            IDevicePlugin devicePlugin;
            lock (this.contexts)
            {
                // TryGetValue sets devicePlugin to null when the key is missing, and that null is
                // the result.
                this.contexts.TryGetValue(contextType, out devicePlugin);
            }

            return devicePlugin;
        }

        public bool HasContext(ContextType contextType)
        {
            return this.GetContext(contextType) != null;
        }

        public bool ContainsContext(ContextType contextType)
        {
            // Gives the same answer as HasContext.
            return this.HasContext(contextType);
        }

        #endregion

        #region IDevicePlugin implementation

        /// <summary>
        /// The identifier of the active context: USB, else wireless, else offline.
        /// </summary>
        public DeviceIdentifier Id
        {
            get { return this.Active == null ? null : this.Active.Id; }
        }

        public string ProductName
        {
            // For example, a USB plugin reporting "" gives the name the adapter was created with.
            // It does not fall through to the wireless context's name.
            get { return this.Active == null || string.IsNullOrEmpty(this.Active.ProductName) ? this.productName : this.Active.ProductName; }
        }

        public bool HasAudioName
        {
            get { return this.Active != null && this.Active.HasAudioName; }
        }

        public string AudioName
        {
            get { return this.Active == null ? null : this.Active.AudioName; }
        }

        public Uri ThumbnailImageUri
        {
            get { return this.Active == null ? null : this.Active.ThumbnailImageUri; }
        }

        public Uri FullSizeImageUri
        {
            get { return this.Active == null ? null : this.Active.FullSizeImageUri; }
        }

        public bool SupportsFirmwareVersion
        {
            get { return this.Active != null && this.Active.SupportsFirmwareVersion; }
        }

        public Version FirmwareVersion
        {
            get { return this.Active == null ? null : this.Active.FirmwareVersion; }
        }

        public bool SupportsSerialNumber
        {
            get { return this.Active != null && this.Active.SupportsSerialNumber; }
        }

        /// <summary>
        /// The serial number the merge service keys the adapter by, generated for devices that
        /// report none.
        /// </summary>
        public string SerialNumber
        {
            get { return this.serialNumber; }
        }

        public bool SupportsSoftphoneIntegration
        {
            get { return this.Active != null && this.Active.SupportsSoftphoneIntegration; }
        }

        public bool SupportsUsbConnection
        {
            // Checks every present context, not only the active one, so a wireless-only device
            // still reports USB support if its plugin says so.
            get { return this.DeviceContexts.Any(context => context.SupportsUsbConnection); }
        }

        public bool IsUsbConnected
        {
            get
            {
                // Only the USB context is asked; an offline or wireless plugin's IsUsbConnected
                // never counts.
                var usbContext = this.GetContext(ContextType.UsbContext);
                return usbContext != null && usbContext.IsUsbConnected;
            }
        }

        public bool SupportsBluetoothConnection
        {
            get { return this.DeviceContexts.Any(context => context.SupportsBluetoothConnection); }
        }

        public bool IsBluetoothConnected
        {
            get
            {
                // Only the wireless context is asked, even when a USB context is active.
                var wirelessContext = this.GetContext(ContextType.WirelessContext);
                return wirelessContext != null && wirelessContext.IsBluetoothConnected;
            }
        }

        /// <summary>
        /// The active context's settings; with no context, or none from it, no settings.
        /// </summary>
        public IDevicePluginSettings Settings
        {
            get
            {
                var settings = this.Active == null ? null : this.Active.Settings;
                // Settings never returns null. With no context, or a null from it, callers get an
                // empty group list, which SkuId relies on.
                return settings ?? new DevicePluginAdapterSettings(false, false, new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>()));
            }
        }

        public bool IsBusy
        {
            get { return this.Active != null && this.Active.IsBusy; }
        }

        public List<int> ProtectedParameterIds
        {
            // This property is write-only. The list goes to each present own context, not the
            // enabler, and it is not stored, so a context added later does not receive it.
            set
            {
                foreach (var context in this.DeviceContexts)
                {
                    context.ProtectedParameterIds = value;
                }
            }
        }

        public List<SoftphoneInfo> AvailableSoftphones
        {
            // Like ProtectedParameterIds, only the contexts present at this moment receive the
            // list.
            set
            {
                foreach (var context in this.DeviceContexts)
                {
                    context.AvailableSoftphones = value;
                }
            }
        }

        public Guid SoftphoneInFocus
        {
            // Gives Guid.Empty when no context is present.
            get { return this.Active == null ? Guid.Empty : this.Active.SoftphoneInFocus; }
        }

        public bool SupportsResetSettingsToDefaultValues
        {
            get { return this.Active != null && this.Active.SupportsResetSettingsToDefaultValues; }
        }

        public void UpdateSettingsFromDevice()
        {
            // The commands throw InvalidOperationException when no context is present, while the
            // matching queries, IsBusy and HasUnsavedChanges, answer false.
            this.ActiveOrThrow().UpdateSettingsFromDevice();
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            // The active context is found again on each call. If USB is unplugged after the
            // settings were read, the id goes to the wireless or offline plugin that is now
            // active.
            this.ActiveOrThrow().SetSetting(id, newValue);
        }

        public void ApplySettings()
        {
            this.ActiveOrThrow().ApplySettings();
        }

        public bool HasUnsavedChanges()
        {
            return this.Active != null && this.Active.HasUnsavedChanges();
        }

        public void Invoke(Guid id)
        {
            this.ActiveOrThrow().Invoke(id);
        }

        public void ResetSettingsToDefaultValues()
        {
            this.ActiveOrThrow().ResetSettingsToDefaultValues();
        }

        public void ResetDevicePassword()
        {
            this.ActiveOrThrow().ResetDevicePassword();
        }

        #endregion

        #region IDevicePluginAdapter implementation

        public bool HasCustomName
        {
            // Built on CustomName, so a name found only in the device cache also counts.
            get { return !string.IsNullOrEmpty(this.CustomName); }
        }

        /// <summary>
        /// A Bluetooth adapter or dongle: a context that can pair and connect Bluetooth devices.
        /// </summary>
        public bool IsEnabler
        {
            // Looks only at this device's own contexts. Holding a WirelessEnablerContext does not
            // make the adapter an enabler; that plugin is reached through Enabler.
            get { return this.Feature<IBluetoothDongleFeature>() != null; }
        }

        public bool IsBleEnabler
        {
            get { return this.Feature<IBluetoothLowEnergyDongleFeature>() != null; }
        }

        public bool IsBleEnablerConnectable
        {
            get { return this.isBleEnablerConnectable; }
            // SetField writes the field and raises PropertyChanged only when the value differs.
            set { this.SetField(ref this.isBleEnablerConnectable, value, "IsBleEnablerConnectable"); }
        }

        public bool SupportsConnectToBleEnabler
        {
            get { return this.supportsConnectToBleEnabler; }
            set { this.SetField(ref this.supportsConnectToBleEnabler, value, "SupportsConnectToBleEnabler"); }
        }

        public bool IsNpsRated
        {
            get { return this.cachedDevice != null && this.cachedDevice.IsNpsRated; }
            set
            {
                // The comparison uses the cachedDevice copy. UpdateCachedInstance then rereads the
                // entry from the configuration and changes only this one field.
                if (value != this.IsNpsRated)
                {
                    this.UpdateCachedInstance(model => model.IsNpsRated = value);
                    this.OnPropertyChanged("IsNpsRated");
                }
            }
        }

        public bool IsUpdateAvailable
        {
            get { return this.cachedDevice != null && this.cachedDevice.IsUpdateAvailable; }
            set
            {
                if (value != this.IsUpdateAvailable)
                {
                    this.UpdateCachedInstance(model => model.IsUpdateAvailable = value);
                    this.OnPropertyChanged("IsUpdateAvailable");
                }
            }
        }

        public Version LatestFirmwareVersion
        {
            get
            {
                Version version;
                // The version is stored as a string. For example, "1.2.3" gives Version 1.2.3,
                // while null, empty or malformed text gives null.
                return this.cachedDevice != null && Version.TryParse(this.cachedDevice.LatestFirmwareVersion, out version) ? version : null;
            }

            set
            {
                // Version overloads != to compare by value, so setting an equal version raises
                // nothing.
                if (value != this.LatestFirmwareVersion)
                {
                    // Version.ToString keeps only the parts that were set. For example, new
                    // Version(1, 2) is stored as "1.2" and parses back to the same value.
                    this.UpdateCachedInstance(model => model.LatestFirmwareVersion = value == null ? null : value.ToString());
                    this.OnPropertyChanged("LatestFirmwareVersion");
                }
            }
        }

        public Uri LatestFirmwareVersionReleaseNoteUrl
        {
            get
            {
                Uri url;
                // Only absolute URLs are accepted; relative or malformed text reads as null.
                return this.cachedDevice != null && Uri.TryCreate(this.cachedDevice.LatestFirmwareVersionReleaseNoteUrl, UriKind.Absolute, out url) ? url : null;
            }

            set
            {
                // Uri overloads != to compare by value rather than by reference.
                if (value != this.LatestFirmwareVersionReleaseNoteUrl)
                {
                    this.UpdateCachedInstance(model => model.LatestFirmwareVersionReleaseNoteUrl = value == null ? null : value.ToString());
                    this.OnPropertyChanged("LatestFirmwareVersionReleaseNoteUrl");
                }
            }
        }

        public DateTime DateCreated
        {
            // A device that is not cached reports DateTime.MinValue for both dates.
            get { return this.cachedDevice == null ? DateTime.MinValue : this.cachedDevice.DateCreated; }
        }

        public DateTime LastDateConnected
        {
            get { return this.cachedDevice == null ? DateTime.MinValue : this.cachedDevice.LastDateConnected; }
        }

        public bool SupportsCallManager
        {
            get { return this.Feature<ICallManagerFeature>() != null; }
        }

        public bool SupportsConnectedHeadset
        {
            get { return this.Feature<IConnectedHeadsetFeature>() != null; }
        }

        public bool SupportsFirmwareUpdate
        {
            get { return this.Feature<IFirmwareUpdateFeature>() != null; }
        }

        public bool SupportsFirmwareUpdateOta
        {
            get { return this.Feature<IFirmwareUpdateOtaFeature>() != null; }
        }

        public bool SupportsDockedHeadset
        {
            get { return this.Feature<IDockableHeadsetFeature>() != null; }
        }

        public bool SupportsBatteryStatus
        {
            get { return this.Feature<IBatteryStatusFeature>() != null; }
        }

        public bool SupportsAudioLink
        {
            get { return this.Feature<IAudioLinkFeature>() != null; }
        }

        public bool SupportsCommunicationLink
        {
            get { return this.Feature<ICommunicationLinkFeature>() != null; }
        }

        public bool SupportsApplySettingsAsync
        {
            get { return this.Feature<IApplySettingsAsyncFeature>() != null; }
        }

        /// <summary>
        /// The identity values come from the contexts' identifiers, else from the device cache.
        /// </summary>
        public int? VendorId
        {
            // Contexts are tried in serving order, and the first non-null result wins. A
            // UsbDeviceIdentifier, HID or not, always gives a value, even 0. For example, with
            // only a wireless context whose identifier is a ChildDeviceIdentifier, the lambda
            // gives null and the cached VendorId is used.
            get { return this.FromIdentifiers(id => id is UsbDeviceIdentifier ? ((UsbDeviceIdentifier)id).VendorId : (id as OfflineDeviceIdentifier)?.VendorId, model => model.VendorId); }
        }

        public int? ProductId
        {
            get { return this.FromIdentifiers(id => id is UsbDeviceIdentifier ? ((UsbDeviceIdentifier)id).ProductId : (id as OfflineDeviceIdentifier)?.ProductId, model => model.ProductId); }
        }

        public int? MajorType
        {
            // A wireless child identifier or an offline identifier answers here; a USB identifier
            // gives null and is skipped.
            get { return this.FromIdentifiers(id => id is ChildDeviceIdentifier ? ((ChildDeviceIdentifier)id).ChildDeviceMajorType : (id as OfflineDeviceIdentifier)?.MajorType, model => model.MajorType); }
        }

        public int? Identifier
        {
            // Identifier reads the sub type: ChildDeviceSubType, else the offline identifier's
            // SubType, else the cached SubType.
            get { return this.FromIdentifiers(id => id is ChildDeviceIdentifier ? ((ChildDeviceIdentifier)id).ChildDeviceSubType : (id as OfflineDeviceIdentifier)?.SubType, model => model.SubType); }
        }

        /// <summary>
        /// The text of the plugin's "Part number" setting, the name under which each plugin that
        /// knows its SKU shows it; null when the plugin has no such setting.
        /// </summary>
        public string SkuId
        {
            get
            {
                // Settings is never null, but its SettingsGroups can be, hence the empty fallback.
                var groups = this.Settings.SettingsGroups ?? Enumerable.Empty<SettingsGroup>();
                // The name must match exactly, case included, and the first match in group order
                // wins. A "Part number" setting whose value is not static text gives null.
                var partNumber = groups.SelectMany(g => g.Settings).FirstOrDefault(s => s.Name == "Part number");
                var text = partNumber == null ? null : partNumber.Value as StaticTextSettingValue;
                return text == null ? null : text.Text;
            }
        }

        public string UsbDevicePath
        {
            get
            {
                var usbContext = this.GetContext(ContextType.UsbContext);
                // Only a HID identifier carries a path. A plain UsbDeviceIdentifier, or no USB
                // context, gives null.
                var identifier = usbContext == null ? null : usbContext.Id as UsbHidDeviceIdentifier;
                return identifier == null ? null : identifier.DevicePath;
            }
        }

        /// <summary>
        /// The USB plugin of the dongle that the wireless device connects through.
        /// </summary>
        public IDevicePlugin Enabler
        {
            get { return this.GetContext(ContextType.WirelessEnablerContext); }
        }

        /// <summary>
        /// The devices paired with this one, as the device cache lists them.
        /// </summary>
        public IList<PairedDevice> PairingList
        {
            get
            {
                // A new list is built on every call, so changes to it are never stored. Each
                // cached pair's LastDateConnected becomes LastTimeConnected.
                return this.cachedDevice == null
                    ? new List<PairedDevice>()
                    : this.cachedDevice.PairingList.Select(paired => new PairedDevice { ProductName = paired.ProductName, SerialNumber = paired.SerialNumber, LastTimeConnected = paired.LastDateConnected }).ToList();
            }
        }

        /// <summary>
        /// Deletes the device's cache entry. The offline device scanner then drops the device, and
        /// the merge service drops this adapter with its offline context.
        /// </summary>
        public void DeleteCachedInstance()
        {
            Logger.Write(string.Format("Delete cached instance of {0} - {1}", this.ProductName, this.SerialNumber));
            // A device that was never read from the cache gets a fresh model carrying only its
            // serial number and product name, which is what the configuration is given to delete.
            this.configuration.DeleteCachedDevice(this.cachedDevice ?? new CachedDeviceModel { SerialNumber = this.serialNumber, ProductName = this.ProductName });
            // Cache-backed getters go back to their defaults. A later USB or wireless AddContext
            // creates the entry again through StoreCachedInstance.
            this.cachedDevice = null;
        }

        #endregion

        #region Feature implementations

        public bool SupportsEnterPairingMode
        {
            // Each Feature call rebuilds DeviceContexts from the dictionary. The getters in this
            // region look the feature up twice: once for the null check and once to read.
            get { return this.Feature<IBluetoothDongleFeature>() != null && this.Feature<IBluetoothDongleFeature>().SupportsEnterPairingMode; }
        }

        public bool CanEnterPairingMode
        {
            get { return this.Feature<IBluetoothDongleFeature>() != null && this.Feature<IBluetoothDongleFeature>().CanEnterPairingMode; }
        }

        public bool SupportsAutoPairing
        {
            get { return this.Feature<IBluetoothDongleFeature>() != null && this.Feature<IBluetoothDongleFeature>().SupportsAutoPairing; }
        }

        public bool CanSetAutoPairing
        {
            get { return this.Feature<IBluetoothDongleFeature>() != null && this.Feature<IBluetoothDongleFeature>().CanSetAutoPairing; }
        }

        public bool AutoPairing
        {
            get { return this.Feature<IBluetoothDongleFeature>() != null && this.Feature<IBluetoothDongleFeature>().AutoPairing; }
            // The getter answers false without the feature, but the setter throws
            // NotSupportedException.
            set { this.FeatureOrThrow<IBluetoothDongleFeature>().AutoPairing = value; }
        }

        public bool SupportsClearPairingList
        {
            get { return this.Feature<IBluetoothDongleFeature>() != null && this.Feature<IBluetoothDongleFeature>().SupportsClearPairingList; }
        }

        public bool CanClearPairingList
        {
            get { return this.Feature<IBluetoothDongleFeature>() != null && this.Feature<IBluetoothDongleFeature>().CanClearPairingList; }
        }

        public bool SupportsBluetoothConnect
        {
            get { return this.Feature<IBluetoothDongleFeature>() != null && this.Feature<IBluetoothDongleFeature>().SupportsBluetoothConnect; }
        }

        public bool CanBluetoothConnect
        {
            get { return this.Feature<IBluetoothDongleFeature>() != null && this.Feature<IBluetoothDongleFeature>().CanBluetoothConnect; }
        }

        public bool SupportsBluetoothDisconnect
        {
            get { return this.Feature<IBluetoothDongleFeature>() != null && this.Feature<IBluetoothDongleFeature>().SupportsBluetoothDisconnect; }
        }

        public bool CanBluetoothDisconnect
        {
            get { return this.Feature<IBluetoothDongleFeature>() != null && this.Feature<IBluetoothDongleFeature>().CanBluetoothDisconnect; }
        }

        public bool SupportsChildDevices
        {
            get { return this.Feature<IBluetoothDongleFeature>() != null && this.Feature<IBluetoothDongleFeature>().SupportsChildDevices; }
        }

        public bool IsChildConnected
        {
            get { return this.Feature<IBluetoothDongleFeature>() != null && this.Feature<IBluetoothDongleFeature>().IsChildConnected; }
        }

        public void EnterPairingMode()
        {
            // Throws NotSupportedException when no own context implements the dongle feature; the
            // enabler context is never asked.
            this.FeatureOrThrow<IBluetoothDongleFeature>().EnterPairingMode();
        }

        public void ClearPairingList()
        {
            this.FeatureOrThrow<IBluetoothDongleFeature>().ClearPairingList();
        }

        public void BluetoothConnect()
        {
            this.FeatureOrThrow<IBluetoothDongleFeature>().BluetoothConnect();
        }

        public void BluetoothDisconnect()
        {
            this.FeatureOrThrow<IBluetoothDongleFeature>().BluetoothDisconnect();
        }

        public BatteryStatusFeatureInterface.BatteryStatus BatteryStatus
        {
            // The type name is written in full because the property has the same name as the type.
            get { return this.Feature<IBatteryStatusFeature>() == null ? null : this.Feature<IBatteryStatusFeature>().BatteryStatus; }
        }

        public bool SupportsFirmwareUpdateCheckUrl
        {
            get { return this.Feature<IFirmwareUpdateFeature>() != null && this.Feature<IFirmwareUpdateFeature>().SupportsFirmwareUpdateCheckUrl; }
        }

        public Uri FirmwareUpdateCheckUrl
        {
            get { return this.Feature<IFirmwareUpdateFeature>() == null ? null : this.Feature<IFirmwareUpdateFeature>().FirmwareUpdateCheckUrl; }
        }

        public bool CanStartFirmwareUpdate
        {
            get { return this.Feature<IFirmwareUpdateFeature>() != null && this.Feature<IFirmwareUpdateFeature>().CanStartFirmwareUpdate; }
        }

        public bool IsInFirmwareUpdateMode
        {
            get { return this.Feature<IFirmwareUpdateFeature>() != null && this.Feature<IFirmwareUpdateFeature>().IsInFirmwareUpdateMode; }
        }

        public bool SupportsFirmwareUpdateOtaCheckUrl
        {
            get { return this.Feature<IFirmwareUpdateOtaFeature>() != null && this.Feature<IFirmwareUpdateOtaFeature>().SupportsFirmwareUpdateOtaCheckUrl; }
        }

        public Uri FirmwareUpdateOtaCheckUrl
        {
            get { return this.Feature<IFirmwareUpdateOtaFeature>() == null ? null : this.Feature<IFirmwareUpdateOtaFeature>().FirmwareUpdateOtaCheckUrl; }
        }

        public bool IsHeadsetDocked
        {
            get { return this.Feature<IDockableHeadsetFeature>() != null && this.Feature<IDockableHeadsetFeature>().IsHeadsetDocked; }
        }

        public bool ShowAudioLinkControl
        {
            get { return this.Feature<IAudioLinkFeature>() != null && this.Feature<IAudioLinkFeature>().ShowAudioLinkControl; }
        }

        public bool CanSetAudioLink
        {
            get { return this.Feature<IAudioLinkFeature>() != null && this.Feature<IAudioLinkFeature>().CanSetAudioLink; }
        }

        public bool AudioLink
        {
            get { return this.Feature<IAudioLinkFeature>() != null && this.Feature<IAudioLinkFeature>().AudioLink; }
            set { this.FeatureOrThrow<IAudioLinkFeature>().AudioLink = value; }
        }

        public bool ShowCommunicationLinkControl
        {
            get { return this.Feature<ICommunicationLinkFeature>() != null && this.Feature<ICommunicationLinkFeature>().ShowCommunicationLinkControl; }
        }

        public bool CanSetCommunicationLink
        {
            get { return this.Feature<ICommunicationLinkFeature>() != null && this.Feature<ICommunicationLinkFeature>().CanSetCommunicationLink; }
        }

        public bool CommunicationLink
        {
            get { return this.Feature<ICommunicationLinkFeature>() != null && this.Feature<ICommunicationLinkFeature>().CommunicationLink; }
            set { this.FeatureOrThrow<ICommunicationLinkFeature>().CommunicationLink = value; }
        }

        /// <summary>
        /// The plugin's custom name, else the one in the device cache (a paired Bluetooth device's
        /// name).
        /// </summary>
        public string CustomName
        {
            get
            {
                var customNameFeature = this.Feature<ICustomNameFeature>();
                if (customNameFeature != null)
                {
                    // Whatever the implementing plugin returns, "" or null included, is final. For
                    // example, a plugin returning "" gives HasCustomName false even if the cache
                    // holds a name.
                    return customNameFeature.CustomName;
                }

                return this.cachedDevice == null ? null : this.cachedDevice.CustomName;
            }
        }

        public List<string> DiagnosticsData
        {
            // Gives null both when no context implements the feature and when the feature itself
            // returns null.
            get { return this.Feature<IDiagnosticsDataFeature>() == null ? null : this.Feature<IDiagnosticsDataFeature>().DiagnosticsData; }
        }

        public bool IsHeadsetConnected
        {
            get { return this.Feature<IConnectedHeadsetFeature>() != null && this.Feature<IConnectedHeadsetFeature>().IsHeadsetConnected; }
        }

        public int ProgressInPercentage
        {
            // Gives 0 when no context implements asynchronous apply.
            get { return this.Feature<IApplySettingsAsyncFeature>() == null ? 0 : this.Feature<IApplySettingsAsyncFeature>().ProgressInPercentage; }
        }

        public string ProgressMessage
        {
            get { return this.Feature<IApplySettingsAsyncFeature>() == null ? null : this.Feature<IApplySettingsAsyncFeature>().ProgressMessage; }
        }

        public bool CanCancel
        {
            get { return this.Feature<IApplySettingsAsyncFeature>() != null && this.Feature<IApplySettingsAsyncFeature>().CanCancel; }
        }

        public Exception Exception
        {
            get { return this.Feature<IApplySettingsAsyncFeature>() == null ? null : this.Feature<IApplySettingsAsyncFeature>().Exception; }
        }

        public void BeginApplySettings()
        {
            // Throws NotSupportedException when no own context implements asynchronous apply.
            this.FeatureOrThrow<IApplySettingsAsyncFeature>().BeginApplySettings();
        }

        public void BeginCancel()
        {
            this.FeatureOrThrow<IApplySettingsAsyncFeature>().BeginCancel();
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Lets go of every context without disposing the plugins; the plugin service owns them.
        /// </summary>
        public void Dispose()
        {
            // Goes through all four context types, the enabler included. Unlike RemoveContext, it
            // writes nothing to the cache, so LastDateUsbDisconnected is not set.
            foreach (ContextType contextType in Enum.GetValues(typeof(ContextType)))
            {
                this.DetachContext(contextType);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Empties one context and stops passing on its plugin's events; false when it was empty.
        /// </summary>
        private bool DetachContext(ContextType contextType)
        {
            IDevicePlugin devicePlugin;
            lock (this.contexts)
            {
                if (!this.contexts.TryGetValue(contextType, out devicePlugin))
                {
                    return false;
                }

                // Only the removal happens under the lock; unsubscribing follows outside it.
                this.contexts.Remove(contextType);
            }

            // This must match the condition in AddContext, so that every subscription made there
            // is undone here.
            if (contextType != ContextType.WirelessEnablerContext)
            {
                devicePlugin.PropertyChanged -= this.OnContextPropertyChanged;
                devicePlugin.ExceptionFromWorkerThread -= this.OnContextExceptionFromWorkerThread;
            }

            return true;
        }

        /// <summary>
        /// The device's own contexts that are present, in serving order.
        /// </summary>
        private IList<IDevicePlugin> DeviceContexts
        {
            // Builds a new list on each call. For example, with USB and offline contexts present
            // the list is [usb, offline], and Active is the USB plugin.
            get { return DeviceContextOrder.Select(this.GetContext).Where(context => context != null).ToList(); }
        }

        private IDevicePlugin Active
        {
            // Gives null when none of the three own contexts is present.
            get { return this.DeviceContexts.FirstOrDefault(); }
        }

        private IDevicePlugin ActiveOrThrow()
        {
            var active = this.Active;
            if (active == null)
            {
                throw new InvalidOperationException(string.Format("No device plugin for {0} - {1}", this.productName, this.serialNumber));
            }

            return active;
        }

        /// <summary>
        /// The first of the device's contexts that implements the feature, or null.
        /// </summary>
        private T Feature<T>() where T : class
        {
            // OfType tests the plugin object itself. For example, if the active USB plugin lacks
            // IBatteryStatusFeature but the wireless plugin has it, the wireless plugin serves the
            // battery status.
            return this.DeviceContexts.OfType<T>().FirstOrDefault();
        }

        private T FeatureOrThrow<T>() where T : class
        {
            var feature = this.Feature<T>();
            if (feature == null)
            {
                throw new NotSupportedException(string.Format("{0} does not support {1}", this.ProductName, typeof(T).Name));
            }

            return feature;
        }

        private int? FromIdentifiers(Func<DeviceIdentifier, int?> fromIdentifier, Func<CachedDeviceModel, int?> fromCache)
        {
            // A context whose Id is null gives null from each lambda and is skipped.
            var value = this.DeviceContexts.Select(context => fromIdentifier(context.Id)).FirstOrDefault(v => v != null);
            return value ?? (this.cachedDevice == null ? null : fromCache(this.cachedDevice));
        }

        private CachedDeviceModel ReadCachedInstance()
        {
            // Scans the whole cache, and if two entries share the serial number, the first one
            // wins.
            return this.configuration.GetAllCachedDeviceModels().FirstOrDefault(model => model.SerialNumber == this.serialNumber);
        }

        /// <summary>
        /// Adds the connected device to the device cache, or refreshes its entry: what the plugin
        /// tells of it, and when it was last connected.
        /// </summary>
        private void StoreCachedInstance(IDevicePlugin devicePlugin)
        {
            // Reads the configuration afresh rather than trusting cachedDevice, which may be null
            // or out of date.
            var model = this.ReadCachedInstance();
            bool isNew = model == null;
            if (isNew)
            {
                // A new entry starts with DateCreated and LastDateUsbDisconnected both set to now.
                model = new CachedDeviceModel { SerialNumber = this.serialNumber, DateCreated = DateTime.Now, LastDateUsbDisconnected = DateTime.Now };
            }

            model.ProductName = string.IsNullOrEmpty(devicePlugin.ProductName) ? this.productName : devicePlugin.ProductName;
            model.SupportsFirmwareVersion = devicePlugin.SupportsFirmwareVersion;
            // A plugin that reports no firmware keeps the cached string; for example, "1.4" stays
            // when a wireless plugin reports null.
            model.FirmwareVersion = devicePlugin.FirmwareVersion == null ? model.FirmwareVersion : devicePlugin.FirmwareVersion.ToString();
            // An audio name is taken only when the plugin says it has one; otherwise the cached
            // name stays.
            model.AudioName = devicePlugin.HasAudioName ? devicePlugin.AudioName : model.AudioName;
            model.LastDateConnected = DateTime.Now;

            // A HID identifier counts here too. An identifier of neither kind leaves the cached
            // ids as they were.
            var usbIdentifier = devicePlugin.Id as UsbDeviceIdentifier;
            if (usbIdentifier != null)
            {
                model.VendorId = usbIdentifier.VendorId;
                model.ProductId = usbIdentifier.ProductId;
            }

            var childIdentifier = devicePlugin.Id as ChildDeviceIdentifier;
            if (childIdentifier != null)
            {
                model.MajorType = childIdentifier.ChildDeviceMajorType;
                model.SubType = childIdentifier.ChildDeviceSubType;
            }

            if (isNew)
            {
                Logger.Write(string.Format("Add cached instance of {0} - {1}", model.ProductName, model.SerialNumber));
                this.configuration.AddCachedDevice(model);
            }
            else
            {
                this.configuration.UpdateCachedDevice(model);
            }

            // From here on, getters read the model that was just written.
            this.cachedDevice = model;
        }

        /// <summary>
        /// Changes the device's cache entry; a device that is not cached keeps no such state.
        /// </summary>
        private void UpdateCachedInstance(Action<CachedDeviceModel> update)
        {
            // Rereads the entry and returns before running update when the device is not cached.
            var model = this.ReadCachedInstance();
            if (model == null)
            {
                return;
            }

            update(model);
            this.configuration.UpdateCachedDevice(model);
            this.cachedDevice = model;
        }

        private void SetField(ref bool field, bool value, string propertyName)
        {
            if (field != value)
            {
                field = value;
                this.OnPropertyChanged(propertyName);
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // The handler runs on whichever thread raised the change, including a plugin's thread
            // when the change is forwarded.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OnContextPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The plugin's property name is passed on unchanged, with the adapter as sender, so
            // listeners must read the adapter's property of the same name.
            this.OnPropertyChanged(e.PropertyName);
        }

        private void OnContextExceptionFromWorkerThread(IDevicePlugin sender, Exception exception, bool critical)
        {
            // The plugin sender is replaced by the adapter, while the exception and the critical
            // flag pass through unchanged.
            this.ExceptionFromWorkerThread?.Invoke(this, exception, critical);
        }

        #endregion
    }
}
