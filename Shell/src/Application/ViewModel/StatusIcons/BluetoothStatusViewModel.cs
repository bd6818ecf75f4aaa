/*
 * Holds whether a device supports a Bluetooth connection and whether it currently has one, for a
 * status icon, and keeps ToolTipText in step with the connection flag. Both flag setters rebuild
 * the tooltip before raising their own notification. Equality and hashing use both flags and the
 * tooltip.
 */
using GalaSoft.MvvmLight;

namespace Shell.Application.ViewModel.StatusIcons
{
    public class BluetoothStatusViewModel : ViewModelBase
    {
        /// <summary>
        /// The tooltip is computed here from isBluetoothConnected, so it is not null after
        /// construction unless it is later set to null through its public setter.
        /// </summary>
        public BluetoothStatusViewModel(bool supportsBluetoothConnection, bool isBluetoothConnected = false)
        {
            this.isBluetoothConnected = isBluetoothConnected;
            this.supportsBluetoothConnection = supportsBluetoothConnection;
            UpdateToolTipText();
        }

        #region Properties

        public bool SupportsBluetoothConnection
        {
            get { return supportsBluetoothConnection; }
            set
            {
                if (supportsBluetoothConnection != value)
                {
                    supportsBluetoothConnection = value;
                    UpdateToolTipText();
                    RaisePropertyChanged("SupportsBluetoothConnection");
                }
            }
        }

        public bool IsBluetoothConnected
        {
            get { return isBluetoothConnected; }
            set
            {
                if (isBluetoothConnected != value)
                {
                    isBluetoothConnected = value;
                    UpdateToolTipText();
                    RaisePropertyChanged("IsBluetoothConnected");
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
            // Only IsBluetoothConnected decides the text. Changing SupportsBluetoothConnection
            // rebuilds the same string, and the ToolTipText setter then raises nothing.
            ToolTipText = IsBluetoothConnected ? "Bluetooth (connected)" : "Bluetooth (not connected)";
        }

        protected bool Equals(BluetoothStatusViewModel other)
        {
            return supportsBluetoothConnection.Equals(other.supportsBluetoothConnection) && isBluetoothConnected.Equals(other.isBluetoothConnected) && string.Equals(toolTipText, other.toolTipText);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((BluetoothStatusViewModel) obj);
        }

        public override int GetHashCode()
        {
            // Example with support true and not connected: start at 1, then 1*397 ^ 0 = 397, then
            // 397*397 ^ the tooltip's string hash. A null tooltip would add 0, and unchecked lets
            // the products wrap.
            unchecked
            {
                var hashCode = supportsBluetoothConnection.GetHashCode();
                hashCode = (hashCode*397) ^ isBluetoothConnected.GetHashCode();
                hashCode = (hashCode*397) ^ (toolTipText != null ? toolTipText.GetHashCode() : 0);
                return hashCode;
            }
        }

        bool supportsBluetoothConnection;
        bool isBluetoothConnected;
        string toolTipText;
    }
}
