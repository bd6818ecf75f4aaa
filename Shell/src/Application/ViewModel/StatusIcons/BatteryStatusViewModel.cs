/*
 * Holds battery state for a device status icon and keeps ToolTipText derived from it. Each of the
 * four state setters stores a changed value, rebuilds the tooltip and then raises its own
 * PropertyChanged. The constructor builds the tooltip once, so it is set from the start. Equality
 * and hashing include the derived tooltip along with the four state fields.
 */
using GalaSoft.MvvmLight;

namespace Shell.Application.ViewModel.StatusIcons
{
    public class BatteryStatusViewModel : ViewModelBase
    {
        /// <summary>
        /// Only supportsBatteryStatus is required. Omitted arguments give a battery that is not
        /// charging and not low, at level 0, whose tooltip reads Battery level (unknown).
        /// </summary>
        public BatteryStatusViewModel(bool supportsBatteryStatus, bool charging = false, bool batteryLow = false, int percentageLevel = 0)
        {
            this.supportsBatteryStatus = supportsBatteryStatus;
            this.charging = charging;
            this.batteryLow = batteryLow;
            this.percentageLevel = percentageLevel;
            UpdateToolTipText();
        }

        #region Properties
        
        public bool SupportsBatteryStatus
        {
            get { return supportsBatteryStatus; }
            set
            {
                if (supportsBatteryStatus != value)
                {
                    supportsBatteryStatus = value;
                    // The tooltip is rebuilt before this property's own notification, so listeners
                    // see ToolTipText change first. When the rebuilt text equals the old one, the
                    // ToolTipText setter raises nothing.
                    UpdateToolTipText();
                    RaisePropertyChanged("SupportsBatteryStatus");
                }
            }
        }
        
        public bool Charging
        {
            get { return charging; }
            set
            {
                if (charging != value)
                {
                    charging = value;
                    UpdateToolTipText();
                    RaisePropertyChanged("Charging");
                }
            }
        }

        public bool BatteryLow
        {
            get { return batteryLow; }
            set
            {
                if (batteryLow != value)
                {
                    batteryLow = value;
                    UpdateToolTipText();
                    RaisePropertyChanged("BatteryLow");
                }
            }
        }

        public int PercentageLevel
        {
            get { return percentageLevel; }
            set
            {
                if (percentageLevel != value)
                {
                    percentageLevel = value;
                    UpdateToolTipText();
                    RaisePropertyChanged("PercentageLevel");
                }
            }
        }

        public string ToolTipText
        {
            get { return toolTipText; }
            set
            {
                if (toolTipText != value)
                {
                    toolTipText = value;
                    RaisePropertyChanged("ToolTipText");
                }
            }
        }

        #endregion

        /// <summary>
        /// Level 0 counts as unknown; any other value, including a negative one or one above 100,
        /// is printed as given. Example: PercentageLevel 40 with Charging true gives "Battery level
        /// (40%) - charging", and 0 with Charging false gives "Battery level (unknown)".
        /// SupportsBatteryStatus and BatteryLow do not affect the text.
        /// </summary>
        private void UpdateToolTipText()
        {
            string newToolTip = PercentageLevel == 0 ? "Battery level (unknown)" : string.Format("Battery level ({0}%)", PercentageLevel);
            if (Charging)
            {
                newToolTip += " - charging";
            }

            ToolTipText = newToolTip;
        }

        protected bool Equals(BatteryStatusViewModel other)
        {
            return supportsBatteryStatus.Equals(other.supportsBatteryStatus) && charging.Equals(other.charging) && batteryLow.Equals(other.batteryLow) && percentageLevel == other.percentageLevel && string.Equals(toolTipText, other.toolTipText);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires an exact type match, so a subclass instance never equals this type.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((BatteryStatusViewModel) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = supportsBatteryStatus.GetHashCode();
                hashCode = (hashCode*397) ^ charging.GetHashCode();
                hashCode = (hashCode*397) ^ batteryLow.GetHashCode();
                // percentageLevel is an int, so it is XORed in directly rather than through
                // GetHashCode.
                hashCode = (hashCode*397) ^ percentageLevel;
                hashCode = (hashCode*397) ^ (toolTipText != null ? toolTipText.GetHashCode() : 0);
                return hashCode;
            }
        }

        bool supportsBatteryStatus;
        bool charging;
        bool batteryLow;
        int percentageLevel;
        string toolTipText;
    }
}
