/*
 * The kinds of device search; only All is defined.
 */
namespace BluetoothLowEnergyDongleFeatureInterface.Types
{
    public enum SearchType
    {
        All
    }
}
