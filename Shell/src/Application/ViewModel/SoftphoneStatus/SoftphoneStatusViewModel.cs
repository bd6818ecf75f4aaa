/*
 * Holds the name and integration state of one softphone for display; each property raises
 * PropertyChanged only when its value changes. The constructor copies Connected and Information
 * from a SoftphoneIntegrationState and derives ShowInformation from whether Information is empty.
 * After that the five values change independently, and equality and hashing use all five.
 */
using GalaSoft.MvvmLight;
using Shell.Domain.Types;

namespace Shell.Application.ViewModel.SoftphoneStatus
{    
    public class SoftphoneStatusViewModel : ViewModelBase
    {
        /// <summary>
        /// integrationState is read only here and not kept. Example: Information null or "" gives
        /// ShowInformation false, and any other text gives true. IsPreferredSoftphone starts false.
        /// </summary>
        public SoftphoneStatusViewModel(string softphoneName, SoftphoneIntegrationState integrationState)
        {
            this.softphoneName = softphoneName;
            connected = integrationState.Connected;
            information = integrationState.Information;
            showInformation = !string.IsNullOrEmpty(integrationState.Information);
        }

        #region Properties

        public string SoftphoneName
        {
            get { return softphoneName; }
            set
            {
                if (softphoneName != value)
                {
                    softphoneName = value;
                    RaisePropertyChanged("SoftphoneName");
                }
            }
        }

        public bool Connected
        {
            get { return connected; }
            set
            {
                if (connected != value)
                {
                    connected = value;
                    RaisePropertyChanged("Connected");
                }
            }
        }

        public string Information
        {
            get { return information; }
            set
            {
                // Setting Information leaves ShowInformation unchanged, so a caller that changes
                // one must set the other to keep them consistent.
                if (information != value)
                {
                    information = value;
                    RaisePropertyChanged("Information");
                }
            }
        }

        public bool IsPreferredSoftphone
        {
            get { return isPreferredSoftphone; }
            set
            {
                if (isPreferredSoftphone != value)
                {
                    isPreferredSoftphone = value;
                    RaisePropertyChanged("IsPreferredSoftphone");
                }
            }
        }

        public bool ShowInformation
        {
            get { return showInformation; }
            set
            {
                if (showInformation != value)
                {
                    showInformation = value;
                    RaisePropertyChanged("ShowInformation");
                }
            }
        }

        #endregion

        /// <summary>
        /// Compares names and information ordinally, along with the three flags. Two instances for
        /// the same softphone are therefore unequal once any flag differs.
        /// </summary>
        protected bool Equals(SoftphoneStatusViewModel other)
        {
            return string.Equals(softphoneName, other.softphoneName) && connected.Equals(other.connected) && string.Equals(information, other.information) && isPreferredSoftphone.Equals(other.isPreferredSoftphone) && showInformation.Equals(other.showInformation);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires an exact type match, so a subclass instance never equals this type.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((SoftphoneStatusViewModel) obj);
        }

        public override int GetHashCode()
        {
            // Null strings contribute 0. The running value is multiplied by 397 before each XOR,
            // and overflow wraps under unchecked. The hash follows the current field values, so it
            // changes after any property is set.
            unchecked
            {
                var hashCode = (softphoneName != null ? softphoneName.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ connected.GetHashCode();
                hashCode = (hashCode*397) ^ (information != null ? information.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ isPreferredSoftphone.GetHashCode();
                hashCode = (hashCode*397) ^ showInformation.GetHashCode();
                return hashCode;
            }
        }

        string softphoneName;
        bool connected;
        string information;
        bool isPreferredSoftphone;
        bool showInformation;
    }
}
