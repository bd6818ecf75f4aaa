namespace BluetoothLowEnergyDongleFeatureInterface.Types
{
    /// <summary>
    /// A device found by a dongle's search.
    /// </summary>
    public class SearchResultInfo
    {
        /// <summary>
        /// The serial number of the searching dongle.
        /// </summary>
        public string ParentSerialNumber { get; set; }

        public string BluetoothAddress { get; set; }

        public string BluetoothName { get; set; }
    }
}
