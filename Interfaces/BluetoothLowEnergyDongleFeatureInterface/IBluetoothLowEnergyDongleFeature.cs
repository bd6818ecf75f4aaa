namespace BluetoothLowEnergyDongleFeatureInterface
{
    /// <summary>
    /// A dongle that searches for, pairs with and connects to Bluetooth (classic and low energy)
    /// devices by their Bluetooth address.
    /// </summary>
    public interface IBluetoothLowEnergyDongleFeature
    {
        /// <summary>
        /// May be null.
        /// </summary>
        IBluetoothDeviceScanner BluetoothDeviceScanner { get; }

        bool CanPairAddress { get; }

        bool CanDeletePairingListRecord { get; }

        bool CanConnectAddress { get; }

        bool CanDisconnectAddress { get; }

        void PairAddress(string bluetoothAddress, bool isBlePairing);

        void DeletePairingListRecord(string bluetoothAddress);

        void ConnectAddress(string bluetoothAddress, bool isBleConnection);

        void DisconnectAddress(string bluetoothAddress, bool isClassic, byte gnpAddress);
    }
}
