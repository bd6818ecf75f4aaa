using System;

namespace Shell.Domain.Types.SoftphoneSettings
{
    /// <summary>
    /// An on/off setting of a softphone integration.
    /// </summary>
    [Serializable]
    public class BoolSoftphoneSetting : ISoftphoneSetting
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string HelpText { get; set; }
        public bool CanInvoke { get; set; }

        public bool Value { get; set; }
    }
}
