/*
 * Holds one settable BluetoothDeviceInfo, so a single device description can be passed between
 * components as a message payload.
 */
using System.Diagnostics.CodeAnalysis;
using BluetoothLowEnergyDongleFeatureInterface.Types;

namespace Shell.Domain.DataTransferObjects
{
    [ExcludeFromCodeCoverage]
    public class BluetoothDeviceScannerDevicePairedMessageBag
    {
        public BluetoothDeviceInfo DeviceInfo { get; set; }
    }
}
