/*
 * Presents a setting whose entries are picked from a list and removed one at a time, and passes
 * changes on to the mediator. Setting Value publishes a change request holding a DeleteListSetting
 * with the name, the value and the current list. The delete command first publishes a change
 * request naming the entry given as its parameter. It then publishes an invoke request for the
 * same setting. The other properties only notify bound views.
 */
using GalaSoft.MvvmLight.Command;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Types.DeviceSettings;
using Shell.Technical_Services.Messaging;
using System.Collections.Generic;
using System.Windows.Input;

namespace Shell.Application.ViewModel.Settings
{
    public class DeleteListViewModel : BaseSettingsViewModel
    {
        private readonly IMediatorFacade mediatorFacade;

        private string name;
        private string v;
        /// <summary>
        /// This is the same list instance the caller passed in, and it goes unchanged into every
        /// DeleteListSetting; it is not copied.
        /// </summary>
        private List<string> values;
        private string helpText;
        private bool enabled;
        private bool canInvoke;
        private bool isProtected;

        private ICommand deleteCmd;

        public DeleteListViewModel(IMediatorFacade mediatorFacade, int modelId, System.Guid id, string name, string value, List<string> values, string helpText, bool enabled, bool canInvoke, bool isProtected) : base(modelId, id)
        {
            this.mediatorFacade = mediatorFacade;
            this.name = name;
            this.v = value;
            this.values = values;
            this.helpText = helpText;
            this.enabled = enabled;
            this.canInvoke = canInvoke;
            this.isProtected = isProtected;
        }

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

        public string Value
        {
            get { return v; }
            set
            {
                // Strings compare by content, so re-selecting the current entry sends nothing.
                if (value != v)
                {
                    v = value;

                    RaisePropertyChanged("Value");

                    // Built after v is updated, so Value is the new selection and Values is
                    // whichever list is held at that moment.
                    var deleteListSetting = new DeleteListSetting
                    {
                        Name = this.Name,
                        Value = this.Value,
                        Values = this.Values,
                    };

                    var bag = new RequestSettingChangeMessageBag
                    {
                        Id = this.modelId,
                        SettingId = this.settingId,
                        Value = deleteListSetting,
                    };

                    mediatorFacade.NotifyColleagues(RequestSettingChangeMessageBag.MessageKey, bag);
                }
            }
        }

        public List<string> Values
        {
            get { return values; }
            set
            {
                // Lists compare by reference. Assigning a different list with the same items still
                // raises Values, while changing items inside the current list raises nothing. A
                // new list is not published by this setter.
                if (value != values)
                {
                    values = value;

                    RaisePropertyChanged("Values");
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

        /// <summary>
        /// RelayCommand&lt;string&gt; hands the binding's command parameter to DeleteCmdClick.
        /// </summary>
        public ICommand DeleteCmd => deleteCmd ?? (deleteCmd = new RelayCommand<string>(DeleteCmdClick));

        /// <summary>
        /// Sends two messages in order: a change request with pairedDeviceName as its value, then
        /// an invoke request with the same identifiers. Neither Value nor Values is changed here,
        /// so the entry name only travels in the message.
        /// </summary>
        private void DeleteCmdClick(string pairedDeviceName)
        {
            var deleteListSetting = new DeleteListSetting
            {
                Name = this.Name,
                Value = pairedDeviceName,
                Values = this.Values,
            };

            var bag = new RequestSettingChangeMessageBag
            {
                Id = this.modelId,
                SettingId = this.settingId,
                Value = deleteListSetting,
            };

            mediatorFacade.NotifyColleagues(RequestSettingChangeMessageBag.MessageKey, bag);

            // Carries only the identifiers, so the entry name reaches the receiver solely through
            // the change request sent just before.
            var bag2 = new RequestSettingInvokeMessageBag
            {
                Id = this.modelId,
                SettingId = this.settingId,
            };

            mediatorFacade.NotifyColleagues(RequestSettingInvokeMessageBag.MessageKey, bag2);
        }

        /// <summary>
        /// The two-argument Equals(values, other.values) resolves to object.Equals. The lists
        /// therefore match only when they are the same instance or both null, and two lists with
        /// equal items do not match.
        /// </summary>
        protected bool Equals(DeleteListViewModel other)
        {
            return string.Equals(name, other.name) && string.Equals(v, other.v) && Equals(values, other.values) && string.Equals(helpText, other.helpText) && enabled.Equals(other.enabled) && canInvoke.Equals(other.canInvoke) && isProtected.Equals(other.isProtected);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((DeleteListViewModel)obj);
        }

        public override int GetHashCode()
        {
            // Unchecked lets the multiply by 397 wrap on overflow; null strings and a null list
            // contribute 0.
            unchecked
            {
                var hashCode = (name != null ? name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (v != null ? v.GetHashCode() : 0);
                // Uses the list's reference-based hash, in line with the reference comparison in
                // Equals.
                hashCode = (hashCode * 397) ^ (values != null ? values.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (helpText != null ? helpText.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ enabled.GetHashCode();
                hashCode = (hashCode * 397) ^ canInvoke.GetHashCode();
                hashCode = (hashCode * 397) ^ isProtected.GetHashCode();
                return hashCode;
            }
        }
    }
}
