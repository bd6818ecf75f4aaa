// TEMPORARY PLACEHOLDER, for the build only: the members that the merge service, the domain
// service and IDevicePluginAdapter name, each throwing NotImplementedException. The adapter
// itself (merging the offline, USB, wireless and enabler contexts) is written with [F].
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Types;

namespace Shell.Domain.Model.DevicePluginMergeService
{
    public class DevicePluginAdapter : IDevicePluginAdapter
    {
        private const string Placeholder = "DevicePluginAdapter is a placeholder until [F]";

        public enum ContextType
        {
            OfflineContext,
            UsbContext,
            WirelessContext,
            WirelessEnablerContext
        }

        public DevicePluginAdapter(string serialNumber, string productName, IConfiguration configuration)
        {
            throw new NotImplementedException(Placeholder);
        }

        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;

        public event PropertyChangedEventHandler PropertyChanged;

        public DeviceIdentifier Id
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public string ProductName
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool HasAudioName
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public string AudioName
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public Uri ThumbnailImageUri
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public Uri FullSizeImageUri
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsFirmwareVersion
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public Version FirmwareVersion
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsSerialNumber
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public string SerialNumber
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsSoftphoneIntegration
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsUsbConnection
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool IsUsbConnected
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsBluetoothConnection
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool IsBluetoothConnected
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public IDevicePluginSettings Settings
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool IsBusy
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public Guid SoftphoneInFocus
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsResetSettingsToDefaultValues
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool HasCustomName
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool IsEnabler
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool IsBleEnabler
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsCallManager
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsConnectedHeadset
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsFirmwareUpdate
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsFirmwareUpdateOta
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsDockedHeadset
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsBatteryStatus
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsAudioLink
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsCommunicationLink
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsApplySettingsAsync
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public int? VendorId
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public int? ProductId
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public int? MajorType
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public int? Identfier
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public string SkuId
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public string UsbDevicePath
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public DateTime DateCreated
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public DateTime LastDateConnected
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public IDevicePlugin Enabler
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public IList<PairedDevice> PairingList
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsEnterPairingMode
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool CanEnterPairingMode
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsAutoPairing
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool CanSetAutoPairing
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsClearPairingList
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool CanClearPairingList
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsBluetoothConnect
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool CanBluetoothConnect
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsBluetoothDisconnect
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool CanBluetoothDisconnect
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsChildDevices
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool IsChildConnected
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public BatteryStatusFeatureInterface.BatteryStatus BatteryStatus
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsFirmwareUpdateCheckUrl
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public Uri FirmwareUpdateCheckUrl
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool CanStartFirmwareUpdate
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool IsInFirmwareUpdateMode
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsFirmwareUpdateOtaCheckUrl
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public Uri FirmwareUpdateOtaCheckUrl
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool IsHeadsetDocked
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool ShowAudioLinkControl
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool CanSetAudioLink
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool ShowCommunicationLinkControl
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool CanSetCommunicationLink
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public string CustomName
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public List<string> DiagnosticsData
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool IsHeadsetConnected
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public int ProgressInPercentage
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public string ProgressMessage
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool CanCancel
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public Exception Exception
        {
            get { throw new NotImplementedException(Placeholder); }
        }

        public bool IsBleEnablerConnectable
        {
            get { throw new NotImplementedException(Placeholder); }
            set { throw new NotImplementedException(Placeholder); }
        }

        public bool IsNpsRated
        {
            get { throw new NotImplementedException(Placeholder); }
            set { throw new NotImplementedException(Placeholder); }
        }

        public bool IsUpdateAvailable
        {
            get { throw new NotImplementedException(Placeholder); }
            set { throw new NotImplementedException(Placeholder); }
        }

        public bool SupportsConnectToBleEnabler
        {
            get { throw new NotImplementedException(Placeholder); }
            set { throw new NotImplementedException(Placeholder); }
        }

        public Version LatestFirmwareVersion
        {
            get { throw new NotImplementedException(Placeholder); }
            set { throw new NotImplementedException(Placeholder); }
        }

        public Uri LatestFirmwareVersionReleaseNoteUrl
        {
            get { throw new NotImplementedException(Placeholder); }
            set { throw new NotImplementedException(Placeholder); }
        }

        public bool AutoPairing
        {
            get { throw new NotImplementedException(Placeholder); }
            set { throw new NotImplementedException(Placeholder); }
        }

        public bool AudioLink
        {
            get { throw new NotImplementedException(Placeholder); }
            set { throw new NotImplementedException(Placeholder); }
        }

        public bool CommunicationLink
        {
            get { throw new NotImplementedException(Placeholder); }
            set { throw new NotImplementedException(Placeholder); }
        }

        public List<int> ProtectedParameterIds
        {
            set { throw new NotImplementedException(Placeholder); }
        }

        public List<SoftphoneInfo> AvailableSoftphones
        {
            set { throw new NotImplementedException(Placeholder); }
        }

        public void UpdateSettingsFromDevice()
        {
            throw new NotImplementedException(Placeholder);
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            throw new NotImplementedException(Placeholder);
        }

        public void ApplySettings()
        {
            throw new NotImplementedException(Placeholder);
        }

        public bool HasUnsavedChanges()
        {
            throw new NotImplementedException(Placeholder);
        }

        public void Invoke(Guid id)
        {
            throw new NotImplementedException(Placeholder);
        }

        public void ResetSettingsToDefaultValues()
        {
            throw new NotImplementedException(Placeholder);
        }

        public void ResetDevicePassword()
        {
            throw new NotImplementedException(Placeholder);
        }

        public void DeleteCachedInstance()
        {
            throw new NotImplementedException(Placeholder);
        }

        public void EnterPairingMode()
        {
            throw new NotImplementedException(Placeholder);
        }

        public void ClearPairingList()
        {
            throw new NotImplementedException(Placeholder);
        }

        public void BluetoothConnect()
        {
            throw new NotImplementedException(Placeholder);
        }

        public void BluetoothDisconnect()
        {
            throw new NotImplementedException(Placeholder);
        }

        public void BeginApplySettings()
        {
            throw new NotImplementedException(Placeholder);
        }

        public void BeginCancel()
        {
            throw new NotImplementedException(Placeholder);
        }

        public void Dispose()
        {
            throw new NotImplementedException(Placeholder);
        }

        public bool HasContext(ContextType contextType)
        {
            throw new NotImplementedException(Placeholder);
        }

        public void AddContext(IDevicePlugin devicePlugin, ContextType contextType)
        {
            throw new NotImplementedException(Placeholder);
        }

        public void RemoveContext(ContextType contextType)
        {
            throw new NotImplementedException(Placeholder);
        }

        public IDevicePlugin GetContext(ContextType contextType)
        {
            throw new NotImplementedException(Placeholder);
        }

        public bool ContainsContext(ContextType contextType)
        {
            throw new NotImplementedException(Placeholder);
        }
    }
}
