/*
 * Converts a loosely typed plugin object into a BleDongleDataModel. It casts the object to the
 * device plugin, BLE dongle and Bluetooth dongle interfaces, then copies identity and pairing
 * capability values from them. Scanner state is copied only when the device identifier is a USB
 * HID identifier, and an offline identifier only sets IsOffline.
 */
namespace Shell.Domain.Model.DomainService
{
    using System;

    using BluetoothDongleFeatureInterface;
    using BluetoothLowEnergyDongleFeatureInterface;

    using DevicePluginInterface;

    public static class BleDongleDataModelBuilder
    {
        public static BleDongleDataModel Build(object plugin)
        {
            // A direct cast passes null through unchanged, so this check catches a null plugin. An
            // object that lacks the interface fails at the cast itself with InvalidCastException.
            var devicePlugin = (IDevicePlugin)plugin;
            if (devicePlugin == null)
            {
                throw new ArgumentNullException("devicePlugin");
            }

            var bleDongle = (IBluetoothLowEnergyDongleFeature)plugin;
            if (bleDongle == null)
            {
                throw new ArgumentNullException("bleDongle");
            }

            var dongle = (IBluetoothDongleFeature)bleDongle;
            if (dongle == null)
            {
                throw new ArgumentNullException("dongle");
            }

            // A null FirmwareVersion becomes an empty string rather than null.
            var dataModel = new BleDongleDataModel
                                {
                                    SerialNumber = devicePlugin.SerialNumber, 
                                    ProductName = devicePlugin.ProductName, 
                                    FirmwareVersion = devicePlugin.FirmwareVersion?.ToString() ?? string.Empty, 
                                    SupportsResetSettingsToDefaultValues =
                                        devicePlugin.SupportsResetSettingsToDefaultValues, 
                                    SupportsAutoPairing = dongle.SupportsAutoPairing, 
                                    CanSetAutoPairing = dongle.CanSetAutoPairing, 
                                    AutoPairing = dongle.AutoPairing,
                                    CanClearPairingList = dongle.CanClearPairingList,
                                    SupportsClearPairingList = dongle.SupportsClearPairingList,
                                };

            // The identifier type picks the case. For example, an OfflineDeviceIdentifier sets
            // IsOffline true but leaves IsSearching false and keeps the empty PairingList from the
            // constructor. Any other identifier type leaves all three at those defaults.
            if (devicePlugin.Id is UsbHidDeviceIdentifier)
            {
                dataModel.IsSearching = bleDongle.BluetoothDeviceScanner.IsSearching;
                dataModel.PairingList = bleDongle.BluetoothDeviceScanner.PairingList;
            }
            else if (devicePlugin.Id is OfflineDeviceIdentifier)
            {
                dataModel.IsOffline = true;
            }

            return dataModel;
        }
    }
}
