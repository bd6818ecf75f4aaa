using System.Collections.Generic;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace Shell.Domain.Model.TrackingService
{
    public static class DeviceSettingsTrackingHelper
    {
        /// <summary>
        /// The device's current setting values by setting name, in the words the tracking uses:
        /// "On" or "Off" for a bool and the chosen value for a list. Text and file settings are
        /// tracked as "N/A" and not copied, so every change of them counts.
        /// </summary>
        public static IDictionary<string, string> CopySettings(IDevicePlugin devicePlugin)
        {
            var settings = new Dictionary<string, string>();
            if (devicePlugin.Settings.SettingsGroups == null)
            {
                return settings;
            }

            foreach (var group in devicePlugin.Settings.SettingsGroups)
            {
                foreach (var setting in group.Settings)
                {
                    var boolSetting = setting.Value as BoolSettingValue;
                    if (boolSetting != null)
                    {
                        settings[setting.Name] = boolSetting.Value ? "On" : "Off";
                    }

                    var listSetting = setting.Value as ListSettingValue;
                    if (listSetting != null)
                    {
                        settings[setting.Name] = listSetting.Value;
                    }

                    var deleteListSetting = setting.Value as DeviceSettingType.DeleteListSettingValue.DeleteListSettingValue;
                    if (deleteListSetting != null)
                    {
                        settings[setting.Name] = deleteListSetting.Value;
                    }
                }
            }

            return settings;
        }
    }
}
