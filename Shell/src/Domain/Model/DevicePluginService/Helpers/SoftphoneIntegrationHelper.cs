/*
 * Connects device plugins to the installed softphone integration parts.
 * UpdatePreferredSoftphoneForDevice gives a plugin the list of installed, named softphones and
 * sets one focus id on every part. SetPreferredSoftphone maps an id to a softphone name and writes
 * it into the device's list settings whose names start with
 * PREFERRED_SOFTPHONE_SETTING_NAME_PREFIX. The service in this document runs the update first and
 * calls the setter only for a non-empty id.
 */
namespace Shell.Domain.Model.DevicePluginService.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DevicePluginInterface;
    using DevicePluginInterface.Settings;
    using Microsoft.Practices.EnterpriseLibrary.Logging;
    using MEFParts;
    using SoftphoneIntegrationPartInterface;

    internal static class SoftphoneIntegrationHelper
    {
        public const string PREFERRED_SOFTPHONE_SETTING_NAME_PREFIX = "Preferred softphone";
        private const string PREFERRED_SOFTPHONE_SETTING_VALUE_AUDIO_ONLY = "None (Audio only)";
        private static readonly Guid PREFERRED_SOFTPHONE_SETTING_VALUE_AUDIO_GUID = new Guid("{7F8AD9DD-7B59-471C-A628-8A2F0A7A3F87}");

        /// <summary>
        /// The focus id is preferredSoftphoneId unless that is Guid.Empty; in that case the
        /// plugin's own SoftphoneInFocus is kept and copied to every part. Parts that aren't
        /// installed or have an empty name are left out of AvailableSoftphones but still receive
        /// the focus id.
        /// </summary>
        public static void UpdatePreferredSoftphoneForDevice(IDevicePlugin devicePlugin, Guid preferredSoftphoneId, IMEFParts mefParts)
        {
            List<SoftphoneInfo> softphoneInfos = new List<SoftphoneInfo>();

            foreach (ISoftphoneIntegrationPart part in mefParts.SoftphoneIntegrationParts)
            {
                if (part.IsSoftphoneInstalled && !String.IsNullOrEmpty(part.SoftphoneName))
                {
                    softphoneInfos.Add(new SoftphoneInfo { Id = part.Id, Name = part.SoftphoneName, IsLyncSoftphone = part.IsLyncSoftphone,IsSdkSoftphone = part.IsSdkSoftphone,GnpPreferredSoftphoneId = part.GnpPreferredSoftphoneId });
                }
            }

            foreach (SoftphoneInfo info in softphoneInfos)
            {
                Logger.Write(String.Format("UpdatePreferredSoftphoneForDevice Installed softphone: {0} - {1}", info.Id, info.Name));
            }

            devicePlugin.AvailableSoftphones = softphoneInfos;

            var preferredSoftphone = devicePlugin.SoftphoneInFocus;
            if (preferredSoftphoneId != Guid.Empty)
            {
                preferredSoftphone = preferredSoftphoneId;
            }

            foreach (ISoftphoneIntegrationPart part in mefParts.SoftphoneIntegrationParts)
            {
                part.SoftphoneInFocus = preferredSoftphone;
            }
        }

        public static void SetPreferredSoftphone(IDevicePlugin devicePlugin, Guid softphoneIntegrationGuid, IMEFParts mefParts)
        {
            // The name stays empty when the id is neither the audio-only GUID nor the Id of any
            // part, and then no setting is touched.
            string preferredSoftphoneName = string.Empty;

            if (softphoneIntegrationGuid == PREFERRED_SOFTPHONE_SETTING_VALUE_AUDIO_GUID)
            {
                preferredSoftphoneName = PREFERRED_SOFTPHONE_SETTING_VALUE_AUDIO_ONLY;
            }
            else
            {
                ISoftphoneIntegrationPart softphoneIntegrationPart = mefParts.SoftphoneIntegrationParts.FirstOrDefault(p => p.Id == softphoneIntegrationGuid);
                if (softphoneIntegrationPart != null)
                {
                    preferredSoftphoneName = softphoneIntegrationPart.SoftphoneName;
                }
            }

            if (!String.IsNullOrEmpty(preferredSoftphoneName))
            {
                // The settings are re-read from the device before they are compared below.
                devicePlugin.UpdateSettingsFromDevice();
                IEnumerable<Setting> preferredSoftphoneControls = GetPreferredSoftphoneControls(devicePlugin);
                foreach (Setting preferredSoftphoneControl in preferredSoftphoneControls)
                {
                    // Changes a control only if its value is a list, the current value differs and
                    // the name is one of its options. With options [A, None (Audio only)], current
                    // value A and the audio-only GUID, the new value is None (Audio only) with the
                    // same options. ApplySettings runs once for each control that is changed.
                    if (preferredSoftphoneControl.Value is ListSettingValue && ((ListSettingValue)preferredSoftphoneControl.Value).Value != preferredSoftphoneName && (((ListSettingValue)preferredSoftphoneControl.Value).Values.Contains(preferredSoftphoneName)))
                    {
                        ListSettingValue settingValueToSet = new ListSettingValue(((ListSettingValue)preferredSoftphoneControl.Value).Values.ToList(), preferredSoftphoneName);
                        devicePlugin.SetSetting(preferredSoftphoneControl.Id, settingValueToSet);
                        devicePlugin.ApplySettings();
                    }
                }
            }
        }

        private static IEnumerable<Setting> GetPreferredSoftphoneControls(IDevicePlugin devicePlugin)
        {
            // Searches every settings group and matches by name prefix, so several controls can be
            // returned.
            return devicePlugin.Settings.SettingsGroups.SelectMany(g => g.Settings).Where(s => s.Name.StartsWith(PREFERRED_SOFTPHONE_SETTING_NAME_PREFIX));
        }
    }
}
