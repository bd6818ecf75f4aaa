/*
 * Presents a setting whose value is chosen from a list of strings and passes changes on to the
 * mediator. Setting Value notifies bound views and then publishes a change request. That request
 * holds a ListSetting with the name, the new value and the current list. The invoke command
 * publishes an invoke request with only the identifiers. The remaining properties, Values
 * included, only notify bound views.
 */
using GalaSoft.MvvmLight.Command;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Types.DeviceSettings;
using Shell.Technical_Services.Messaging;
using System.Collections.Generic;
using System.Windows.Input;

namespace Shell.Application.ViewModel.Settings
{
    public class ListViewModel : BaseSettingsViewModel
    {
        private readonly IMediatorFacade mediatorFacade;

        private string name;

        private string v;

        /// <summary>
        /// This is the same list instance the caller passed in, and it goes unchanged into every
        /// ListSetting. Edits made to it by either side are therefore seen by both.
        /// </summary>
        private List<string> values;

        private string helpText;

        private bool enabled;

        private bool canInvoke;

        private bool isProtected;

        #region ICommands

        private ICommand invokeCmd;

        #endregion
        /// <summary>
        /// Stores the arguments straight into the fields, so construction neither notifies nor
        /// publishes.
        /// </summary>
        public ListViewModel(IMediatorFacade mediatorFacade, int modelId, System.Guid id, string name, string value, List<string> values, string helpText, bool enabled, bool canInvoke, bool isProtected) : base(modelId, id)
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

                    // Built after v is set, so it holds the new selection together with the
                    // current Name and Values.
                    var listSetting = new ListSetting
                    {
                        Name = this.Name,
                        Value = this.Value,
                        Values = this.Values,
                    };

                    var bag = new RequestSettingChangeMessageBag
                    {
                        Id = this.modelId,
                        SettingId = this.settingId,
                        Value = listSetting,
                    };

                    // Any change to Value publishes at once, whether it comes from a binding or
                    // from code.
                    mediatorFacade.NotifyColleagues(RequestSettingChangeMessageBag.MessageKey, bag);
                }
            }
        }

        public List<string> Values
        {
            get { return values; }
            set
            {
                // Lists compare by reference: a new list with the same items still notifies, while
                // edits inside the current list do not. A new list is not published here; it only
                // reaches the receiver with the next change to Value.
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

        #region ICommands

        public ICommand InvokeCmd => invokeCmd ?? (invokeCmd = new RelayCommand(InvokeCmdClick));

        /// <summary>
        /// Sends only the model and setting identifiers; the selected value is not included.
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

        protected bool Equals(ListViewModel other)
        {
            // Values is compared with object.Equals, which for a List means reference equality.
            // Two view models with equal items in different list instances are therefore not
            // equal.
            return string.Equals(name, other.name) && string.Equals(v, other.v) && Equals(values, other.values) && string.Equals(helpText, other.helpText) && enabled.Equals(other.enabled) && canInvoke.Equals(other.canInvoke) && isProtected.Equals(other.isProtected);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((ListViewModel)obj);
        }

        public override int GetHashCode()
        {
            // Unchecked so the multiply by 397 wraps on overflow. Null strings and a null list add
            // 0, and each boolean adds 1 for true and 0 for false.
            unchecked
            {
                var hashCode = (name != null ? name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (v != null ? v.GetHashCode() : 0);
                // Uses the list's reference hash, matching the reference comparison in Equals.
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
