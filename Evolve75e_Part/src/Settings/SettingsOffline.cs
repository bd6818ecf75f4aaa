using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace Evolve75e_Part.Settings
{
    public interface ISettingsOffline : ISettingsBase
    {
    }

    /// <summary>
    /// Settings of a headset that is not connected, or is in firmware update mode: nothing to
    /// read or write, every call is a no-op.
    /// </summary>
    public class SettingsOffline : ISettingsOffline
    {
        public bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return false; }
        }

        public bool HasSettings
        {
            get { return true; }
        }

        /// <summary>
        /// A new empty list on every read, never null.
        /// </summary>
        public ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get { return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>()); }
        }

        public Guid SoftphoneInFocus
        {
            get { return Guid.Empty; }
        }

        public List<int> ProtectedParameterIds
        {
            set { }
        }

        public List<SoftphoneInfo> AvailableSoftphones
        {
            set { }
        }

        public bool SupportsResetSettingsToDefaultValues
        {
            get { return false; }
        }

        public void UpdateSettingsFromDevice()
        {
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
        }

        public void ApplySettings()
        {
        }

        public bool HasUnsavedChanges()
        {
            return false;
        }

        public void Invoke(Guid id)
        {
        }

        public void ResetSettingsToDefaultValues()
        {
        }
    }
}
