/*
 * Most dongle operations pair a Supports flag with a Can flag. The methods enter pairing mode,
 * clear the pairing list, connect and disconnect, and auto-pairing is a read-write property.
 */
namespace BluetoothDongleFeatureInterface
{
    /// <summary>
    /// A USB dongle that pairs with and connects to wireless headsets (its child devices).
    /// </summary>
    public interface IBluetoothDongleFeature
    {
        bool SupportsEnterPairingMode { get; }

        bool CanEnterPairingMode { get; }

        bool SupportsAutoPairing { get; }

        bool CanSetAutoPairing { get; }

        bool AutoPairing { get; set; }

        bool SupportsClearPairingList { get; }

        bool CanClearPairingList { get; }

        bool SupportsBluetoothConnect { get; }

        bool CanBluetoothConnect { get; }

        bool SupportsBluetoothDisconnect { get; }

        bool CanBluetoothDisconnect { get; }

        /// <summary>
        /// Child device support comes with a connection flag instead of a Can flag.
        /// </summary>
        bool SupportsChildDevices { get; }

        bool IsChildConnected { get; }

        void EnterPairingMode();

        void ClearPairingList();

        void BluetoothConnect();

        void BluetoothDisconnect();
    }
}
