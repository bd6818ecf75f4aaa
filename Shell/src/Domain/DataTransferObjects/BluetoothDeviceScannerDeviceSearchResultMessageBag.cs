/*
 * Pairs one SearchResultInfo with an IsPaired flag, so a single search result and its pairing
 * state travel together as a message payload.
 */
using System.Diagnostics.CodeAnalysis;
using BluetoothLowEnergyDongleFeatureInterface.Types;

namespace Shell.Domain.DataTransferObjects
{
    [ExcludeFromCodeCoverage]
    public class BluetoothDeviceScannerDeviceSearchResultMessageBag
    {
        public SearchResultInfo DeviceSearchInfo { get; set; }
        public bool IsPaired { get; set; }
    }
}
