/*
 * Describes an editable text value and the limits that go with it.
 */
namespace DevicePluginInterface.Settings
{
    /// <summary>
    /// Free text with its length limits and an optional validating pattern.
    /// </summary>
    public class TextSettingValue : IBaseSettingValue
    {
        public TextSettingValue(string value, int minLength, int maxLength, string regexPattern, string regexPatternErrorMessage)
        {
            this.Value = value;
            // The constructor stores the limits and pattern as given. It does not check them
            // against each other or against Value.
            this.MinLength = minLength;
            this.MaxLength = maxLength;
            this.RegexPattern = regexPattern;
            this.RegexPatternErrorMessage = regexPatternErrorMessage;
        }

        public string Value { get; private set; }

        public int MinLength { get; private set; }

        public int MaxLength { get; private set; }

        public string RegexPattern { get; private set; }

        public string RegexPatternErrorMessage { get; private set; }
    }
}
