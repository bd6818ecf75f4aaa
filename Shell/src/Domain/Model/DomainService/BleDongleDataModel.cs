/*
 * Holds a snapshot of a Bluetooth Low Energy dongle as plain settable properties: its identity,
 * its pairing capability flags and its scanner state. BleDongleDataModelBuilder.Build fills these
 * in. The constructor starts PairingList as an empty list, so a model built without scanner data
 * still exposes a non-null list.
 */
namespace Shell.Domain.Model.DomainService
{
    #region NameSpaces

    using System.Collections.Generic;

    using BluetoothLowEnergyDongleFeatureInterface.Types; 

    #endregion

    public class BleDongleDataModel
    {
        #region Constructors and Destructors

        public BleDongleDataModel()
        {
            this.PairingList = new List<BluetoothDeviceInfo>();
        }

        #endregion

        #region Public Properties

        public bool AutoPairing { get; set; }

        public bool CanClearPairingList { get; set; }

        public bool CanSetAutoPairing { get; set; }

        public string FirmwareVersion { get; set; }

        public bool IsOffline { get; set; }

        public bool IsSearching { get; set; }

        public IList<BluetoothDeviceInfo> PairingList { get; set; }

        public string ProductName { get; set; }

        public string SerialNumber { get; set; }

        public bool SupportsAutoPairing { get; set; }

        public bool SupportsClearPairingList { get; set; }

        public bool SupportsResetSettingsToDefaultValues { get; set; } 

        #endregion
    }
}
