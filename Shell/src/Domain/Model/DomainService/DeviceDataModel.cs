/*
 * Serializable snapshot of one device's state and capabilities, made only of auto-properties with
 * no logic or validation. Most features appear as a group of flags: a Supports flag, often a Can
 * flag, and the value itself, with extra Show flags for audio link and communication link.
 * Collections and image URIs stay null until assigned, because nothing here initializes them.
 */
namespace Shell.Domain.Model.DomainService
{
    using Shell.Domain.Types;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Binary serialization of this type also needs BatteryStatus, PairedDevice, SoftphoneStatus
    /// and SettingsGroup to be serializable whenever those properties hold values.
    /// </summary>
    [Serializable]
    public class DeviceDataModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string FirmwareVersion { get; set; }
        public string SerialNumber { get; set; }
        public bool HasCustomName { get; set; }
        public string CustomName { get; set; }
        public bool HasAudioName { get; set; }
        public string AudioName { get; set; }

        public bool IsBusy { get; set; }
        
        public Uri FullSizeImageUri { get; set; }
        public Uri ThumbnailImageUri { get; set; }

        public bool SupportsCallManager { get; set; }
        public bool SupportsResetPassword { get; set; }
        public bool SupportsFirmwareUpdate { get; set; }
        public bool IsFirmwareUpdateAvailable { get; set; }
        public bool IsInFirmwareUpdateMode { get; set; }
        
        public bool SupportsUsbConnection { get; set; }
        public bool IsUsbConnected { get; set; }
        public bool SupportsBluetoothConnection { get; set; }
        public bool IsBluetoothConnected { get; set; }
        public bool IsOffline { get; set; }

        // First time that application has seen the device.
        public DateTime FirstTimeConnected { get; set; }

        // Last time that the device was connected.
        public DateTime LastTimeConnected { get; set; }

        public bool SupportsDockedHeadset { get; set; }
        public bool IsHeadsetDocked { get; set; }

        public bool SupportsBatteryStatus { get; set; }
        public BatteryStatus BatteryStatus { get; set; }

        public bool SupportsAudioLink { get; set; }
        public bool CanSetAudioLink { get; set; }
        public bool AudioLink { get; set; }
        public bool ShowAudioLink { get; set; }

        public bool SupportsCommunicationLink { get; set; }
        public bool CanSetCommunicationLink { get; set; }
        public bool CommunicationLink { get; set; }
        public bool ShowCommunicationLink { get; set; }

        public bool SupportsConnectedHeadset { get; set; }
        public bool IsHeadsetConnected { get; set; }

		public bool SupportsAutoPairing { get; set; }
        public bool CanSetAutoPairing { get; set; }
        public bool AutoPairing { get; set; }

        public bool SupportsChildDevices { get; set; }
        public bool IsChildConnected { get; set; }

        /// <summary>
        /// Null until assigned, like the other list properties, so readers must check before
        /// enumerating.
        /// </summary>
        public IList<PairedDevice> PairingList { get; set; }

        public bool SupportsSoftphoneIntegration { get; set; }
        public IList<SoftphoneStatus> SoftphoneStatusCollection { get; set; }

        /// <summary>
        /// Holds a softphone id, not a name; it is Guid.Empty until set.
        /// </summary>
        public Guid SoftphoneInFocus { get; set; }

        #region Settings

        /// <summary>
        /// HasUnsavedChanges is a plain flag; nothing in this type tracks edits to SettingsGroup.
        /// </summary>
        public bool SupportsSettingsForCurrentFirmwareVersion { get; set; }
        public bool HasSettings { get; set; }
        public bool HasUnsavedChanges { get; set; }
        public IList<Types.DeviceSettings.SettingsGroup> SettingsGroup { get; set; }

        #endregion

        /// <summary>
        /// Pairing and Bluetooth operations follow the Supports and Can pattern, with
        /// IsBleEnablerConnectable as the partner of SupportsConnectToBleEnabler.
        /// </summary>
        public bool IsEnabler { get; set; }
        public bool IsBleEnabler { get; set; }
        public bool SupportsEnterPairingMode { get; set; }
        public bool CanEnterPairingMode { get; set; }
        public bool SupportsClearPairingList { get; set; }
        public bool CanClearPairingList { get; set; }
        public bool SupportsBluetoothConnect { get; set; }
        public bool CanBluetoothConnect { get; set; }
        public bool SupportsBluetoothDisconnect { get; set; }
        public bool CanBluetoothDisconnect { get; set; }
        public bool SupportsConnectToBleEnabler { get; set; }
        public bool IsBleEnablerConnectable { get; set; }

        public bool SupportsResetSettingsToDefaultValues { get; set; }
    }
}
