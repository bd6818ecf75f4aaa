/*
 * Groups settings under one id, name and help text. The constructor wraps the caller's list with
 * AsReadOnly and does not copy it, so later changes to that list show through Settings.
 */
using System;
using System.Collections.Generic;

namespace DevicePluginInterface.Settings
{
    /// <summary>
    /// A titled group of settings, shown as one expander.
    /// </summary>
    public class SettingsGroup
    {
        public SettingsGroup(Guid id, string name, string helpText, bool defaultExpanded, List<Setting> settings)
        {
            this.Id = id;
            this.Name = name;
            this.HelpText = helpText;
            this.DefaultExpanded = defaultExpanded;
            // A null settings list throws here. The resulting wrapper blocks writes through
            // Settings but not through the original list.
            this.Settings = settings.AsReadOnly();
        }

        public Guid Id { get; private set; }

        public string Name { get; private set; }

        public string HelpText { get; private set; }

        public bool DefaultExpanded { get; private set; }

        public IEnumerable<Setting> Settings { get; private set; }
    }
}
