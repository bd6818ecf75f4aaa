/*
 * Describes one softphone for the settings view: its name, whether it has settings, and its
 * setting groups.
 */
using System.Collections.Generic;

namespace Shell.Application.ViewModel.Menu.SoftphoneSettings
{
    public class SoftphoneSettingsItemViewModel
    {
        public bool HasSettings { get; set; }
        public string SoftphoneName { get;  set; }

        public IEnumerable<SoftphoneSettingsGroupItemViewModel> SettingGroups { get; set; }
    }
}
