using System;
using System.Collections.Generic;

namespace Shell.Domain.Types.DeviceSettings
{
    /// <summary>
    /// A titled group of settings. Settings is created here, so builders add to it directly.
    /// </summary>
    [Serializable]
    public class SettingsGroup
    {
        public SettingsGroup()
        {
            Settings = new List<IBaseSetting>();
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string HelpText { get; set; }
        public bool DefaultExpanded { get; set; }
        public IList<IBaseSetting> Settings { get; set; }
    }
}
