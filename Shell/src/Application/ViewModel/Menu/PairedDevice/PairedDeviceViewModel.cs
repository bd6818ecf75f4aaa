namespace Shell.Application.ViewModel.Menu.PairedDevice
{
    using System;

    using GalaSoft.MvvmLight;

    /// <summary>
    /// ViewModel for PairedDevice
    /// </summary>
    public class PairedDeviceViewModel : ViewModelBase
    {
        /// <summary>
        /// The product name
        /// </summary>
        private string productName;

        /// <summary>
        /// The serial number
        /// </summary>
        private string serialNumber;

        /// <summary>
        /// The last time the device was connected
        /// </summary>
        private DateTime lastTimeConnected;

        /// <summary>
        /// Initializes a new instance of the <see cref="PairedDeviceViewModel"/> class.
        /// </summary>
        /// <param name="productName">Name of the product.</param>
        /// <param name="serialNumber">The serial number.</param>
        /// <param name="lastTimeConnected">The last time connected.</param>
        public PairedDeviceViewModel(string productName, string serialNumber, DateTime lastTimeConnected)
        {
            // Fields are set directly, so construction raises no change notifications.
            this.productName = productName;
            this.serialNumber = serialNumber;
            this.lastTimeConnected = lastTimeConnected;
        }

        /// <summary>
        /// Gets or sets the name of the product.
        /// </summary>
        public string ProductName
        {
            get
            {
                return this.productName;
            }

            set
            {
                if (this.productName != value)
                {
                    this.productName = value;
                    this.RaisePropertyChanged("ProductName");
                }
            }
        }

        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                return this.serialNumber;
            }

            set
            {
                if (this.serialNumber != value)
                {
                    this.serialNumber = value;
                    this.RaisePropertyChanged("SerialNumber");
                }
            }
        }

        /// <summary>
        /// Gets or sets the last time connected.
        /// </summary>
        public DateTime LastTimeConnected
        {
            get
            {
                return this.lastTimeConnected;
            }

            set
            {
                // DateTime inequality compares ticks only, not Kind: 10:00 Utc and 10:00 Local
                // count as equal and raise nothing.
                if (this.lastTimeConnected != value)
                {
                    this.lastTimeConnected = value;
                    this.RaisePropertyChanged("LastTimeConnected");
                }
            }
        }

        /// <summary>
        /// Determines whether the specified <see cref="object" />, is equal to this instance.
        /// </summary>
        /// <param name="other">The <see cref="object" /> to compare with this instance.</param>
        /// <returns><c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.</returns>
        protected bool Equals(PairedDeviceViewModel other)
        {
            // Value equality over all three fields, with ordinal string comparison where two nulls
            // are equal. It expects a non-null argument; Equals(object) checks that before calling
            // it.
            return string.Equals(this.productName, other.productName) && string.Equals(this.serialNumber, other.serialNumber) && this.lastTimeConnected.Equals(other.lastTimeConnected);
        }

        /// <summary>
        /// Determines whether the specified <see cref="object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
        /// <returns><c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.</returns>
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // An exact type match keeps equality symmetric: a derived instance is never equal to a
            // base one.
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            return this.Equals((PairedDeviceViewModel)obj);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.</returns>
        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the same three fields that Equals uses, with null counting as 0;
                // unchecked lets the multiply by 397 wrap. The fields are mutable, so changing a
                // property while the instance sits in a hashed collection leaves it in the wrong
                // bucket.
                return ((this.productName != null ? this.productName.GetHashCode() : 0) * 397 ^ (this.serialNumber != null ? this.serialNumber.GetHashCode() : 0)) * 397 ^ this.lastTimeConnected.GetHashCode();
            }
        }

    }
}
