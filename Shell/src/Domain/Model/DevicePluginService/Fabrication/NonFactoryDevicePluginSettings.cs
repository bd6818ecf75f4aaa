using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace Shell.Domain.Model.DevicePluginService.Fabrication
{
    [ExcludeFromCodeCoverage]
    public class NonFactoryDevicePluginSettings : IDevicePluginSettings
    {
        #region IDevicePluginSettings Members

        public bool SupportsSettingsForCurrentFirmwareVersion { get { return true; } }

        public bool HasSettings { get { return false; } }

        public ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // A new empty list is wrapped read-only on each read, so callers always see zero
                // groups and cannot add any.
                List<DevicePluginInterface.Settings.SettingsGroup> settingsGroupList = new List<DevicePluginInterface.Settings.SettingsGroup>();
                return settingsGroupList.AsReadOnly();
            }
        }

        #endregion
    }
}
