/*
 * Holds a device plugin's settings: the two flags and the list of settings groups that
 * `IDevicePluginSettings` exposes. The constructor sets them once, and the private setters block
 * changes from outside.
 */
using System.Collections.ObjectModel;

namespace Shell.Domain.Model.DevicePluginMergeService
{
    using DevicePluginInterface;
    using DevicePluginInterface.Settings;

    class DevicePluginAdapterSettings : IDevicePluginSettings
    {
        /// <summary>
        /// The groups collection is stored as given, without copy or null check.
        /// </summary>
        public DevicePluginAdapterSettings(bool supportsSettingsForCurrentFirmwareVersion, bool hasSettings, ReadOnlyCollection<SettingsGroup> settingsGroups)
        {
            SupportsSettingsForCurrentFirmwareVersion = supportsSettingsForCurrentFirmwareVersion;
            HasSettings = hasSettings;
            SettingsGroups = settingsGroups;
        }

        #region IDevicePluginSettings implementation

        public bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }
        public bool HasSettings { get; private set; }
        public ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }

        #endregion
    }
}
