/*
 * Presents a text setting that only displays, with a name, a body text and help text, plus an
 * invoke command that publishes an invoke request carrying only the identifiers. No change request
 * is ever published, so the property setters only notify bound views. Name and HelpText are
 * rewritten each time they are read, but equality and hashing use the stored, unrewritten fields.
 */
using GalaSoft.MvvmLight.Command;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services.Messaging;
using System.Windows.Input;

namespace Shell.Application.ViewModel.Settings
{
    public class StaticTextViewModel : BaseSettingsViewModel
    {
        private readonly IMediatorFacade mediatorFacade;

        private string name, text;

        private string helpText;

        private bool enabled;

        private bool canInvoke;

        private bool isProtected;

        #region ICommands

        private ICommand invokeCmd;

        #endregion

        /// <summary>
        /// Stores the arguments directly, so no message is published at construction.
        /// </summary>
        public StaticTextViewModel(IMediatorFacade mediatorFacade, int modelId, System.Guid id, string name, string text, string helpText, bool enabled, bool canInvoke, bool isProtected) : base(modelId, id)
        {
            this.mediatorFacade = mediatorFacade;
            this.name = name;
            this.text = text;
            this.helpText = helpText;
            this.enabled = enabled;
            this.canInvoke = canInvoke;
            this.isProtected = isProtected;
        }

        public string Name
        {
            // Each read replaces one fixed product phrase with another, in both its capitalised
            // and lowercase-initial forms. The stored field stays unchanged.
            get { return name.Replace("Optimized for Microsoft Lync", "Certified for Skype for Business").Replace("optimized for Microsoft Lync", "certified for Skype for Business"); }
            set
            {
                // Compares against the stored text, not the rewritten text the getter returns, so
                // writing back a rewritten value counts as a change.
                if (value != name)
                {
                    name = value;

                    RaisePropertyChanged("Name");
                }
            }
        }

        public string Text
        {
            get { return text; }
            set
            {
                if (value != text)
                {
                    text = value;

                    RaisePropertyChanged("Text");
                }
            }
        }

        public string HelpText
        {
            // Applies the same rewrite as Name each time the help text is read; helpText itself
            // keeps its original wording.
            get { return helpText.Replace("Optimized for Microsoft Lync", "Certified for Skype for Business").Replace("optimized for Microsoft Lync", "certified for Skype for Business"); }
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

        #region ICommands

        public ICommand InvokeCmd => invokeCmd ?? (invokeCmd = new RelayCommand(InvokeCmdClick));

        /// <summary>
        /// This is the only message the class sends, and it carries the identifiers but no text.
        /// </summary>
        private void InvokeCmdClick()
        {
            var bag = new RequestSettingInvokeMessageBag
            {
                Id = this.modelId,
                SettingId = this.settingId
            };

            mediatorFacade.NotifyColleagues(RequestSettingInvokeMessageBag.MessageKey, bag);
        }

        #endregion

        /// <summary>
        /// Uses the raw fields, so two instances whose names differ only in the rewritten phrase
        /// compare unequal, even though their getters return the same text.
        /// </summary>
        protected bool Equals(StaticTextViewModel other)
        {
            return string.Equals(name, other.name) && string.Equals(text, other.text) && string.Equals(helpText, other.helpText) && enabled.Equals(other.enabled) && canInvoke.Equals(other.canInvoke) && isProtected.Equals(other.isProtected);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((StaticTextViewModel)obj);
        }

        public override int GetHashCode()
        {
            // Unchecked so multiplying the running value by 397 wraps on overflow; null strings
            // add 0 and each boolean adds 1 for true and 0 for false. Example with null name, text
            // and help text and only enabled true: the value goes 0, 0, 0, then 1 after enabled,
            // then 397 and 157609.
            unchecked
            {
                var hashCode = (name != null ? name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (text != null ? text.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (helpText != null ? helpText.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ enabled.GetHashCode();
                hashCode = (hashCode * 397) ^ canInvoke.GetHashCode();
                hashCode = (hashCode * 397) ^ isProtected.GetHashCode();
                return hashCode;
            }
        }
    }
}
