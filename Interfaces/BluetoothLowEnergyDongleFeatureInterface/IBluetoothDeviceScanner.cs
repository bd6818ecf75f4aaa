using System;
using System.Collections.Generic;
using System.ComponentModel;
using BluetoothLowEnergyDongleFeatureInterface.Types;

namespace BluetoothLowEnergyDongleFeatureInterface
{
    /// <summary>
    /// The dongle's search for devices and its pairing list. Changes of IsSearching are announced
    /// with PropertyChanged.
    /// </summary>
    public interface IBluetoothDeviceScanner : INotifyPropertyChanged
    {
        event EventHandler<BluetoothDeviceInfo> DevicePaired;

        event EventHandler<BluetoothDeviceInfo> DeviceDeleted;

        event EventHandler<BluetoothDeviceInfo> PairedDeviceUpdated;

        event EventHandler<BluetoothDeviceInfo> PairedDeviceConnectionStateChanged;

        event EventHandler<SearchResultInfo> DeviceSearchResult;

        bool IsSearching { get; }

        bool CanStopSearch { get; }

        IList<BluetoothDeviceInfo> PairingList { get; }

        /// <summary>
        /// Searches for devices of the given type for timeout seconds.
        /// </summary>
        void StartSearch(SearchType searchType, int timeout);

        void StopSearch();
    }
}
