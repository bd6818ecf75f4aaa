namespace BluetoothLowEnergyDongleFeatureInterface.Types
{
    /// <summary>
    /// A device in a dongle's pairing list.
    /// </summary>
    public class BluetoothDeviceInfo
    {
        public string BluetoothAddress { get; set; }

        /// <summary>
        /// May be null or empty.
        /// </summary>
        public string BluetoothName { get; set; }

        public int? MajorType { get; set; }

        /// <summary>
        /// The device's sub type.
        /// </summary>
        public int? Identifier { get; set; }

        public ConnectionInfo ConnectionInfo { get; set; }

        /// <summary>
        /// The dongle the device is paired with.
        /// </summary>
        public ParentUsbHidDeviceInfo ParentUsbHidDeviceInfo { get; set; }
    }
}
