using System;

namespace Shell.Domain.Types.SoftphoneSettings
{
    /// <summary>
    /// One named group of a softphone integration's settings.
    /// </summary>
    [Serializable]
    public class SoftphoneSettingsGroup : ISoftphoneSettingsGroup
    {
        public string Name { get; set; }
        public ISoftphoneSetting[] Settings { get; set; }
    }
}
