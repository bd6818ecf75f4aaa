/*
 * Connection states of a paired device, including the two transitional ones.
 */
namespace BluetoothLowEnergyDongleFeatureInterface.Types
{
    public enum BluetoothConnectionState
    {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }
}
