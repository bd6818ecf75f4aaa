/*
 * Backs an editable text setting with validation. InternalText holds the edited value, and the
 * IDataErrorInfo indexer checks it against the byte-length limits and the regular expression,
 * recording the outcome in HasValidationError. The lost-focus and key-up commands copy
 * InternalText into Text. They then publish a change request with a TextSetting built from the
 * current fields. Text therefore holds the last value sent, and the invoke command publishes an
 * invoke request with only the identifiers.
 */
namespace Shell.Application.ViewModel.Settings
{
    using System;
    using System.ComponentModel;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows.Input;
    using GalaSoft.MvvmLight.Command;

    using Shell.Domain.DataTransferObjects;
    using Shell.Domain.Types.DeviceSettings;
    using Shell.Technical_Services.Messaging;

    public class TextViewModel: BaseSettingsViewModel, IDataErrorInfo
    {
        #region Private Fields

        private readonly IMediatorFacade mediatorFacade;

        private string name;

        /// <summary>
        /// Working copy of the text; Text only catches up with it when the user-change handler
        /// runs.
        /// </summary>
        private string internalText;

        /// <summary>
        /// The indexer below measures this limit, and maxLength, in UTF-8 bytes, not in characters.
        /// </summary>
        private int minLength;

        private int maxLength;

        private string regexPattern;

        private string regexPatternErrorMessage;

        private string helpText;

        private bool enabled;

        private bool canInvoke;

        private bool isProtected;

        #endregion

        #region ICommands

        private ICommand invokeCmd;

        private ICommand lostFocusCmd;

        private ICommand keyUpCmd;

        #endregion

        #region Constructors and Destructors

        public TextViewModel(IMediatorFacade mediatorFacade, int modelId, Guid id, string name, string text,
            int minLength, int maxLength, string regexPattern, string regexPatternErrorMessage, string helpText, bool enabled, bool canInvoke, bool isProtected) : base(modelId, id)
        {
            this.mediatorFacade = mediatorFacade;
            this.name = name;
            // Both start with the given text, so Text and InternalText agree until the first edit.
            // Text is an auto-property and never raises notifications.
            this.Text = this.internalText = text;
            this.helpText = helpText;
            this.enabled = enabled;
            this.canInvoke = canInvoke;
            this.isProtected = isProtected;
            this.minLength = minLength;
            this.maxLength = maxLength;
            this.regexPattern = regexPattern;
            this.regexPatternErrorMessage = regexPatternErrorMessage;
        }

        #endregion

        #region Properties

        public string Text { get; set; }

        public string Name
        {
            get { return name; }
            set
            {
                if (value != name)
                {
                    name = value;

                    RaisePropertyChanged("Name");
                }
            }
        }

        public string InternalText
        {
            get { return internalText; }
            set
            {
                if (value != internalText)
                {
                    internalText = value;

                    RaisePropertyChanged("InternalText");
                }
            }
        }

        public int MinLength
        {
            get { return minLength; }
            set
            {
                if (value != minLength)
                {
                    minLength = value;

                    RaisePropertyChanged("MinLength");
                }
            }
        }

        public int MaxLength
        {
            get { return maxLength; }
            set
            {
                if (value != maxLength)
                {
                    maxLength = value;

                    RaisePropertyChanged("MaxLength");
                }
            }
        }

        public string RegexPattern
        {
            get { return regexPattern; }
            set
            {
                if (value != regexPattern)
                {
                    regexPattern = value;

                    RaisePropertyChanged("RegexPattern");
                }
            }
        }

        public string RegexPatternErrorMessage
        {
            get { return regexPatternErrorMessage; }
            set
            {
                if (value != regexPatternErrorMessage)
                {
                    regexPatternErrorMessage = value;

                    RaisePropertyChanged("RegexPatternErrorMessage");
                }
            }
        }

