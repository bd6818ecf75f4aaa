/*
 * Holds the description of one device setting: its identity, texts and flags, and a value whose
 * concrete class chooses the kind of control. All properties are set once in the constructor.
 */
using System;

namespace DevicePluginInterface.Settings
{
    /// <summary>
    /// One device setting. Immutable: a changed setting is replaced by a new instance.
    /// </summary>
    public class Setting
    {
        public Setting(Guid id, string name, string helpText, bool enabled, bool isProtected, bool canInvoke, bool includeInConfigurationFile, IBaseSettingValue value)
        {
            this.Id = id;
            this.Name = name;
            this.HelpText = helpText;
            this.Enabled = enabled;
            this.IsProtected = isProtected;
            this.CanInvoke = canInvoke;
            this.IncludeInConfigurationFile = includeInConfigurationFile;
            this.Value = value;
        }

        /// <summary>
        /// The key for a setting change. DevicePluginAdapter.SetSetting(id, value) and Invoke(id)
        /// pass it unchanged to the active plugin.
        /// </summary>
        public Guid Id { get; private set; }

        public string Name { get; private set; }

        public string HelpText { get; private set; }

        public bool Enabled { get; private set; }

        public bool IsProtected { get; private set; }

        public bool CanInvoke { get; private set; }

        public bool IncludeInConfigurationFile { get; private set; }

        public IBaseSettingValue Value { get; private set; }
    }
}
