/*
 * A read-only view of a plugin's settings groups, with flags saying whether settings exist and fit
 * the current firmware.
 */
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;

namespace DevicePluginInterface
{
    public interface IDevicePluginSettings
    {
        bool SupportsSettingsForCurrentFirmwareVersion { get; }

        bool HasSettings { get; }

        ReadOnlyCollection<SettingsGroup> SettingsGroups { get; }
    }
}
