using System;
using System.Collections.Generic;
using System.ComponentModel;
using ApplySettingsAsyncFeatureInterface;
using Autofac;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Evolve75e_Part.Helpers;
using Evolve75e_Part.Settings;
using FirmwareUpdateFeatureInterface;
using GnProtocol;
using UsbDeviceInfo;
using UsbHidDeviceInterface;

namespace Evolve75e_Part
{
    /// <summary>
    /// One instance per recognised headset, in one of four modes chosen by the constructor.
    /// Offline takes its values from the stored identifier. Plain USB is firmware update mode with
    /// no device opened. On USB HID the headset's own HID device is opened and the headset answers
    /// the GN protocol itself; behind a dongle the dongle's HID device is opened and the headset
    /// is reached at its GN protocol address through the dongle. Everything is taken from
    /// IocContainer.Container.
    /// </summary>
    class PluginDevice : IDevicePlugin,
                         IFirmwareUpdateFeature,
                         IApplySettingsAsyncFeature
    {
        #region Fields
        private const string EVOLVE75E_IMAGE = "pack://application:,,,/Evolve75e_Part;component/Resources/Evolve75e_380x380.png";
        private const string EVOLVE75E_THUMBNAIL = "pack://application:,,,/Evolve75e_Part;component/Resources/Evolve75e_80x80.png";
        private const string EVOLVE75E_PRODUCT_NAME = "Fenlario 75e";

        /// <summary>
        /// The headset's GN protocol address on its own USB connection, and as the dongle forwards
        /// to it.
        /// </summary>
        private const byte HEADSET_GNP_ADDRESS = 1;
        private const byte HEADSET_THROUGH_DONGLE_GNP_ADDRESS = 4;

        /// <summary>
        /// Serialises setting reads and writes with Dispose, since applies also run on the work
        /// queue.
        /// </summary>
        private readonly object deviceAccessLock = new object();

        private readonly ILogger logger;
        private readonly ISettingsBase settings;
        private IWorkQueue workQueue;
        private IUsbHidDevice usbHidDevice;
        private IGnProtocol gnProtocol;

        private int progressInPercentage = 100;
        private string progressMessage;
        #endregion

        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        #region Construction
        /// <summary>
        /// Offline: serial number and firmware version as recorded.
        /// </summary>
        public PluginDevice(OfflineDeviceIdentifier id)
        {
            Id = id;
            logger = IocContainer.Container.Resolve<ILogger>();
            logger.Write("Evolve75e: Creating offline device");

            ProductName = EVOLVE75E_PRODUCT_NAME;
            AudioName = string.Empty;
            SerialNumber = id.SerialNumber;
            SupportsSerialNumber = true;
            FirmwareVersion = id.FirmwareVersion;
            SupportsFirmwareVersion = id.SupportsFirmwareVersion;
            SupportsUsbConnection = id.ProductId != null;
            SupportsBluetoothConnection = id.MajorType != null;

            settings = IocContainer.Container.Resolve<ISettingsOffline>();
        }

        /// <summary>
        /// Plain USB: the headset runs its firmware loader, so nothing is opened.
        /// </summary>
        public PluginDevice(UsbDeviceIdentifier id)
        {
            Id = id;
            logger = IocContainer.Container.Resolve<ILogger>();
            logger.Write("Evolve75e: Creating device instance in firmware update mode");

            ProductName = EVOLVE75E_PRODUCT_NAME;
            AudioName = string.Empty;
            IsInFirmwareUpdateMode = true;
            CanStartFirmwareUpdate = true;
            SupportsUsbConnection = true;
            IsUsbConnected = true;

            settings = IocContainer.Container.Resolve<ISettingsOffline>();
        }

        /// <summary>
        /// USB HID: the headset's collection chosen by the Shell is opened.
        /// </summary>
        public PluginDevice(UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx id)
        {
            Id = id;
            logger = IocContainer.Container.Resolve<ILogger>();
            logger.Write(string.Format("Evolve75e: Creating device instance for {0}", id.DevicePath));

            ProductName = string.IsNullOrEmpty(id.ProductName) ? EVOLVE75E_PRODUCT_NAME : id.ProductName;
            CanStartFirmwareUpdate = true;
            SupportsUsbConnection = true;
            IsUsbConnected = true;

            var deviceInfo = new UsbHidDeviceInfo(id.VendorId, id.ProductId, id.ProductName, id.FirmwareVersion, id.SerialNumber, id.DeviceInstanceId);
            deviceInfo.TopLevelCollections.Add(new UsbHidDeviceInterfaceInfo { DevicePath = id.DevicePath, VendorId = id.VendorId, ProductId = id.ProductId, SerialNumber = id.SerialNumber, MainUsagePage = 0xFF00 });
            settings = OpenDevice(deviceInfo, HEADSET_GNP_ADDRESS, true, id.SerialNumber);
        }

        /// <summary>
        /// Behind a dongle: the dongle's GN protocol collection is opened and the headset's HID
        /// settings are left out, since its HID device is the dongle's.
        /// </summary>
        public PluginDevice(ChildDeviceIdentifierEx.ChildDeviceIdentifierEx id)
        {
            Id = id;
            logger = IocContainer.Container.Resolve<ILogger>();
            logger.Write(string.Format("Evolve75e: Creating device instance behind dongle {0}", id.ParentDeviceUsbDevicePath));

            ProductName = string.IsNullOrEmpty(id.ChildDeviceName) ? EVOLVE75E_PRODUCT_NAME : id.ChildDeviceName;
            SupportsBluetoothConnection = true;
            IsBluetoothConnected = true;

            var deviceInfo = new UsbHidDeviceInfo(id.ParentDeviceVendorId, id.ParentDeviceProductId, id.ParentDeviceName, id.ParentDeviceFirmwareVersion, id.ParentDeviceSerialNumber, id.ParentDeviceInstanceId);
            deviceInfo.TopLevelCollections.Add(new UsbHidDeviceInterfaceInfo { DevicePath = id.ParentDeviceUsbDevicePath, VendorId = id.ParentDeviceVendorId, ProductId = id.ParentDeviceProductId, SerialNumber = id.ParentDeviceSerialNumber, MainUsagePage = 0xFF00 });
            settings = OpenDevice(deviceInfo, HEADSET_THROUGH_DONGLE_GNP_ADDRESS, false, id.ChildDeviceSerialNumber);
        }

        /// <summary>
        /// Opens the HID device and its GN protocol transport, reads all settings and takes the
        /// audio name and firmware version from them. A failure releases what was opened and is
        /// thrown again, so no instance is made.
        /// </summary>
        private ISettingsEvolve75e OpenDevice(UsbHidDeviceInfo deviceInfo, byte gnpAddress, bool withHidSettings, string serialNumber)
        {
            SerialNumber = serialNumber;
            SupportsSerialNumber = !string.IsNullOrEmpty(serialNumber);
            try
            {
                usbHidDevice = IocContainer.Container.Resolve<IUsbHidDevice>(new TypedParameter(typeof(UsbHidDeviceInfo), deviceInfo));
                gnProtocol = IocContainer.Container.Resolve<IGnProtocol>(new TypedParameter(typeof(IUsbHidDevice), usbHidDevice));

                var liveSettings = IocContainer.Container.Resolve<ISettingsEvolve75e>(
                    new TypedParameter(typeof(IGnProtocol), gnProtocol),
                    new TypedParameter(typeof(byte), gnpAddress),
                    new TypedParameter(typeof(IUsbHidDevice), withHidSettings ? usbHidDevice : null),
                    new NamedParameter("serialNumber", serialNumber));
                liveSettings.UpdateSettingsFromDevice();

                AudioName = liveSettings.AudioName;
                HasAudioName = true;
                FirmwareVersion = liveSettings.FirmwareVersion;
                SupportsFirmwareVersion = FirmwareVersion != null;
                SoftphoneInFocus = liveSettings.SoftphoneInFocus;

                workQueue = IocContainer.Container.Resolve<IWorkQueue>();
                workQueue.Start();
                return liveSettings;
            }
            catch (Exception ex)
            {
                logger.Write("Evolve75e: Opening the device failed: " + ex);
                Dispose();
                throw;
            }
        }
        #endregion

        #region Implementation of IDevicePlugin
        public DeviceIdentifier Id { get; private set; }

        public string ProductName { get; private set; }
        public bool HasAudioName { get; private set; }
        public string AudioName { get; private set; }
        public Uri ThumbnailImageUri { get { return new Uri(EVOLVE75E_THUMBNAIL); } }
        public Uri FullSizeImageUri { get { return new Uri(EVOLVE75E_IMAGE); } }

        public bool SupportsFirmwareVersion { get; private set; }
        public Version FirmwareVersion { get; private set; }

        public bool SupportsSerialNumber { get; private set; }
        public string SerialNumber { get; private set; }

        public bool SupportsSoftphoneIntegration { get { return true; } }

        public bool SupportsUsbConnection { get; private set; }
        public bool IsUsbConnected { get; private set; }

        public bool SupportsBluetoothConnection { get; private set; }
        public bool IsBluetoothConnected { get; private set; }

        public IDevicePluginSettings Settings { get { return settings; } }

        public bool IsBusy { get { return false; } }

        public void UpdateSettingsFromDevice()
        {
            lock (deviceAccessLock)
            {
                settings.UpdateSettingsFromDevice();
            }
            NotifyPropertyChanged("Settings");
            UpdateSoftphoneInFocus();
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            settings.SetSetting(id, newValue);
            NotifyPropertyChanged("Settings");
        }

        /// <summary>
        /// Nothing is written offline, in update mode or after Dispose.
        /// </summary>
        public void ApplySettings()
        {
            lock (deviceAccessLock)
            {
                if (gnProtocol == null)
                {
                    return;
                }
                settings.ApplySettings();
            }
            NotifyPropertyChanged("Settings");
            UpdateSoftphoneInFocus();
        }

        public bool HasUnsavedChanges()
        {
            return settings.HasUnsavedChanges();
        }

        public void Invoke(Guid id)
        {
            settings.Invoke(id);
            NotifyPropertyChanged("Settings");
        }

        public List<int> ProtectedParameterIds
        {
            set { settings.ProtectedParameterIds = value; }
        }

        public bool SupportsResetSettingsToDefaultValues
        {
            get { return settings.SupportsResetSettingsToDefaultValues; }
        }

        public void ResetSettingsToDefaultValues()
        {
            settings.ResetSettingsToDefaultValues();
        }

        public void ResetDevicePassword()
        {
            // The headset keeps no settings password.
        }

        public List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                lock (deviceAccessLock)
                {
                    settings.AvailableSoftphones = value;
                }
                UpdateSoftphoneInFocus();
            }
        }

        public Guid SoftphoneInFocus { get; private set; }
        #endregion

        #region Implementation of IFirmwareUpdateFeature
        public bool SupportsFirmwareUpdateCheckUrl { get { return true; } }
        public Uri FirmwareUpdateCheckUrl
        {
            get { return new Uri("https://firmware.example/firmwareinfo_75e.xml"); }
        }
        public bool CanStartFirmwareUpdate { get; private set; }
        public bool IsInFirmwareUpdateMode { get; private set; }
        #endregion

        #region Implementation of IApplySettingsAsyncFeature
        public int ProgressInPercentage { get { return progressInPercentage; } }
        public string ProgressMessage { get { return progressMessage; } }
        public bool CanCancel { get { return false; } }
        public Exception Exception { get; private set; }

        /// <summary>
        /// Returns at once; the apply runs on the work queue and reports once, 100 % at its end,
        /// with Exception set when it failed. The program opens its dialog at 0 % itself.
        /// </summary>
        public void BeginApplySettings()
        {
            Exception = null;
            progressInPercentage = 0;
            progressMessage = "Applying settings";
            workQueue.AddWork(() =>
            {
                try
                {
                    ApplySettings();
                }
                catch (Exception ex)
                {
                    Exception = ex;
                }
                ReportProgress(100, Exception == null ? "Settings applied" : "Settings could not be applied");
            });
        }

        public void BeginCancel()
        {
            // A write under way cannot be cancelled.
        }
        #endregion

        #region Helpers
        private void ReportProgress(int percent, string message)
        {
            // One notification a step: the program handles either name as the same step.
            progressMessage = message;
            progressInPercentage = percent;
            NotifyPropertyChanged("ProgressInPercentage");
        }

        private void UpdateSoftphoneInFocus()
        {
            if (SoftphoneInFocus != settings.SoftphoneInFocus)
            {
                SoftphoneInFocus = settings.SoftphoneInFocus;
                NotifyPropertyChanged("SoftphoneInFocus");
            }
        }
        #endregion

        #region Implementation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        internal void NotifyPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler eventHandler = PropertyChanged;
            if (eventHandler != null)
            {
                eventHandler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Releases the work queue, the GN protocol transport and the HID device (all externally
        /// owned), swallowing errors, so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            logger.Write("Evolve75e: device dispose");

            lock (deviceAccessLock)
            {
                try
                {
                    if (workQueue != null)
                    {
                        workQueue.Stop();
                    }
                    var disposableProtocol = gnProtocol as IDisposable;
                    if (disposableProtocol != null)
                    {
                        disposableProtocol.Dispose();
                    }
                    var disposableDevice = usbHidDevice as IDisposable;
                    if (disposableDevice != null)
                    {
                        disposableDevice.Dispose();
                    }
                }
                catch (Exception) { /* it's ok.. */ }
                finally
                {
                    workQueue = null;
                    gnProtocol = null;
                    usbHidDevice = null;
                }
            }
        }
        #endregion
    }
}
