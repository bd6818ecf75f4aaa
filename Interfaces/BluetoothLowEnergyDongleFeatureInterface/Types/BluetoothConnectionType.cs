/*
 * Whether a paired device's link is Bluetooth classic or low energy.
 */
namespace BluetoothLowEnergyDongleFeatureInterface.Types
{
    public enum BluetoothConnectionType
    {
        Classic,
        Ble
    }
}
