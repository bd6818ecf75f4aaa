namespace Shell.Application.ViewModel
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Input;
    using Domain.DataTransferObjects;
    using Foundation.Win32Service;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;
    using Microsoft.Practices.EnterpriseLibrary.Logging;
    using ChildDeviceScannerInterface.DataTransferObjects;
    using Technical_Services.Messaging;

    /// <summary>
    /// DeviceCentricTileViewModel is a ViewModel for a device control.
    /// It models a device that host widget/controls will bind to in a view.
    /// </summary>
    public class DeviceCentricTileViewModel : ContentViewModel
    {
        /// <summary>
        /// Id of the object model this ViewModel is interfacing with.
        /// </summary>
        protected int id;
        /// <summary>
        /// Mediator to Model layer
        /// </summary>
        protected IMediatorFacade mediatorFacade;

        /// <summary>
        /// Used to indirectly send returned validation exception messages
        /// as event notifications to the UI layer.
        /// Necessary to solve cross-layer threading issues.
        /// </summary>
        private System.ComponentModel.AsyncOperation operation;

        /// <summary>
        /// OS Services
        /// </summary>
        private IWin32Service win32Service;

        /// <summary>
        /// Backing variables for properties
        /// </summary>
        private bool hasUnwrittenSettings;
        private bool hasProtectedSettings;
        private string title;
        private string productName;
        private string firmwareVersion;
        private string serialNumber;
        private Uri imageUri;
        private bool supportsSettingsForCurrentFirmwareVersion;
        private bool hasSettings;
        private Uri thumbnailImageUri;

        private bool isBusy;
        private bool isOffline;
        private bool isOnline;
        private bool isOnlineAndReady;
        private bool isOnlineButNotReady;
        private bool supportsBluetoothConnect;
        private bool canBluetoothConnect;
        private bool supportsBluetoothDisconnect;
        private bool canBluetoothDisconnect;

        private bool hasAudioName;
        private bool isChildConnected;
        private bool supportsDockedHeadset;
        private bool isHeadsetDocked;

        private bool supportsAudioLink;
        private bool canSetAudioLink;
        private bool audioLink;
        private bool showAudioLink;

        private bool supportsCommunicationLink;
        private bool canSetCommunicationLink;
        private bool communicationLink;
        private bool showCommunicationLink;

        private bool supportsAutoPairing;
        private bool canSetAutoPairing;
        private bool autoPairing;

        private bool supportsEnterPairingMode;
        private bool canEnterPairingMode;
        private bool supportsClearPairingList;
        private bool supportsResetSettingsToDefaultValues;
        private bool canClearPairingList;
        private bool supportsConnectedHeadset;
        private bool isHeadsetConnected;
        private DateTime firstTimeConnected;
        private DateTime lastTimeConnected;
        private bool hasPairingList;

        private Menu.PairedDevice.PairedDeviceViewModel lastConnectedDevice;
        
        private bool hasCustomName;
        private string customName;

        private bool supportsCallManager;
        private bool supportsFirmwareUpdate;        
        private bool supportsResetPassword;
        private bool showUpdateIconOverlay;

        private bool supportsConnectToBleEnabler;
        private bool isBleEnablerConnectable;
        private bool showEnablerSettings;

        private string connectToolTip;
        private string disconnectToolTip;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="id">global id to set</param>
        public DeviceCentricTileViewModel(int id, IWin32Service win32Service, IMediatorFacade mediatorFacade)
        {
            this.id = id;
            this.win32Service = win32Service;
            this.mediatorFacade = mediatorFacade;

            // Need for sending return exception data back from Model to UI layer.
            operation = System.ComponentModel.AsyncOperationManager.CreateOperation(null);

            // Create ViewModel that represents a collection of softphone integration status
            SoftphoneStatusCollection = new ObservableCollection<SoftphoneStatus.SoftphoneStatusViewModel>();

            // Create the tab's settings data-model binding collection
            SettingsGroups = new ObservableCollection<Settings.GroupHeaderViewModel>();

            // Create ViewModel to represent Status Icons
            BatteryStatus = new StatusIcons.BatteryStatusViewModel(false, false, false, 0);
            UsbStatus = new StatusIcons.UsbStatusViewModel(false, false);
            BluetoothStatus = new StatusIcons.BluetoothStatusViewModel(false, false);

            // PairingList is never reassigned in this class, so contents change through the
            // collection itself and bound views follow its change notifications.
            PairingList = new ObservableCollection<Menu.PairedDevice.PairedDeviceViewModel>();

            // Register for specific event messages from ViewModel the controls what 
            // gets applied to this device's associated Window.
            Messenger.Default.Register<int>(this, "ApplySettings", ApplySettings);
            Messenger.Default.Register<int>(this, "ExitSettingsNoApply", ExitSettingsNoApply);

            // Register this ViewModel with mediator service
            this.mediatorFacade.Register(this);
        }

        #region Child ViewModel Properties

        /// <summary>
        /// Id of the object model this ViewModel is interfacing with.
        /// </summary>
        public int Id
        {
            get
            {
                return this.id;
            }
        }

        /// <summary>
        /// Collection of softphone integration items with status (where discovered)
        /// </summary>
        public ObservableCollection<SoftphoneStatus.SoftphoneStatusViewModel> SoftphoneStatusCollection { get; private set; }

        /// <summary>
        /// Collection of settings groups.  Each group has further sub-settings.
        /// </summary>
        public ObservableCollection<Settings.GroupHeaderViewModel> SettingsGroups { get; private set; }

        /// <summary>
        /// Property used to determine if there are any settings with invalid or in error reading values.
        /// </summary>
        public bool HasValidationErrors
        {
            get
            {
                // Computed on every read by walking all groups and their settings, stopping at the
                // first error. With no groups, or only empty groups, the result is false. No
                // PropertyChanged is raised for this property, so bindings to it do not refresh on
                // their own.
                foreach (Settings.GroupHeaderViewModel g in SettingsGroups)
                {
                    foreach (Settings.BaseSettingsViewModel s in g.Settings)
                    {
                        if (s.HasValidationError)
                        {
                            return true;
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Property used to determine if this ViewModel has modified settings yet to be
        /// written to the corresponding device.
        /// </summary>
        public bool HasUnwrittenSettings
        {
            get
            {
                return this.hasUnwrittenSettings;
            }
            set
            {
                if (this.hasUnwrittenSettings != value)
                {
                    this.hasUnwrittenSettings = value;
                    this.RaisePropertyChanged("HasUnwrittenSettings");
                    // LoadCmd, SaveCmd and WriteSettingsCmd read this flag in their CanExecute.
                    // InvalidateRequerySuggested asks the command manager to re-query CanExecute,
                    // so those buttons change state at once rather than on the next unrelated
                    // input.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Property used to determine if at least one setting protected
        /// and not user accessable.
        /// </summary>
        public bool HasProtectedSettings
        {
            get
            {
                return this.hasProtectedSettings;
            }
            set
            {
                if (this.hasProtectedSettings != value)
                {
                    this.hasProtectedSettings = value;
                    this.RaisePropertyChanged("HasProtectedSettings");
                    // Load and Save are disabled while any setting is protected, so a change here
                    // also needs a CanExecute re-query.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        /// <summary>
        /// Title property for thw widget
        /// </summary>
        public override string Title
        {
            get
            {
                return this.title;
            }

            set
            {
                if (this.title != value)
                {
                    this.title = value;
                    this.RaisePropertyChanged("Title");
                }
            }
        }

        /// <summary>
        /// Product name to show 
        /// </summary>
        public string ProductName
        {
            get
            {
                return this.productName;
            }

            set
            {
                if (this.productName != value)
                {
                    this.productName = value;
                    this.RaisePropertyChanged("ProductName");
                }
            }
        }

        /// <summary>
        /// Firmware version to show
        /// </summary>
        public string FirmwareVersion
        {
            get
            {
                return this.firmwareVersion;
            }

            set
            {
                if (this.firmwareVersion != value)
                {
                    this.firmwareVersion = value;
                    this.RaisePropertyChanged("FirmwareVersion");
                }
            }
        }

        /// <summary>
        /// Serial number to show
        /// </summary>
        public string SerialNumber
        {
            get
            {
                return this.serialNumber;
            }

            set
            {
                if (this.serialNumber != value)
                {
                    this.serialNumber = value;
                    this.RaisePropertyChanged("SerialNumber");
                }
            }
        }

        /// <summary>
        /// Uri to device's offline image
        /// </summary>
        public Uri ImageUri
        {
            get
            {
                return this.imageUri;
            }

            set
            {
                // Uri defines == and != by value, so assigning an equal Uri raises no change.
                if (this.imageUri != value)
                {
                    this.imageUri = value;
                    this.RaisePropertyChanged("ImageUri");
                }
            }
        }

        /// <summary>
        /// Flag that identifies if device supports settings for corresponding firmware version.
        /// </summary>
        public bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                return this.supportsSettingsForCurrentFirmwareVersion;
            }

            set
            {
                if (this.supportsSettingsForCurrentFirmwareVersion != value)
                {
                    this.supportsSettingsForCurrentFirmwareVersion = value;
                    this.RaisePropertyChanged("SupportsSettingsForCurrentFirmwareVersion");
                }
            }
        }

        /// <summary>
        /// Flag that identifies if device has any settings to edit.
        /// Not all devices are creating having settings.
        /// </summary>
        public bool HasSettings
        {
            get
            {
                return this.hasSettings;
            }

            set
            {
                if (this.hasSettings != value)
                {
                    this.hasSettings = value;
                    this.RaisePropertyChanged("HasSettings");
                }
            }
        }

        /// <summary>
        /// Uri to device's online thumbnail image 
        /// </summary>
        public Uri ThumbnailImageUri
        {
            get
            {
                return this.thumbnailImageUri;
            }

            set
            {
                if (this.thumbnailImageUri != value)
                {
                    this.thumbnailImageUri = value;
                    this.RaisePropertyChanged("ThumbnailImageUri");
                }
            }
        }

        /// <summary>
        /// Indicates if Data Model is busy with an I/O operation such as reading or writing
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return this.isBusy;
            }

            set
            {
                if (this.isBusy != value)
                {
                    this.isBusy = value;
                    // IsNotBusy is updated before IsBusy is announced. A listener to either
                    // notification therefore always sees the two as exact opposites.
                    this.IsNotBusy = !this.isBusy;
                    this.RaisePropertyChanged("IsBusy");
                }
            }
        }

        /// <summary>
        /// Indicates if Data Model is not busy with an I/O operation such as reading or writing
        /// </summary>
        public bool IsNotBusy
        {
            get
            {
                return this.isNotBusy;
            }

            private set
            {
                if (this.isNotBusy != value)
                {
                    this.isNotBusy = value;
                    this.RaisePropertyChanged("IsNotBusy");
                }
            }
        }

        /// <summary>
        /// Indiciates if Data Model is offline from the device
        /// </summary>
        public bool IsOffline
        {
            get
            {
                return this.isOffline;
            }

            set
            {
                if (this.isOffline != value)
                {
                    this.isOffline = value;
                    this.RaisePropertyChanged("IsOffline");
                }
            }
        }

        /// <summary>
        /// Indiciates if Data Model is online and reset with the device
        /// </summary>
        public bool IsOnline
        {
            get
            {
                return this.isOnline;
            }

            set
            {
                if (this.isOnline != value)
                {
                    this.isOnline = value;
                    this.RaisePropertyChanged("IsOnline");
                }
            }
        }

        /// <summary>
        /// Indicates if Data Model is online and ready with the device
        /// </summary>
        public bool IsOnlineAndReady
        {
            get
            {
                return this.isOnlineAndReady;
            }

            set
            {
                if (this.isOnlineAndReady != value)
                {
                    this.isOnlineAndReady = value;
                    this.RaisePropertyChanged("IsOnlineAndReady");
                }
            }
        }

        /// <summary>
        /// Indicates if Data Model is online but not yet ready
        /// with the device and there is an application-level
        /// initialization issue
        /// <remarks>
        /// When a device is asked to Bluetooth Connect and connection fails due to Phone App not running
        /// </remarks>
        /// </summary>
        public bool IsOnlineButNotReady
        {
            get
            {
                return this.isOnlineButNotReady;
            }

            set
            {
                if (this.isOnlineButNotReady != value)
                {
                    this.isOnlineButNotReady = value;
                    this.RaisePropertyChanged("IsOnlineButNotReady");
                }
            }
        }

        /// <summary>
        /// Indiciates if Data Model's device firmware supports Bluetooth Connect
        /// </summary>
        public bool SupportsBluetoothConnect
        {
            get
            {
                return this.supportsBluetoothConnect;
            }

            set
            {
                if (this.supportsBluetoothConnect != value)
                {
                    this.supportsBluetoothConnect = value;
                    this.RaisePropertyChanged("SupportsBluetoothConnect");
                }
            }
        }

        /// <summary>
        /// Indiciates if Data Model's device firmware can perform Bluetooth Connect
        /// (e.g. some firmware only support disconnecting bluetooth)
        /// </summary>
        public bool CanBluetoothConnect
        {
            get
            {
                return this.canBluetoothConnect;
            }

            set
            {
                if (this.canBluetoothConnect != value)
                {
                    this.canBluetoothConnect = value;
                    this.RaisePropertyChanged("CanBluetoothConnect");
                }
            }
        }

        /// <summary>
        /// Indiciates if Data Model's device firmware supports Bluetooth Disconnect
        /// </summary>
        public bool SupportsBluetoothDisconnect
        {
            get
            {
                return this.supportsBluetoothDisconnect;
            }

            set
            {
                if (this.supportsBluetoothDisconnect != value)
                {
                    this.supportsBluetoothDisconnect = value;
                    this.RaisePropertyChanged("SupportsBluetoothDisconnect");
                }
            }
        }

        /// <summary>
        /// Indiciates if Data Model's device firmware can perform Bluetooth Disconnect
        /// (e.g. some firmware only support connecting bluetooth)
        /// </summary>
        public bool CanBluetoothDisconnect
        {
            get
            {
                return this.canBluetoothDisconnect;
            }

            set
            {
                if (this.canBluetoothDisconnect != value)
                {
                    this.canBluetoothDisconnect = value;
                    this.RaisePropertyChanged("CanBluetoothDisconnect");
                }
            }
        }

        /// <summary>
        /// Indicates if device had an associated audio name.
        /// </summary>
        public bool HasAudioName
        {
            get
            {
                return this.hasAudioName;
            }

            set
            {
                if (this.hasAudioName != value)
                {
                    this.hasAudioName = value;
                    this.RaisePropertyChanged("HasAudioName");
                }
            }
        }

        /// <summary>
        /// Indiciates if the device that is being connected to a child device, i.e. USB headset.
        /// </summary>
        public bool IsChildConnected
        {
            get
            {
                return this.isChildConnected;
            }

            set
            {
                if (this.isChildConnected != value)
                {
                    this.isChildConnected = value;
                    this.RaisePropertyChanged("IsChildConnected");
                }
            }
        }

        /// <summary>
        /// Starts true to match isBusy's default of false. IsNotBusy has a private setter that only
        /// IsBusy calls, so changing this initial value leaves the pair inconsistent until IsBusy
        /// first changes.
        /// </summary>
        private bool isNotBusy = true;
        
        /// <summary>
        /// A tile opens on the home tab. ShowSettingsTabClick toggles away from it and
        /// CancelSettings always returns to it.
        /// </summary>
        private bool isHomeTab = true;        
        
        /// <summary>
        /// Indiciates if the home tab is shown instead of the settings tab.
        /// </summary>        
        public bool IsHomeTab
        {
            get
            {
                return this.isHomeTab;
            }

            set
            {
                if (this.isHomeTab != value)
                {
                    this.isHomeTab = value;
                    this.RaisePropertyChanged("IsHomeTab");
                }
            }
        }

        /// <summary>
        /// Indiciates if Data Model's device supports docked headset
        /// </summary>
        public bool SupportsDockedHeadset
        {
            get
            {
                return this.supportsDockedHeadset;
            }

            set
            {
                if (this.supportsDockedHeadset != value)
                {
                    this.supportsDockedHeadset = value;
                    this.RaisePropertyChanged("SupportsDockedHeadset");
                }
            }
        }

        /// <summary>
        /// Indicates if headset is docked in main base
        /// </summary>
        public bool IsHeadsetDocked
        {
            get
            {
                return this.isHeadsetDocked;
            }

            set
            {
                if (this.isHeadsetDocked != value)
                {
                    this.isHeadsetDocked = value;
                    this.RaisePropertyChanged("IsHeadsetDocked");
                }
            }
        }

        /// <summary>
        /// Indicates if Data Model's device supports Audiolink
        /// Audiolink is a control for an Audio Lead's mute, i.e. enable and disble
        /// an active mute control on the audio lead (Bluetooth)
        /// </summary>
        public bool SupportsAudioLink
        {
            get
            {
                return this.supportsAudioLink;
            }

            set
            {
                if (this.supportsAudioLink != value)
                {
                    this.supportsAudioLink = value;
                    this.RaisePropertyChanged("SupportsAudioLink");
                }
            }
        }

        /// <summary>
        /// Indicates if Data Model's device can set Audiolink
        /// Audiolink is a control for an Audio Lead's mute, i.e. enable and disble
        /// an active mute control on the audio lead (Bluetooth)
        /// </summary>
        public bool CanSetAudioLink
        {
            get
            {
                return this.canSetAudioLink;
            }

            set
            {
                if (this.canSetAudioLink != value)
                {
                    this.canSetAudioLink = value;
                    this.RaisePropertyChanged("CanSetAudioLink");
                }
            }
        }

        /// <summary>
        /// Indicates if Data Model's device has Audiolink enabled
        /// </summary>
        public bool AudioLink
        {
            get
            {
                return this.audioLink;
            }

            set
            {
                if (this.audioLink != value)
                {
                    this.audioLink = value;
                    this.RaisePropertyChanged("AudioLink");
                }
            }
        }

        /// <summary>
        /// Indicates if AudioLink UI should show
        /// </summary>
        public bool ShowAudioLink
        {
            get
            {
                return this.showAudioLink;
            }

            set
            {
                if (this.showAudioLink != value)
                {
                    this.showAudioLink = value;
                    this.RaisePropertyChanged("ShowAudioLink");
                }
            }
        }

        /// <summary>
        /// Indicates if Data Model's device supports Communication Link
        /// Communication Link is a control for an audio devices mute,
        /// i.e. enable and disble an mute control (Bluetooth)
        /// </summary>
        public bool SupportsCommunicationLink
        {
            get
            {
                return this.supportsCommunicationLink;
            }

            set
            {
                if (this.supportsCommunicationLink != value)
                {
                    this.supportsCommunicationLink = value;
                    this.RaisePropertyChanged("SupportsCommunicationLink");
                }
            }
        }

        /// <summary>
        /// Indicates if Data Model's device can set Communication Link
        /// Communication Link is a control for an audio devices mute,
        /// i.e. enable and disble an mute control (Bluetooth)
        /// </summary>
        public bool CanSetCommunicationLink
        {
            get
            {
                return this.canSetCommunicationLink;
            }

            set
            {
                if (this.canSetCommunicationLink != value)
                {
                    this.canSetCommunicationLink = value;
                    this.RaisePropertyChanged("CanSetCommunicationLink");
                }
            }
        }

        /// <summary>
        /// Indicates if Data Model's device has Communication Link enabled
        /// </summary>
        public bool CommunicationLink
        {
            get
            {
                return this.communicationLink;
            }

            set
            {
                if (this.communicationLink != value)
                {
                    this.communicationLink = value;
                    this.RaisePropertyChanged("CommunicationLink");
                }
            }
        }

        /// <summary>
        /// Indicates if CommunicationLink UI should show
        /// </summary>
        public bool ShowCommunicationLink
        {
            get
            {
                return this.showCommunicationLink;
            }

            set
            {
                if (this.showCommunicationLink != value)
                {
                    this.showCommunicationLink = value;
                    this.RaisePropertyChanged("ShowCommunicationLink");
                }
            }
        }

        /// <summary>
        /// Indicates if Data Model's device supports auto pairing
        /// </summary>
        public bool SupportsAutoPairing
        {
            get
            {
                return this.supportsAutoPairing;
            }

            set
            {
                if (this.supportsAutoPairing != value)
                {
                    this.supportsAutoPairing = value;
                    this.RaisePropertyChanged("SupportsAutoPairing");
                }
            }
        }

        /// <summary>
        /// Indicates if Data Model's device can set auto pairing
        /// </summary>
        public bool CanSetAutoPairing
        {
            get
            {
                return this.canSetAutoPairing;
            }

            set
            {
                if (this.canSetAutoPairing != value)
                {
                    this.canSetAutoPairing = value;
                    this.RaisePropertyChanged("CanSetAutoPairing");
                }
            }
        }

        /// <summary>
        /// Indicates if Data Model's device has auto pairing enabled
        /// </summary>
        public bool AutoPairing
        {
            get
            {
                return this.autoPairing;
            }

            set
            {
                if (this.autoPairing != value)
                {
                    this.autoPairing = value;
                    this.RaisePropertyChanged("AutoPairing");
                }
            }
        }

        /// <summary>
        /// Indiciates if Data Model's device firmware supports Bluetooth Enter Pairing Mode
        /// </summary>
        public bool SupportsEnterPairingMode
        {
            get
            {
                return this.supportsEnterPairingMode;
            }

            set
            {
                if (this.supportsEnterPairingMode != value)
                {
                    this.supportsEnterPairingMode = value;
                    this.RaisePropertyChanged("SupportsEnterPairingMode");
                }
            }
        }

        /// <summary>
        /// Indiciates if Data Model's device firmware can perform Bluetooth Enter Pairing Mode
        /// (e.g. some firmware only support connecting bluetooth)
        /// </summary>
        public bool CanEnterPairingMode
        {
            get
            {
                return this.canEnterPairingMode;
            }

            set
            {
                if (this.canEnterPairingMode != value)
                {
                    this.canEnterPairingMode = value;
                    this.RaisePropertyChanged("CanEnterPairingMode");
                }
            }
        }

        /// <summary>
        /// Indiciates if Data Model's device firmware supports clearing its pairing list
        /// </summary>
        public bool SupportsClearPairingList
        {
            get
            {
                return this.supportsClearPairingList;
            }

            set
            {
                if (this.supportsClearPairingList != value)
                {
                    this.supportsClearPairingList = value;
                    this.RaisePropertyChanged("SupportsClearPairingList");
                }
            }
        }

        /// <summary>
        /// Indiciates if Data Model's device firmware supports resetting settings to default values
        /// </summary>
        public bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                return supportsResetSettingsToDefaultValues;
            }

            set
            {
                if (this.supportsResetSettingsToDefaultValues != value)
                {
                    this.supportsResetSettingsToDefaultValues = value;
                    this.RaisePropertyChanged("SupportsResetSettingsToDefaultValues");
                }
            }
        }

        /// <summary>
        /// Indiciates if Data Model's device firmware can perform Bluetooth Clear Pairing List
        /// (e.g. some firmware only support connecting bluetooth)
        /// </summary>
        public bool CanClearPairingList
        {
            get
            {
                return this.canClearPairingList;
            }

            set
            {
                if (this.canClearPairingList != value)
                {
                    this.canClearPairingList = value;
                    this.RaisePropertyChanged("CanClearPairingList");
                }
            }
        }

        /// <summary>
        /// Indiciates if Data Model's device firmware supports querying 
        /// who it is currently pairedd (e.g. to a phone)
        /// </summary>
        public bool SupportsConnectedHeadset
        {
            get
            {
                return this.supportsConnectedHeadset;
            }

            set
            {
                if (this.supportsConnectedHeadset != value)
                {
                    this.supportsConnectedHeadset = value;
                    this.RaisePropertyChanged("SupportsConnectedHeadset");
                }
            }
        }

        /// <summary>
        /// Indiciates if Data Model's device is currently paired
        /// </summary>
        public bool IsHeadsetConnected
        {
            get
            {
                return this.isHeadsetConnected;
            }

            set
            {
                if (this.isHeadsetConnected != value)
                {
                    this.isHeadsetConnected = value;
                    this.RaisePropertyChanged("IsHeadsetConnected");
                }
            }
        }

        /// <summary>
        /// Indiciates time that Data Model's device was first paired (first time at startup) 
        /// </summary>
        public DateTime FirstTimeConnected
        {
            get
            {
                return this.firstTimeConnected;
            }

            set
            {
                // DateTime equality compares ticks only. A value that differs only in Kind is
                // neither stored nor announced.
                if (this.firstTimeConnected != value)
                {
                    this.firstTimeConnected = value;
                    this.RaisePropertyChanged("FirstTimeConnected");
                }
            }
        }

        /// <summary>
        /// Indiciates time that Data Model's device was last paired 
        /// </summary>
        public DateTime LastTimeConnected
        {
            get
            {
                return this.lastTimeConnected;
            }

            set
            {
                // The same ticks-only comparison applies, so a LastTimeConnected that differs only
                // in Kind is ignored.
                if (this.lastTimeConnected != value)
                {
                    this.lastTimeConnected = value;
                    this.RaisePropertyChanged("LastTimeConnected");
                }
            }
        }

        /// <summary>
        /// Indiciates if Data Model's device firmware currently has any devices in its pairing list
        /// </summary>
        public bool HasPairingList
        {
            get
            {
                return this.hasPairingList;
            }

            set
            {
                if (this.hasPairingList != value)
                {
                    this.hasPairingList = value;
                    this.RaisePropertyChanged("HasPairingList");
                }
            }
        }

        /// <summary>
        /// Property that controls the LastConnectedDevice display in the UI for
        /// the Bluetooth status it provides
        /// </summary>
        public Menu.PairedDevice.PairedDeviceViewModel LastConnectedDevice
        {
            get
            {
                return this.lastConnectedDevice;
            }

            set
            {
                if (this.lastConnectedDevice != value)
                {
                    this.lastConnectedDevice = value;
                    this.RaisePropertyChanged("LastConnectedDevice");
                }
            }
        }

        /// <summary>
        /// Property that indicates if Data Model's device firmware has a custom name value in its
        /// collection of written settings.
        /// </summary>
        public bool HasCustomName
        {
            get
            {
                return this.hasCustomName;
            }

            set
            {
                if (this.hasCustomName != value)
                {
                    this.hasCustomName = value;
                    this.RaisePropertyChanged("HasCustomName");
                }
            }
        }

        /// <summary>
        /// Custom name of the device
        /// </summary>
        public string CustomName
        {
            get
            {
                return this.customName;
            }

            set
            {
                if (this.customName != value)
                {
                    this.customName = value;
                    this.RaisePropertyChanged("CustomName");
                }
            }
        }

        /// <summary>
        /// Indicates if Data Model's device currently supports CallManager UI
        /// </summary>
        public bool SupportsCallManager
        {
            get
            {
                return this.supportsCallManager;
            }

            set
            {
                if (this.supportsCallManager != value)
                {
                    this.supportsCallManager = value;
                    this.RaisePropertyChanged("SupportsCallManager");
                }
            }
        }

        /// <summary>
        /// Indicates if Data Model's device currently supports Firmware Update overlay icon
        /// </summary>
        public bool SupportsFirmwareUpdate
        {
            get
            {
                return this.supportsFirmwareUpdate;
            }

            set
            {
                if (this.supportsFirmwareUpdate != value)
                {
                    this.supportsFirmwareUpdate = value;
                    this.RaisePropertyChanged("SupportsFirmwareUpdate");
                }
            }
        }

        /// <summary>
        /// Indicates if Data Model's device currently supports Reset Password UI
        /// </summary>
        public bool SupportsResetPassword
        {
            get
            {
                return this.supportsResetPassword;
            }

            set
            {
                if (this.supportsResetPassword != value)
                {
                    this.supportsResetPassword = value;
                    this.RaisePropertyChanged("SupportsResetPassword");
                }
            }
        }

        /// <summary>
        /// Indicates if Update Device UI should show (through an overlay icon)
        /// </summary>
        public bool ShowUpdateIconOverlay
        {
            get
            {
                return this.showUpdateIconOverlay;
            }

            set
            {
                if (this.showUpdateIconOverlay != value)
                {
                    this.showUpdateIconOverlay = value;
                    this.RaisePropertyChanged("ShowUpdateIconOverlay");
                }
            }
        }

        /// <summary>
        /// Indicates if device firmware supports BLE Enabler connect and disconnect
        /// </summary>
        public bool SupportsConnectToBleEnabler
        {
            get
            {
                return this.supportsConnectToBleEnabler;
            }

            set
            {
                if (this.supportsConnectToBleEnabler != value)
                {
                    this.supportsConnectToBleEnabler = value;
                    this.RaisePropertyChanged("SupportsConnectToBleEnabler");
                }
            }
        }

        /// <summary>
        /// Indicates if device firmware is currently physically attached
        /// to a BLE Enabler
        /// </summary>
        public bool IsBleEnablerConnectable
        {
            get
            {
                return this.isBleEnablerConnectable;
            }

            set
            {
                if (this.isBleEnablerConnectable != value)
                {
                    this.isBleEnablerConnectable = value;
                    this.RaisePropertyChanged("IsBleEnablerConnectable");
                }
            }
        }

        /// <summary>
        /// Indiciates is the BLE Enabler settings should be shown as an overlay
        /// over the this ViewModel's corresponding root widget
        /// </summary>
        public bool ShowEnablerSettings
        {
            get
            {
                return this.showEnablerSettings;
            }

            set
            {
                if (this.showEnablerSettings != value)
                {
                    this.showEnablerSettings = value;
                    this.RaisePropertyChanged("ShowEnablerSettings");
                }
            }
        }               

        /// <summary>
        /// Tool tip to be provided to sync up with bluetooth connect button      
        /// </summary>
        public string ConnectToolTip
        {
            get
            {
                return this.connectToolTip;
            }

            set
            {
                if (this.connectToolTip != value)
                {
                    this.connectToolTip = value;
                    this.RaisePropertyChanged("ConnectToolTip");
                }
            }
        }

        /// <summary>
        /// Tool tip to be provided to sync up with bluetooth disconnect button       
        /// </summary>
        public string DisconnectToolTip
        {
            get
            {
                return this.disconnectToolTip;
            }

            set
            {
                if (this.disconnectToolTip != value)
                {
                    this.disconnectToolTip = value;
                    this.RaisePropertyChanged("DisconnectToolTip");
                }
            }
        }

#region ChildViewModel Properties
        /// <summary>
        /// Status Icon ViewModel properties
        /// </summary>
        public StatusIcons.BatteryStatusViewModel BatteryStatus { get; private set; }

        public StatusIcons.UsbStatusViewModel UsbStatus { get; private set; }

        public StatusIcons.BluetoothStatusViewModel BluetoothStatus { get; private set; }

        /// <summary>
        /// Collection of Paired Devices
        /// </summary>
        public ObservableCollection<Menu.PairedDevice.PairedDeviceViewModel> PairingList { get; private set; }
#endregion
#endregion

#region Child ViewModel Functions

        /// <summary>
        /// Event handler that writes the settings when the target id matches this device
        /// </summary>
        /// <param name="targetId"></param>
        protected virtual void ApplySettings(int targetId)
        {
            // The messenger delivers "ApplySettings" to every registered tile, so only the tile
            // whose id matches acts on it. An override must keep this check or every tile would
            // write its settings.
            if (this.id == targetId)
            {
                WriteSettings();
            }
        }

        /// <summary>
        /// Event handler that exits widget once a device node has finished updating
        /// </summary>
        /// <param name="targetId"></param>
        protected virtual void ExitSettingsNoApply(int targetId)
        {
            // Same id filter for "ExitSettingsNoApply". The matching tile discards its edits by
            // re-reading them and returns to the home tab.
            if (this.id == targetId)
            {
                CancelSettings();
            }
        }

        /// <summary>
        /// Load Configuration Property
        /// Menu Item: Load
        /// </summary>
        private ICommand loadCmd;
        public ICommand LoadCmd
        {
            get
            {
                // Each command is created on first read and cached, so every binding gets the same
                // instance, with its CanExecute delegate attached once.
                return loadCmd
                    ?? (loadCmd = new RelayCommand(LoadConfiguration, LoadConfigurationCanExecute));
            }
        }

        /// <summary>
        /// Save Configuration Property
        /// Menu Item: Save
        /// </summary>
        private ICommand saveCmd;
        public ICommand SaveCmd
        {
            get
            {
                return saveCmd
                    ?? (saveCmd = new RelayCommand(SaveConfiguration, SaveConfigurationCanExecute));
            }
        }

        /// <summary>
        /// Close Tile Property
        /// Menu Item: Remove
        /// </summary>
        private ICommand closeTileCmd;
        public ICommand CloseTileCmd
        {
            get
            {
                return closeTileCmd
                    ?? (closeTileCmd = new RelayCommand(CloseTile));
            }
        }

        /// <summary>
        /// Show Settings Tab Property
        /// </summary>
        private ICommand showSettingsTabCmd;
        public ICommand ShowSettingsTabCmd
        {
            get
            {
                return showSettingsTabCmd
                    ?? (showSettingsTabCmd = new RelayCommand(ShowSettingsTabClick));
            }
        }

        /// <summary>
        /// Toggle Audio link Property
        /// </summary>
        private ICommand audioLinkCmd;
        public ICommand AudioLinkCmd
        {
            get
            {
                return audioLinkCmd
                    ?? (audioLinkCmd = new RelayCommand(AudioLinkClick));
            }
        }

        /// <summary>
        /// Toggle Communiction link Property
        /// </summary>
        private ICommand communicationLinkCmd;
        public ICommand CommunicationLinkCmd
        {
            get
            {
                return communicationLinkCmd
                    ?? (communicationLinkCmd = new RelayCommand(CommunicationLinkClick));
            }
        }

        /// <summary>
        /// Bluetooth: Start Pairing Property
        /// </summary>
        private ICommand bluetoothStartPairingCmd;
        public ICommand BluetoothStartPairingCmd
        {
            get
            {
                return bluetoothStartPairingCmd
                    ?? (bluetoothStartPairingCmd = new RelayCommand(BluetoothStartPairingClick));
            }
        }

        /// <summary>
        /// Bluetooth: Clear Pairing List Property
        /// </summary>
        private ICommand bluetoothClearPairingListAndResetDeviceCmd;
        public ICommand BluetoothClearPairingListAndResetDeviceCmd
        {
            get
            {
                return bluetoothClearPairingListAndResetDeviceCmd
                    ?? (bluetoothClearPairingListAndResetDeviceCmd = new RelayCommand(BluetoothClearPairingListAndResetDeviceClick));
            }
        }   

        /// <summary>
        /// Bluetooth: Connect Property
        /// </summary>
        private ICommand bluetoothConnectCmd;
        public ICommand BluetoothConnectCmd
        {
            get
            {
                return bluetoothConnectCmd
                    ?? (bluetoothConnectCmd = new RelayCommand(BluetoothConnectClick));
            }
        }

        /// <summary>
        /// Bluetooth: Disconnect Property
        /// </summary>
        private ICommand bluetoothDisconnectCmd;
        public ICommand BluetoothDisconnectCmd
        {
            get
            {
                return bluetoothDisconnectCmd
                    ?? (bluetoothDisconnectCmd = new RelayCommand(BluetoothDisconnectClick));
            }
        }

        /// <summary>
        /// Settings Cancel Property
        /// </summary>
        private ICommand cancelSettingsCmd;
        public ICommand CancelSettingsCmd
        {
            get
            {
                return cancelSettingsCmd
                    ?? (cancelSettingsCmd = new RelayCommand(CancelSettingsCmdClick));
            }
        }

        /// <summary>
        /// Settings Write Property
        /// </summary>
        private ICommand writeSettingsCmd;
        public ICommand WriteSettingsCmd
        {
            get
            {
                return writeSettingsCmd
                    ?? (writeSettingsCmd = new RelayCommand(WriteSettingsCmdClick, WriteSettingsCmdClickCanExecute));
            }
        }

        /// <summary>
        /// Reset Settings To Default Value Property
        /// </summary>
        private ICommand resetSettingsToDefaultValuesCmd;
        public ICommand ResetSettingsToDefaultValuesCmd
        {
            get
            {
                return resetSettingsToDefaultValuesCmd
                    ?? (resetSettingsToDefaultValuesCmd = new RelayCommand(ResetSettingsToDefaultValuesCmdClick));
            }
        }

        /// <summary>
        /// Toggle Auto Pairing Property
        /// </summary>
        private ICommand autoPairingCmd;
        public ICommand AutoPairingCmd
        {
            get
            {
                return autoPairingCmd
                    ?? (autoPairingCmd = new RelayCommand(AutoPairingClick));
            }
        }

        /// <summary>
        /// Launch Windows Sound Control Panel Property
        /// </summary>
        private ICommand launchWindowsSoundCmd;
        public ICommand LaunchWindowsSoundCmd
        {
            get
            {
                return launchWindowsSoundCmd
                    ?? (launchWindowsSoundCmd = new RelayCommand(LaunchWindowsSoundClick));
            }
        }

        /// <summary>
        /// Launch Call Manager Property
        /// </summary>
        private ICommand callManagerCmd;
        public ICommand CallManagerCmd
        {
            get
            {
                return callManagerCmd
                    ?? (callManagerCmd = new RelayCommand(CallManagerClick));
            }
        }

        /// <summary>
        /// Reset Password Property
        /// </summary>
        private ICommand resetPasswordCmd;
        public ICommand ResetPasswordCmd
        {
            get
            {
                return resetPasswordCmd
                    ?? (resetPasswordCmd = new RelayCommand(ResetPasswordClick));
            }
        }

        /// <summary>
        /// Launch Updates Property
        /// </summary>
        private ICommand updatesCmd;
        public ICommand UpdatesCmd
        {
            get
            {
                return updatesCmd
                    ?? (updatesCmd = new RelayCommand(UpdatesClick));
            }
        }

        private ICommand showEnablerSettingsCmd;
        public ICommand ShowEnablerSettingsCmd
        {
            get
            {
                return showEnablerSettingsCmd
                    ?? (showEnablerSettingsCmd = new RelayCommand(ShowEnablerSettingsClick));
            }
        }

        private ICommand hideEnablerSettingsCmd;
        public ICommand HideEnablerSettingsCmd
        {
            get
            {
                return hideEnablerSettingsCmd
                    ?? (hideEnablerSettingsCmd = new RelayCommand(HideEnablerSettingsClick));
            }
        }

        /// <summary>
        /// The following function are events to the UI view's corresponding command buttons
        /// </summary>
        private void LoadConfiguration()
        {
            Logger.Write("[Track:UI Interaction.Load settings from file]", "RI");

            string fileName = this.win32Service.OpenFileDialog(string.Empty, "*.xml", "Device settings (.xml)|*.xml");

            // A null name from the dialog sends nothing to the device layer. Parsing of the chosen
            // file happens there, not in this class.
            if (null != fileName)
            {
                // Ask model/driver to load file and perform back-end parsing
                this.mediatorFacade.NotifyColleagues<RequestLoadSettingsConfigurationMessageBag>(
                    "RequestLoadSettingsConfigurationMessageBag",
                    new RequestLoadSettingsConfigurationMessageBag() { Id = id, FileName = fileName });
            }
        }

        private void SaveConfiguration()
        {
            Logger.Write("[Track:UI Interaction.Save settings to file]", "RI");
            // The product name fills the suggested file name: "Headset A" gives "Headset A
            // settings configuration.xml". A null ProductName formats as empty, giving " settings
            // configuration.xml".
            string fileNameTemplate = string.Format("{0} settings configuration.xml", this.ProductName);
            string fileName = this.win32Service.SaveFileDialog(fileNameTemplate, "*.xml", "Device settings (.xml)|*.xml");

            // As with load, a null name from the dialog sends no request.
            if (null != fileName)
            {
                // Ask model/driver to save a file and perform back-end parsing
                this.mediatorFacade.NotifyColleagues<RequestSaveSettingsConfigurationMessageBag>(
                    "RequestSaveSettingsConfigurationMessageBag",
                    new RequestSaveSettingsConfigurationMessageBag() { Id = id, FileName = fileName });
            }
        }

        private bool LoadConfigurationCanExecute()
        {
            // Load requires four things: settings supported by the current firmware, at least one
            // setting, no pending edits, and no protected setting. Any one of them failing
            // disables the command.
            return SupportsSettingsForCurrentFirmwareVersion
                    && HasSettings
                    && !HasUnwrittenSettings
                    && !HasProtectedSettings;
        }

        private bool SaveConfigurationCanExecute()
        {
            // Save shares Load's rule exactly, so editing LoadConfigurationCanExecute also changes
            // when Save is enabled.
            return LoadConfigurationCanExecute();
        }

        private void CloseTile()
        {
            Logger.Write("[Track:UI Interaction.Remove device]", "RI");
            // Two requests go out in this order: first the pairing-list record, keyed by serial
            // number, then the device data model, keyed by serial number and id. Both use the
            // current SerialNumber; if it is null, null is sent in both.
            this.mediatorFacade.NotifyColleagues<RequestDeletePairingListRecordMessageBag>(
                    "RequestDeletePairingListRecordMessageBag",
                    new RequestDeletePairingListRecordMessageBag() { TargetDeviceSerialNumber = this.SerialNumber });
            this.mediatorFacade.NotifyColleagues<RequestDeviceDataModelDeleteMessageBag>("RequestDeviceDataModelDeleteMessageBag", new RequestDeviceDataModelDeleteMessageBag()
            {
                SerialNumber = this.SerialNumber,
                Id = this.id
            });
        }        

        private void ShowSettingsTabClick()
        {            
            Logger.Write("[Track:UI Interaction.Open device settings]", "RI");
            this.mediatorFacade.NotifyColleagues<RequestSettingReadMessageBag>(
                "RequestSettingReadMessageBag",
                new RequestSettingReadMessageBag() { Id = id, ReportEndUserError = true });
            // Toggled, not set, so the same command switches to the settings tab and back again. A
            // read request with ReportEndUserError true goes out on every click, in both
            // directions, and it is sent before the tab changes.
            IsHomeTab = !IsHomeTab;
        }

        private void AudioLinkClick()
        {
            Logger.Write("[Track:UI Interaction.Toggle audio link]", "RI");
            // Sends the inverse of the current AudioLink value. The property itself is not changed
            // here and only moves when the device layer sets it, so two clicks before that update
            // send the same value twice.
            this.mediatorFacade.NotifyColleagues<RequestSetAudiolinkMessageBag>(
                "RequestSetAudiolinkMessageBag",
                new RequestSetAudiolinkMessageBag() { Id = id, Audiolink = !AudioLink });
        }

        private void CommunicationLinkClick()
        {
            Logger.Write("[Track:UI Interaction.Toggle communication link]", "RI");
            // Same rule as the audio link: the request carries !CommunicationLink, and the
            // property changes only when the device layer reports back.
            this.mediatorFacade.NotifyColleagues<RequestSetCommunicationlinkMessageBag>(
                "RequestSetCommunicationlinkMessageBag",
                new RequestSetCommunicationlinkMessageBag() { Id = id, Communicationlink = !CommunicationLink });            
        }

        private void BluetoothStartPairingClick()
        {
            Logger.Write("[Track:UI Interaction.Bluetooth start pairing]", "RI");
            this.mediatorFacade.NotifyColleagues<RequestEnterPairingModeMessageBag>(
                "RequestEnterPairingModeMessageBag",
                new RequestEnterPairingModeMessageBag() { Id = id });
        }

        private void BluetoothClearPairingListAndResetDeviceClick()
        {
            // Each step runs only if the firmware supports it. With both supported, the pairing
            // list is cleared before the settings reset; with neither, the command does nothing.
            // Unlike most actions here, this one writes no tracking log entry.
            if (SupportsClearPairingList)
            {
                this.mediatorFacade.NotifyColleagues<RequestClearParingListMessageBag>(
                    "RequestClearParingListMessageBag",
                    new RequestClearParingListMessageBag() { Id = id });
            }

            if (SupportsResetSettingsToDefaultValues)
            {
                this.mediatorFacade.NotifyColleagues<RequestSettingsResetMessageBag>(
                    "RequestSettingsResetMessageBag",
                    new RequestSettingsResetMessageBag() { Id = id });
            }
        }

        private void BluetoothConnectClick()
        {
            Logger.Write("[Track:UI Interaction.Bluetooth connect]", "RI");
            this.mediatorFacade.NotifyColleagues<RequestBluetoothConnectMessageBag>(
                "RequestBluetoothConnectMessageBag",
                new RequestBluetoothConnectMessageBag() { Id = id });
        }

        private void BluetoothDisconnectClick()
        {
            Logger.Write("[Track:UI Interaction.Bluetooth disconnect]", "RI");
            this.mediatorFacade.NotifyColleagues<RequestBluetoothDisconnectMessageBag>(
                "RequestBluetoothDisconnectMessageBag",
                new RequestBluetoothDisconnectMessageBag() { Id = id });
        }

        /// <summary>
        /// UI UserControl event to Toggle Auto Pairing
        /// </summary>
        private void AutoPairingClick()
        {            
            // Same toggle rule: the request carries !AutoPairing, and AutoPairing itself is left
            // for the device layer to update. No tracking log entry is written for this action.
            this.mediatorFacade.NotifyColleagues<RequestSetAutoPairingMessageBag>(
                "RequestSetAutoPairingMessageBag",
                new RequestSetAutoPairingMessageBag() { Id = id, AutoPairing = !AutoPairing });
        }

        /// <summary>
        /// UI UserControl event to spawn Windows Sound Control Panel
        /// </summary>
        private void LaunchWindowsSoundClick()
        {
            Logger.Write("[Track:UI Interaction.Launch Windows sound control panel]", "RI");
            // The tool to open is chosen by this exact string. CallManagerClick uses the same
            // message type with a different string.
            this.mediatorFacade.NotifyColleagues<RequestLaunchAppMessageBag>(
                "RequestLaunchAppMessageBag",
                new RequestLaunchAppMessageBag() { Id = id, App = "Windows Sound Control Panel" });
        }

        /// <summary>
        /// UI UserControl event to spawn CallManager app
        /// </summary>
        private void CallManagerClick()
        {
            Logger.Write("[Track:UI Interaction.Launch call manager]", "RI");
            this.mediatorFacade.NotifyColleagues<RequestLaunchAppMessageBag>(
                "RequestLaunchAppMessageBag",
                new RequestLaunchAppMessageBag() { Id = id, App = "Call Manager" });
        }

        /// <summary>
        /// UI UserControl event to Reset Password
        /// </summary>
        private void ResetPasswordClick()
        {
            this.mediatorFacade.NotifyColleagues<RequestResetPasswordMessageBag>(
                "RequestResetPasswordMessageBag",
                new RequestResetPasswordMessageBag() { Id = id });
        }

        /// <summary>
        /// UI UserControl event to Update Device
        /// </summary>
        private void UpdatesClick()
        {
            Logger.Write("[Track:UI Interaction.Open Updates page from device view]", "RI");
            // "Navigating" is the message content and "NavigateToUpdatesView" is the token. Only
            // recipients registered for string messages with that token receive it.
            Messenger.Default.Send<string>("Navigating", "NavigateToUpdatesView");
        }

        /// <summary>
        /// UI UserControl Event to show BLE Enabler settings
        /// </summary>
        private void ShowEnablerSettingsClick()
        {
            ShowEnablerSettings = true;
        }

        /// <summary>
        /// UI UserControl Event to hide BLE Enabler settings
        /// </summary>
        private void HideEnablerSettingsClick()
        {
            ShowEnablerSettings = false;
        }

        private void CancelSettingsCmdClick()
        {
            // HasValidationErrors is recomputed here on each click, so the choice reflects the
            // settings as they are at that moment.
            if (HasUnwrittenSettings && !HasValidationErrors)
            {
                // Pending edits that pass validation are not dropped here; the messenger is asked
                // for the dialog with token "ShowApplySettingsDialog". After that, this tile
                // writes or discards only when an int message "ApplySettings" or
                // "ExitSettingsNoApply" arrives carrying its Id.
                Messenger.Default.Send<string>("ShowApplySettingsDialog", "ShowApplySettingsDialog");
            }
            else
            {
                // Reached when nothing is unwritten, or when the edits have validation errors and
                // so cannot be written. In either case they are discarded without asking.
                CancelSettings();
            }
        }

        /// <summary>
        /// Discards unwritten settings by re-reading them from the device
        /// and returns to the home tab
        /// </summary>
        private void CancelSettings()
        {
            // Re-reading from the device overwrites the edited values, and that is how unwritten
            // changes are discarded. ReportEndUserError is false, so a failing read during cancel
            // shows no error, unlike a read started from the settings tab command.
            this.mediatorFacade.NotifyColleagues<RequestSettingReadMessageBag>(
                "RequestSettingReadMessageBag",
                new RequestSettingReadMessageBag() { Id = id, ReportEndUserError = false });
            // Assigned rather than toggled, so cancel always ends on the home tab, whichever tab
            // was showing.
            IsHomeTab = true;
        }

        private void WriteSettingsCmdClick()
        {
            WriteSettings();
        }

        private bool WriteSettingsCmdClickCanExecute()
        {
            // Writing stays disabled while any setting has a validation error, even if other
            // settings are unwritten; otherwise it follows HasUnwrittenSettings.
            // HasValidationErrors raises no change notification, so the button state updates only
            // when CanExecute is re-queried.
            if (HasValidationErrors)
                return false;

            return HasUnwrittenSettings;
        }
        
        /// <summary>
        /// The UI user control write settings event.
        /// </summary>
        private void WriteSettings()
        {
            Logger.Write("[Track:UI Interaction.Apply device settings]", "RI");
            // Reached from WriteSettingsCmd and from the "ApplySettings" message. Only the command
            // path is gated by WriteSettingsCmdClickCanExecute. The message path sends the write
            // request without consulting HasValidationErrors or HasUnwrittenSettings.
            this.mediatorFacade.NotifyColleagues<RequestSettingWriteMessageBag>(
                "RequestSettingWriteMessageBag",
                new RequestSettingWriteMessageBag() { Id = id });
        }

        /// <summary>
        /// UI event to reset settings to default values
        /// </summary>
        private void ResetSettingsToDefaultValuesCmdClick()
        {
            Logger.Write("[Track:UI Interaction.Restore default settings]", "RI");
            this.mediatorFacade.NotifyColleagues<RequestSettingsResetMessageBag>(
                "RequestSettingsResetMessageBag",
                new RequestSettingsResetMessageBag() { Id = id });
        }

        /// <summary>
        /// Event handler for end-user error reports from the Model/Driver layer.
        /// </summary>
        /// <param name="messageBag"></param>
        [MediatorMessageSink("ReportEndUserErrorMessageBag")]
        private void ReportEndUserErrorHandler(ReportEndUserErrorMessageBag messageBag)
        {
            if(messageBag.Id != Id)
            {
                // Message is intended for a different device instance than this one
                // because Mediator service delivers the message to all registered objects
                // from DeviceModel layer.
                return;
            }

            // The error report may arrive on a non-UI thread, so the dialog request is posted to
            // the context captured in the constructor. The bag travels as the Post state rather
            // than as a captured variable, and the callback casts it back.
            operation.Post((post) =>
            {
                ReportEndUserErrorMessageBag bag = post as ReportEndUserErrorMessageBag;

                // messageBag was already dereferenced by the id check, so the state passed below
                // is never null. This guard only matters if a different state object is ever
                // posted.
                if (null == bag)
                {
                    return;
                }

                // Report the error to the UI Layer messaging service, which shows
                // an error dialog.
                Messenger.Default.Send<HomeUserControlViewModel.ErrorMessageRequest>(
                    new HomeUserControlViewModel.ErrorMessageRequest(bag.Error.Title, bag.Error.Description, HomeUserControlViewModel.ErrorMessageRequest.SeverityLevel.Critical), "ShowErrorMessage");
            }, messageBag);            
        }

        public override void OnNavigatedTo()
        {
            // Both lines flip BatteryLow, so after the second one the value is the same as it was
            // on entry. Only the setter's side effects remain, and they run twice. Removing one
            // line would leave the battery shown in the opposite state, so keep the pair together.
            this.BatteryStatus.BatteryLow = !this.BatteryStatus.BatteryLow;
            this.BatteryStatus.BatteryLow = !this.BatteryStatus.BatteryLow;
        }

        public override void OnNavigatedFrom()
        {
        }

        #endregion
        
    }
}
