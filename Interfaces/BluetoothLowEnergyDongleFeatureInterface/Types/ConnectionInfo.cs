namespace BluetoothLowEnergyDongleFeatureInterface.Types
{
    public class ConnectionInfo
    {
        public BluetoothConnectionState ConnectionState { get; set; }

        public BluetoothConnectionType ConnectionType { get; set; }

        /// <summary>
        /// The GN protocol address under which the dongle reaches the connected device.
        /// </summary>
        public int GnpAddress { get; set; }
    }
}
