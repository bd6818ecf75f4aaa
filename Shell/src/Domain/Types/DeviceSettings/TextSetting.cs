/*
 * A free-text device setting. Its Value is meant to stay within MinLength and MaxLength and to
 * match RegexPattern when one is given.
 */
using System;

namespace Shell.Domain.Types.DeviceSettings
{
    /// <summary>
    /// Free text with its length limits and an optional validating pattern.
    /// </summary>
    [Serializable]
    public class TextSetting : IBaseSetting
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string HelpText { get; set; }

        public bool Enabled { get; set; }
        public bool CanInvoke { get; set; }

        public bool IsProtected { get; set; }

        public string Value { get; set; }
        public int MinLength { get; set; }
        public int MaxLength { get; set; }
        public string RegexPattern { get; set; }
        /// <summary>
        /// This message goes with RegexPattern and is meant for a Value that does not match it.
        /// </summary>
        public string RegexPatternErrorMessage { get; set; }
    }
}
