/*
 * Presents one on/off setting for binding and passes user actions on to the mediator. Changing
 * Value raises a notification and then publishes a change request. That request holds a
 * BoolSetting with the current name and the new value. The invoke command publishes an invoke
 * request that carries only the identifiers. The other properties only notify bound views, and
 * equality and hashing cover the six setting fields but not the identifiers.
 */
using GalaSoft.MvvmLight.Command;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Types.DeviceSettings;
using Shell.Technical_Services.Messaging;
using System.Windows.Input;

namespace Shell.Application.ViewModel.Settings
{
    public class BoolViewModel : BaseSettingsViewModel
    {
        private readonly IMediatorFacade mediatorFacade;

        private string name;
        private bool v;
        private string helpText;
        private bool enabled;
        private bool canInvoke;
        private bool isProtected;

        #region ICommands

        private ICommand invokeCmd;

        #endregion

        /// <summary>
        /// Fields are assigned directly, so construction raises no notifications and publishes no
        /// message.
        /// </summary>
        public BoolViewModel(IMediatorFacade mediatorFacade, int modelId, System.Guid id, string name, bool value, string helpText, bool enabled, bool canInvoke, bool isProtected) : base(modelId, id)
        {
            this.mediatorFacade = mediatorFacade;
            this.name = name;
            this.v = value;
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

        public bool Value
        {
            get { return v; }
            set
            {
                // Assigning the current value does nothing, so a binding that writes back an
                // unchanged value sends no message.
                if (value != v)
                {
                    v = value;

                    // The BoolSetting below is built after v is updated, so the message holds the
                    // new value and the current name.
                    RaisePropertyChanged("Value");

                    var boolSetting = new BoolSetting
                    {
                        Name = this.Name,
                        Value = this.Value,
                    };

                    var bag = new RequestSettingChangeMessageBag
                    {
                        Id = this.modelId,
                        SettingId = this.settingId,
                        Value = boolSetting,
                    };

                    // Any assignment that changes Value publishes this request, whether it comes
                    // from a binding or from code; there is no separate commit step.
                    mediatorFacade.NotifyColleagues(RequestSettingChangeMessageBag.MessageKey, bag);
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

        /// <summary>
        /// Created on first read and reused afterwards, so bindings always get the same command
        /// instance.
        /// </summary>
        public ICommand InvokeCmd => invokeCmd ?? (invokeCmd = new RelayCommand(InvokeCmdClick));

        /// <summary>
        /// Sends only the model and setting identifiers; no setting value travels with an invoke
        /// request.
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
        /// Compares the six setting fields only. modelId and settingId are not part of equality, so
        /// view models for different settings with the same content are equal.
        /// </summary>
        protected bool Equals(BoolViewModel other)
        {
            return string.Equals(name, other.name) && v.Equals(other.v) && string.Equals(helpText, other.helpText) && enabled.Equals(other.enabled) && canInvoke.Equals(other.canInvoke) && isProtected.Equals(other.isProtected);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((BoolViewModel)obj);
        }

        public override int GetHashCode()
        {
            // Runs unchecked so the multiply wraps on overflow instead of throwing. Example with v
            // true and every other field null or false: the running value goes 0, 1, 397, 157609,
            // 62570773, and the last product, 24840596881, wraps to -929206895.
            unchecked
            {
                var hashCode = (name != null ? name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ v.GetHashCode();
                hashCode = (hashCode * 397) ^ (helpText != null ? helpText.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ enabled.GetHashCode();
                hashCode = (hashCode * 397) ^ canInvoke.GetHashCode();
                hashCode = (hashCode * 397) ^ isProtected.GetHashCode();
                return hashCode;
            }
        }
    }
}
