using System;

namespace SoftphoneSettingsInterface.Settings
{
    /// <summary>
    /// Base of a softphone setting; the derived class tells the kind of value.
    /// </summary>
    public abstract class SoftphoneSetting
    {
        protected SoftphoneSetting(Guid id, string name, string helpText, bool canInvoke)
        {
            this.Id = id;
            this.Name = name;
            this.HelpText = helpText;
            this.CanInvoke = canInvoke;
        }

        public Guid Id { get; private set; }

        public string Name { get; private set; }

        public string HelpText { get; private set; }

        public bool CanInvoke { get; private set; }
    }
}
