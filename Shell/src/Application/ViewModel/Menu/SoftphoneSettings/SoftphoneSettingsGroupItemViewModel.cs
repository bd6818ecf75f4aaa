/*
 * Pairs a group name with the setting rows that belong to it.
 */
using System.Collections.Generic;

namespace Shell.Application.ViewModel.Menu.SoftphoneSettings
{
    public class SoftphoneSettingsGroupItemViewModel
    {
        public string GroupName { get; set; }

        public IEnumerable<BaseSoftphoneSettingsItemViewModel> Settings { get; set; }
    }
}
