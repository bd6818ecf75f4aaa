using System;
using System.Collections.Generic;
using System.ComponentModel;
using DevicePluginInterface.Settings;

namespace DevicePluginInterface
{
    /// <summary>
    /// One device as the Shell sees it, created by a device family factory part for a device
    /// identifier. Feature interfaces are implemented beside this one.
    /// </summary>
    public interface IDevicePlugin : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Raised with (sender, exception, critical) when a worker thread of the plugin fails.
        /// </summary>
        event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        DeviceIdentifier Id { get; }

        string ProductName { get; }

        bool HasAudioName { get; }

        string AudioName { get; }

        Uri ThumbnailImageUri { get; }

        Uri FullSizeImageUri { get; }

        bool SupportsFirmwareVersion { get; }

        Version FirmwareVersion { get; }

        bool SupportsSerialNumber { get; }

        string SerialNumber { get; }

        bool SupportsSoftphoneIntegration { get; }

        bool SupportsUsbConnection { get; }

        bool IsUsbConnected { get; }

        bool SupportsBluetoothConnection { get; }

        bool IsBluetoothConnected { get; }

        /// <summary>
        /// Never null.
        /// </summary>
        IDevicePluginSettings Settings { get; }

        bool IsBusy { get; }

        List<int> ProtectedParameterIds { set; }

        List<SoftphoneInfo> AvailableSoftphones { set; }

        Guid SoftphoneInFocus { get; }

        bool SupportsResetSettingsToDefaultValues { get; }

        void UpdateSettingsFromDevice();

        void SetSetting(Guid id, IBaseSettingValue newValue);

        void ApplySettings();

        bool HasUnsavedChanges();

        void Invoke(Guid id);

        void ResetSettingsToDefaultValues();

        void ResetDevicePassword();
    }
}
