/*
 * Gives the plugin's settings interface do-nothing defaults, so a subclass overrides only the
 * members it uses; the live Settings class overrides reading from the device and the group
 * members, while SettingsOffline reports that settings exist but that the current firmware does
 * not support them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace BIZ2400_II
{
    internal abstract class SettingsBase : IDevicePluginSettings
    {
        public virtual void UpdateSettingsFromDevice()
        {
        }

        public virtual void SetSetting(Guid id, IBaseSettingValue newValue)
        {
        }

        public virtual void ApplySettings()
        {
        }

        public virtual bool HasUnsavedChanges()
        {
            return false;
        }

        public virtual void Invoke(Guid id)
        {
        }

        /// <summary>
        /// Private setters are never called in this class, so this flag and the two below stay
        /// false, and SettingsGroups stays null, unless a subclass overrides them.
        /// </summary>
        public virtual bool SupportsResetSettingsToDefaultValues { get; private set; }

        public virtual void ResetSettingsToDefaultValues()
        {
        }

        public virtual List<int> ProtectedParameterIds { get; set; }

        public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }

        public virtual bool HasSettings { get; private set; }

        public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }

        public virtual List<SoftphoneInfo> AvailableSoftphones { private get; set; }
    }

    internal class SettingsOffline : SettingsBase
    {
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return false; }
        }

        public override bool HasSettings
        {
            get { return true; }
        }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            // A new empty list on each read, so callers get no groups even though HasSettings
            // returns true.
            get { return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>()); }
        }
    }
}
