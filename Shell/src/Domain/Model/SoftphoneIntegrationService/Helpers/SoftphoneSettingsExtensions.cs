using System.Collections.Generic;
using System.Linq;
using Shell.Domain.Types.SoftphoneSettings;
using SoftphoneSettingsInterface;
using SoftphoneSettingsInterface.Settings;

namespace Shell.Domain.Model.SoftphoneIntegrationService.Helpers
{
    /// <summary>
    /// Converts a part's softphone settings to the model's setting types and back to the value a
    /// part takes in ChangeSetting.
    /// </summary>
    public static class SoftphoneSettingsExtensions
    {
        /// <summary>
        /// Boolean settings become BoolSoftphoneSetting; settings of other kinds are left out.
        /// </summary>
        public static IEnumerable<SoftphoneSettingsGroup> ToSoftphoneSettingGroups(this ISoftphoneSettings softphoneSettings)
        {
            if (softphoneSettings.Settings == null)
            {
                return null;
            }

            return softphoneSettings.Settings.Select(group => new SoftphoneSettingsGroup
                {
                    Name = group.Name,
                    Settings = group.Settings
                        .OfType<SoftphoneBoolSetting>()
                        .Select(setting => (ISoftphoneSetting)new BoolSoftphoneSetting
                            {
                                Id = setting.Id,
                                Name = setting.Name,
                                HelpText = setting.HelpText,
                                CanInvoke = setting.CanInvoke,
                                Value = setting.Value
                            })
                        .ToArray()
                }).ToList();
        }

        /// <summary>
        /// The value of the setting as a part takes it, or null for a kind without a value.
        /// </summary>
        public static object GetValue(this ISoftphoneSetting softphoneSetting)
        {
            var boolSetting = softphoneSetting as BoolSoftphoneSetting;
            return boolSetting != null ? (object)boolSetting.Value : null;
        }
    }
}
