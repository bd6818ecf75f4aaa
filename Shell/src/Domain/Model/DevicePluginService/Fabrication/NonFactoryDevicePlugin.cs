using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace Shell.Domain.Model.DevicePluginService.Fabrication
{
    [ExcludeFromCodeCoverage]
    public class NonFactoryDevicePlugin : IDevicePlugin
    {
        /// <summary>
        /// For an offline record, serial number support is always claimed and the serial is copied
        /// as is. So a record with no serial makes `OfflineDevicePluginFabrication.Create` throw.
        /// Neither connected flag is set, so both stay false.
        /// </summary>
        public NonFactoryDevicePlugin(OfflineDeviceIdentifier deviceId)
        {
            Id = deviceId;
            ProductName = deviceId.ProductName;

            SupportsSerialNumber = true;
            SerialNumber = deviceId.SerialNumber;

            SupportsFirmwareVersion = deviceId.SupportsFirmwareVersion;
            // When firmware is not supported, `FirmwareVersion` stays null even if the identifier
            // carries a value.
            if (deviceId.SupportsFirmwareVersion)
                FirmwareVersion = deviceId.FirmwareVersion;

            // USB needs both ids and Bluetooth needs both type fields. For example, a `VendorId`
            // with a null `ProductId` gives no USB support.
            SupportsUsbConnection = deviceId.VendorId != null && deviceId.ProductId != null;
            SupportsBluetoothConnection = deviceId.MajorType != null && deviceId.SubType != null;            
        }

        /// <summary>
        /// For a USB HID identifier, serial number is not supported and `SerialNumber` stays null.
        /// Firmware support follows whether the identifier has a version. The plugin reports USB as
        /// connected.
        /// </summary>
        public NonFactoryDevicePlugin(UsbHidDeviceIdentifier deviceId)
        {
            Id = deviceId;
            ProductName = deviceId.ProductName;

            SupportsSerialNumber = false;
            SupportsFirmwareVersion = deviceId.FirmwareVersion != null;
            if (SupportsFirmwareVersion)
                FirmwareVersion = deviceId.FirmwareVersion;

            SupportsUsbConnection = true;
            IsUsbConnected = true;
        }

        /// <summary>
        /// A plain USB identifier carries no name here, so a fixed product name is used, with no
        /// serial or firmware.
        /// </summary>
        public NonFactoryDevicePlugin(UsbDeviceIdentifier deviceId)
        {
            Id = deviceId;
            ProductName = "Unknown Fenlario device";

            SupportsSerialNumber = false;
            SupportsFirmwareVersion = false;

            SupportsUsbConnection = true;
            IsUsbConnected = true;
        }

        /// <summary>
        /// A child device is named by `ChildDeviceName` and reported as connected over Bluetooth,
        /// not USB.
        /// </summary>
        public NonFactoryDevicePlugin(ChildDeviceIdentifier deviceId)
        {
            Id = deviceId;
            ProductName = deviceId.ChildDeviceName;

            SupportsSerialNumber = false;
            SupportsFirmwareVersion = false;

            SupportsBluetoothConnection = true;
            IsBluetoothConnected = true;
        }

        public bool SupportsFirmwareVersion { get; private set; }

        public Version FirmwareVersion { get; private set; }

        public bool SupportsSerialNumber { get; private set; }

        public string SerialNumber { get; private set; }

        public bool IsUsbConnected { get; private set; }

        public Guid SoftphoneInFocus { get; private set; }

        public bool SupportsUsbConnection { get; private set; }

        public bool IsBluetoothConnected { get; private set; }

        public bool SupportsBluetoothConnection { get; private set; }

        /// <summary>
        /// Pack URI into the RalmeVex assembly resources; a new Uri is built on every read.
        /// </summary>
        public Uri FullSizeImageUri
        {
            get { return new Uri("pack://application:,,,/RalmeVex;component/Presentation/Images/UnknownDevice_380x380.png"); }
        }

        /// <summary>
        /// This is the 80x80 version of the same unknown-device image; a new `Uri` is built on
        /// every read.
        /// </summary>
        public Uri ThumbnailImageUri
        {
            get { return new Uri("pack://application:,,,/RalmeVex;component/Presentation/Images/UnknownDevice_80x80.png"); }
        }

        public bool HasAudioName { get { return true; } }

        /// <summary>
        /// The audio name always mirrors `ProductName`, which is why `HasAudioName` is fixed at
        /// true.
        /// </summary>
        public string AudioName { get { return ProductName; } }

        #region IDevicePlugin Members

        public DeviceIdentifier Id { get; private set; }

        public bool IsBusy { get { return false; } }

        public string ProductName { get; private set; }

        /// <summary>
        /// The setter discards the list, so any protected ids assigned here are not kept.
        /// </summary>
        public List<int> ProtectedParameterIds { set { } }

        #pragma warning disable 67
        /// <summary>
        /// Warning 67 is disabled because neither this event nor `PropertyChanged` is ever raised
        /// by this class.
        /// </summary>
        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        /// <summary>
        /// The getter is private, so outside code can assign the list but cannot read it back.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones { private get; set; }

        /// <summary>
        /// Reading, writing, applying, invoking, resetting and disposing all return without effect;
        /// the plugin holds no device state to act on.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
        }

        public void ApplySettings()
        {
        }

        /// <summary>
        /// This is always false, since `SetSetting` stores nothing that could be unsaved.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            return false;
        }

        public void Invoke(Guid id)
        {
        }

        public void Dispose()
        {
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public bool SupportsResetSettingsToDefaultValues { get { return false; } }

        public void ResetSettingsToDefaultValues()
        {
        }

        public void ResetDevicePassword()
        {
        }

        public bool SupportsSoftphoneIntegration { get { return true; } }

        public IDevicePluginSettings Settings
        {
            get
            {
                // A new empty settings object is returned on every read, so two reads never give
                // the same instance.
                return new NonFactoryDevicePluginSettings();
            }
        }

        #endregion
    }
}
