/*
 * Names a group of softphone settings. The list is wrapped read-only rather than copied, so later
 * changes to the caller's list show through.
 */
using System.Collections.Generic;

namespace SoftphoneSettingsInterface.Settings
{
    public class SoftphoneSettingGroup
    {
        public SoftphoneSettingGroup(string name, List<SoftphoneSetting> settings)
        {
            this.Name = name;
            this.Settings = settings.AsReadOnly();
        }

        public string Name { get; private set; }

        public IEnumerable<SoftphoneSetting> Settings { get; private set; }
    }
}
