// Stand-in for the device plug-ins of the maker's USB Bluetooth adapters (DonglePlugin: paired
// through the adapter's pairing mode) and Bluetooth dongles (BleDonglePlugin: search, pair and
// connect by Bluetooth address), over the radio of the simulated dongle (BluetoothRadio.cs).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using BluetoothDongleFeatureInterface;
using BluetoothLowEnergyDongleFeatureInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FenlarioHidDevice;

namespace BluetoothDongle
{
    public class DonglePlugin : IDevicePlugin, IBluetoothDongleFeature, IDevicePluginSettings
    {
        protected readonly BluetoothRadio radio;

        private readonly UsbHidDeviceIdentifier id;

        public DonglePlugin(UsbHidDeviceIdentifier id)
        {
            var device = SimulatedDevices.Find(id.DevicePath);
            if (device == null)
            {
                throw new IOException("Device not connected: " + id.DevicePath);
            }

            this.id = id;
            this.radio = BluetoothRadio.Of(device);
        }

        #pragma warning disable 67 // the dongle's worker is the radio, which reports through its events
        public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread;
        #pragma warning restore 67

        public event PropertyChangedEventHandler PropertyChanged;

        #region IDevicePlugin

        public DeviceIdentifier Id
        {
            get { return this.id; }
        }

        public string ProductName
        {
            get { return this.id.ProductName; }
        }

        public bool HasAudioName
        {
            get { return false; }
        }

        public string AudioName
        {
            get { return null; }
        }

        public Uri ThumbnailImageUri
        {
            get { return new Uri("pack://application:,,,/RalmeVex;component/Presentation/Images/UnknownDevice_80x80.png"); }
        }

        public Uri FullSizeImageUri
        {
            get { return new Uri("pack://application:,,,/RalmeVex;component/Presentation/Images/UnknownDevice_380x380.png"); }
        }

        public bool SupportsFirmwareVersion
        {
            get { return this.id.FirmwareVersion != null; }
        }

        public Version FirmwareVersion
        {
            get { return this.id.FirmwareVersion; }
        }

        public bool SupportsSerialNumber
        {
            get { return true; }
        }

        public string SerialNumber
        {
            get { return this.id.SerialNumber; }
        }

        public bool SupportsSoftphoneIntegration
        {
            get { return false; }
        }

        public bool SupportsUsbConnection
        {
            get { return true; }
        }

        public bool IsUsbConnected
        {
            get { return true; }
        }

        public bool SupportsBluetoothConnection
        {
            get { return false; }
        }

        public bool IsBluetoothConnected
        {
            get { return false; }
        }

        public IDevicePluginSettings Settings
        {
            get { return this; }
        }

        public bool IsBusy
        {
            get { return false; }
        }

        public List<int> ProtectedParameterIds
        {
            set { }
        }

        public List<SoftphoneInfo> AvailableSoftphones
        {
            set { }
        }

        public Guid SoftphoneInFocus
        {
            get { return Guid.Empty; }
        }

        /// <summary>
        /// A reset turns auto-pairing on, as the dongle leaves the factory.
        /// </summary>
        public bool SupportsResetSettingsToDefaultValues
        {
            get { return true; }
        }

        public void ResetSettingsToDefaultValues()
        {
            this.AutoPairing = true;
        }

        public void UpdateSettingsFromDevice()
        {
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
        }

        public void ApplySettings()
        {
        }

        public bool HasUnsavedChanges()
        {
            return false;
        }

        public void Invoke(Guid id)
        {
        }

        public void ResetDevicePassword()
        {
        }

        public void Dispose()
        {
        }

        #endregion

        #region IDevicePluginSettings: the dongle has no settings of its own

        public bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return true; }
        }

        public bool HasSettings
        {
            get { return false; }
        }

        public ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get { return new List<SettingsGroup>().AsReadOnly(); }
        }

        #endregion

        #region IBluetoothDongleFeature

        public bool SupportsEnterPairingMode
        {
            get { return true; }
        }

        public bool CanEnterPairingMode
        {
            get { return true; }
        }

        public bool SupportsAutoPairing
        {
            get { return true; }
        }

        public bool CanSetAutoPairing
        {
            get { return true; }
        }

        public bool AutoPairing
        {
            get
            {
                return this.radio.AutoPairing;
            }

            set
            {
                this.radio.AutoPairing = value;
                this.OnPropertyChanged("AutoPairing");
            }
        }

        public bool SupportsClearPairingList
        {
            get { return true; }
        }

        public bool CanClearPairingList
        {
            get { return this.radio.Paired.Any(); }
        }

        public bool SupportsBluetoothConnect
        {
            get { return true; }
        }

        public bool CanBluetoothConnect
        {
            get { return this.radio.Connected == null && this.radio.Paired.Any(); }
        }

        public bool SupportsBluetoothDisconnect
        {
            get { return true; }
        }

        public bool CanBluetoothDisconnect
        {
            get { return this.radio.Connected != null; }
        }

        public bool SupportsChildDevices
        {
            get { return true; }
        }

        public bool IsChildConnected
        {
            get { return this.radio.Connected != null; }
        }

        /// <summary>
        /// Pairs with the first device in range that is not paired yet; with none, nothing happens.
        /// </summary>
        public void EnterPairingMode()
        {
            var device = BluetoothRange.All.Except(this.radio.Paired).FirstOrDefault();
            if (device != null)
            {
                this.radio.Pair(device.SerialNumber);
                this.OnPropertyChanged("IsChildConnected");
            }
        }

        public void ClearPairingList()
        {
            foreach (var device in this.radio.Paired)
            {
                this.radio.Delete(device.SerialNumber);
            }

            this.OnPropertyChanged("IsChildConnected");
        }

        /// <summary>
        /// Connects the most recently paired device.
        /// </summary>
        public void BluetoothConnect()
        {
            var device = this.radio.Paired.LastOrDefault();
            if (device == null)
            {
                throw new InvalidOperationException("No device is paired");
            }

            this.radio.Connect(device.SerialNumber);
            this.OnPropertyChanged("IsChildConnected");
        }

        public void BluetoothDisconnect()
        {
            var device = this.radio.Connected;
            if (device != null)
            {
                this.radio.Disconnect(device.SerialNumber);
                this.OnPropertyChanged("IsChildConnected");
            }
        }

        #endregion

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class BleDonglePlugin : DonglePlugin, IBluetoothLowEnergyDongleFeature
    {
        public BleDonglePlugin(UsbHidDeviceIdentifier id)
            : base(id)
        {
        }

        public IBluetoothDeviceScanner BluetoothDeviceScanner
        {
            get { return this.radio; }
        }

        public bool CanPairAddress
        {
            get { return true; }
        }

        public bool CanDeletePairingListRecord
        {
            get { return true; }
        }

        public bool CanConnectAddress
        {
            get { return true; }
        }

        public bool CanDisconnectAddress
        {
            get { return true; }
        }

        public void PairAddress(string bluetoothAddress, bool isBlePairing)
        {
            this.radio.Pair(bluetoothAddress);
        }

        public void DeletePairingListRecord(string bluetoothAddress)
        {
            this.radio.Delete(bluetoothAddress);
        }

        public void ConnectAddress(string bluetoothAddress, bool isBleConnection)
        {
            this.radio.Connect(bluetoothAddress);
        }

        public void DisconnectAddress(string bluetoothAddress, bool isClassic, byte gnpAddress)
        {
            this.radio.Disconnect(bluetoothAddress, isClassic, gnpAddress);
        }
    }
}
