/*
 * Holds whether a device supports a USB connection and whether it currently has one, for a status
 * icon, with ToolTipText derived from the connection flag. Each flag setter rebuilds the tooltip
 * before raising its own notification. Equality and hashing compare both flags and the tooltip.
 */
using GalaSoft.MvvmLight;

namespace Shell.Application.ViewModel.StatusIcons
{
    public class UsbStatusViewModel : ViewModelBase
    {
        /// <summary>
        /// isUsbConnected defaults to false, so a new instance reads USB (not connected) unless
        /// told otherwise.
        /// </summary>
        public UsbStatusViewModel(bool supportsUsbConnection, bool isUsbConnected = false)
        {
            this.isUsbConnected = isUsbConnected;
            this.supportsUsbConnection = supportsUsbConnection;
            UpdateToolTipText();
        }

        #region Properties

        public bool SupportsUsbConnection
        {
            get { return supportsUsbConnection; }
            set
            {
                if (supportsUsbConnection != value)
                {
                    supportsUsbConnection = value;
                    UpdateToolTipText();
                    RaisePropertyChanged("SupportsUsbConnection");
                }
            }
        }

        public bool IsUsbConnected
        {
            get { return isUsbConnected; }
            set
            {
                if (isUsbConnected != value)
                {
                    isUsbConnected = value;
                    UpdateToolTipText();
                    RaisePropertyChanged("IsUsbConnected");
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

        private void UpdateToolTipText()
        {
            // Only IsUsbConnected decides the text. A change to SupportsUsbConnection rebuilds the
            // same string, which the ToolTipText setter then ignores.
            ToolTipText = IsUsbConnected ? "USB (connected)" : "USB (not connected)";
        }

        protected bool Equals(UsbStatusViewModel other)
        {
            return supportsUsbConnection.Equals(other.supportsUsbConnection) && isUsbConnected.Equals(other.isUsbConnected) && string.Equals(toolTipText, other.toolTipText);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((UsbStatusViewModel) obj);
        }

        public override int GetHashCode()
        {
            // Example with support false and connected: start at 0, then 0*397 ^ 1 = 1, then 1*397
            // ^ the tooltip's string hash. Overflow wraps under unchecked.
            unchecked
            {
                var hashCode = supportsUsbConnection.GetHashCode();
                hashCode = (hashCode*397) ^ isUsbConnected.GetHashCode();
                hashCode = (hashCode*397) ^ (toolTipText != null ? toolTipText.GetHashCode() : 0);
                return hashCode;
            }
        }

        bool supportsUsbConnection;
        bool isUsbConnected;
        string toolTipText;
    }
}