        public string HelpText
        {
            get { return helpText; }
            set
            {
                if (value != helpText)
                {
                    helpText = value;

                    RaisePropertyChanged("HelpText");
                }
            }
        }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (value != enabled)
                {
                    enabled = value;

                    RaisePropertyChanged("Enabled");
                }
            }
        }

        public bool CanInvoke
        {
            get { return canInvoke; }
            set
            {
                if (value != canInvoke)
                {
                    canInvoke = value;

                    RaisePropertyChanged("CanInvoke");
                }
            }
        }

        public bool IsProtected
        {
            get { return isProtected; }
            set
            {
                if (value != isProtected)
                {
                    isProtected = value;

                    RaisePropertyChanged("IsProtected");
                }
            }
        }

        #endregion

        #region Implementations of IDataErrorInfo

        /// <summary>
        /// No object-level error is reported; all messages come from the per-property indexer.
        /// </summary>
        public string Error => null;

        /// <summary>
        /// Only InternalText is validated. Any other column name yields null, and because the flag
        /// is set on every call, that also clears HasValidationError.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = null;

                if (columnName == "InternalText")
                {
                    // Length is counted in UTF-8 bytes, so non-ASCII characters take more room.
                    // With MaxLength 4, "abcd" (4 bytes) passes, but "abcé" is 5 bytes and is too
                    // long.
                    if (Encoding.UTF8.GetBytes(InternalText).Length < MinLength)
                    {
                        result = "The string is too short";
                    }

                    // Checked after the minimum, so when both limits fail, which needs MinLength
                    // above MaxLength, the too-long message replaces the too-short one.
                    if (Encoding.UTF8.GetBytes(InternalText).Length > MaxLength)
                    {
                        result = "The string is too long";
                    }

                    // Regex.Match succeeds on a match anywhere in the text unless the pattern is
                    // anchored. A pattern of [0-9] therefore accepts "a1b"; only ^ and $ in the
                    // pattern force a whole-value match.
                    if (!Regex.Match(InternalText, RegexPattern).Success)
                    {
                        // A length message and the pattern message are joined by a line break.
                        // When only the pattern fails, the result is just the pattern message,
                        // because appending to a null string yields the appended text. Example:
                        // MinLength 3, text "ab" and a failing pattern give the too-short message,
                        // a line break, then RegexPatternErrorMessage.
                        if (!string.IsNullOrEmpty(result))
                        {
                            result += Environment.NewLine;
                        }
                        result += RegexPatternErrorMessage;
                    }
                }

                // Updated on every query, so the flag reflects whichever column name was asked
                // about last.
                this.HasValidationError = result != null;
                return result;
            }
        }

        #endregion

        #region ICommands

        public ICommand InvokeCmd => invokeCmd ?? (invokeCmd = new RelayCommand(InvokeCmdClick));

        private void InvokeCmdClick()
        {
            var bag = new RequestSettingInvokeMessageBag
            {
                Id = this.modelId,
                SettingId = this.settingId
            };

            mediatorFacade.NotifyColleagues(RequestSettingInvokeMessageBag.MessageKey, bag);
        }

        /// <summary>
        /// Lost focus and key up share one handler, so every key release publishes the current
        /// text, not only the final edit.
        /// </summary>
        public ICommand LostFocusCmd => lostFocusCmd ?? (lostFocusCmd = new RelayCommand(TextSettingChangedByUser));

        public ICommand KeyUpCmd => keyUpCmd ?? (keyUpCmd = new RelayCommand(TextSettingChangedByUser));

        /// <summary>
        /// Publishes each time it runs, without comparing against the previous Text.
        /// HasValidationError is not read here, so text that failed validation is still sent.
        /// </summary>
        private void TextSettingChangedByUser()
        {
            // Must run before the TextSetting is built, because the message reads Text, not
            // InternalText.
            this.Text = this.InternalText;

            // Carries the limits and the pattern along with the value, so the receiver gets the
            // whole rule set and not only the text.
            var textSetting = new TextSetting
            {
                Name = this.Name,
                Value = this.Text,
                MinLength = this.MinLength,
                MaxLength = this.MaxLength,
                RegexPattern = this.RegexPattern,
                RegexPatternErrorMessage = this.RegexPatternErrorMessage,
            };

            var bag = new RequestSettingChangeMessageBag
            {
                Id = this.modelId,
                SettingId = this.settingId,
                Value = textSetting,
            };

            mediatorFacade.NotifyColleagues(RequestSettingChangeMessageBag.MessageKey, bag);
        }

        #endregion

        /// <summary>
        /// Compares Text, the last published value, not InternalText, so an instance with unsent
        /// edits still equals one holding the same published text.
        /// </summary>
        protected bool Equals(TextViewModel other)
        {
            return string.Equals(Text, other.Text) && isProtected.Equals(other.isProtected) && canInvoke.Equals(other.canInvoke) && enabled.Equals(other.enabled) && string.Equals(helpText, other.helpText) && string.Equals(regexPatternErrorMessage, other.regexPatternErrorMessage) && string.Equals(regexPattern, other.regexPattern) && maxLength == other.maxLength && minLength == other.minLength && string.Equals(name, other.name);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((TextViewModel)obj);
        }

        public override int GetHashCode()
        {
            // Unchecked so the multiply by 397 wraps on overflow, and the two ints are XORed in
            // directly. Example with all strings null, all flags false, MaxLength 8 and MinLength
            // 1: the value stays 0 through the flags and strings, then 8, then 8*397 ^ 1 = 3177,
            // then 3177*397 = 1261269 for the null name.
            unchecked
            {
                var hashCode = (Text != null ? Text.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ isProtected.GetHashCode();
                hashCode = (hashCode * 397) ^ canInvoke.GetHashCode();
                hashCode = (hashCode * 397) ^ enabled.GetHashCode();
                hashCode = (hashCode * 397) ^ (helpText != null ? helpText.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (regexPatternErrorMessage != null ? regexPatternErrorMessage.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (regexPattern != null ? regexPattern.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ maxLength;
                hashCode = (hashCode * 397) ^ minLength;
                hashCode = (hashCode * 397) ^ (name != null ? name.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
