/*
 * Backs the tile for one Bluetooth adapter. It holds the adapter's identity and capability flags
 * for binding, turns user commands into mediator requests carrying this instance's hash code and
 * the adapter serial number, and collects scan results reported back through the mediator. The
 * constructor registers the instance so the methods marked MediatorMessageSink receive messages.
 * Cleanup unregisters it and cleans up every child in PairingList and SearchResults. Scan results
 * are merged by Bluetooth address on the UI thread, so a device reported twice updates one row
 * instead of adding a second. Error reports are shown only when their Id equals this instance's
 * hash code, the same value its requests carry as Id.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Application.Locator;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.Menu
{
    /// <summary>
    /// View model for one adapter tile; PairingList items are BluetoothDeviceViewModel instances,
    /// and StartSearch can stop a connection attempt on the selected one.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class BleEnablerViewModel : ViewModelBase
    {
        #region General

        #region Variables

        /// <summary>
        /// Used for registration in the constructor and for every outgoing request; Cleanup must
        /// unregister through the same instance.
        /// </summary>
        private readonly IMediatorFacade mediatorFacade;
        /// <summary>
        /// Supplies the SearchResultViewModel objects used for newly reported scan results.
        /// </summary>
        private readonly IViewModelLocator locator;

        /// <summary>
        /// Adapter serial number; it is sent with every request and copied into each search result
        /// as ParentSerialNumber, so it should be set before any command runs.
        /// </summary>
        private string serialNumber;
        private string productName;
        private string firmwareVersion;
        private int productId;
        private bool hasPairingList;
        private bool supportsClearPairingList;
        private bool canClearPairingList;
        private string connectToolTip;
        private string disconnectToolTip;
        private bool hasSearchResults;
        private bool isOffLine;

        private bool isSearching;
        private bool canStartSearch;
        private bool showSearchResults;
        private bool showSettings;

        private int selectedDeleteListIndex;

        private BluetoothDeviceViewModel selectedPairingListDevice;

        private bool supportsAutoPairing;
        private bool canSetAutoPairing;
        private bool autoPairing;

        private bool supportsResetSettingsToDefaultValues;

        #endregion

        #region Properties

        /// <summary>
        /// Each bindable property below follows the same guard: the field is written and
        /// PropertyChanged raised only when the new value differs, so assigning the current value
        /// again triggers no binding update.
        /// </summary>
        public string SerialNumber
        {
            get { return serialNumber; }
            set
            {
                if (serialNumber != value)
                {
                    serialNumber = value;
                    RaisePropertyChanged("SerialNumber");
                }
            }
        }

        public string ProductName
        {
            get { return productName; }
            set
            {
                if (productName != value)
                {
                    productName = value;
                    RaisePropertyChanged("ProductName");
                }
            }
        }

        public string FirmwareVersion
        {
            get { return firmwareVersion; }
            set
            {
                if (firmwareVersion != value)
                {
                    firmwareVersion = value;
                    RaisePropertyChanged("FirmwareVersion");
                }
            }
        }

        public int ProductId
        {
            get { return productId; }
            set
            {
                if (productId != value)
                {
                    productId = value;
                    RaisePropertyChanged("ProductId");
                }
            }
        }

        /// <summary>
        /// Created in the constructor; the setter stays public, and Cleanup iterates whatever
        /// collection is assigned at that time.
        /// </summary>
        public ObservableCollection<BluetoothDeviceViewModel> PairingList { get; set; }

        public bool HasPairingList
        {
            get { return hasPairingList; }
            set
            {
                if (hasPairingList != value)
                {
                    hasPairingList = value;
                    RaisePropertyChanged("HasPairingList");
                }
            }
        }

        /// <summary>
        /// When true, the reset command sends a clear-pairing-list request; CanClearPairingList is
        /// a separate flag and is not read here.
        /// </summary>
        public bool SupportsClearPairingList
        {
            get { return supportsClearPairingList; }
            set
            {
                if (supportsClearPairingList != value)
                {
                    supportsClearPairingList = value;
                    RaisePropertyChanged("SupportsClearPairingList");
                }
            }
        }

        public bool CanClearPairingList
        {
            get { return canClearPairingList; }
            set
            {
                if (canClearPairingList != value)
                {
                    canClearPairingList = value;
                    RaisePropertyChanged("CanClearPairingList");
                }
            }
        }

        /// <summary>
        /// Fixed text with no backing field, so it never needs a change notification.
        /// </summary>
        public string SearchToolTip
        {
            get
            {
                return
                    "Search now for any available Fenlario Bluetooth devices. Ensure the Bluetooth device is switched on, within range and ready to connect. Refer to the device manual if needed.";
            }
        }

        public string ConnectToolTip
        {
            get { return connectToolTip; }
            set
            {
                if (connectToolTip != value)
                {
                    connectToolTip = value;
                    RaisePropertyChanged("ConnectToolTip");
                }
            }
        }

        public string DisconnectToolTip
        {
            get { return disconnectToolTip; }
            set
            {
                if (disconnectToolTip != value)
                {
                    disconnectToolTip = value;
                    RaisePropertyChanged("DisconnectToolTip");
                }
            }
        }

        /// <summary>
        /// Filled only by the scan-result handler and emptied by StartSearch; both run on the UI
        /// thread, which a bound ObservableCollection requires.
        /// </summary>
        public ObservableCollection<SearchResultViewModel> SearchResults { get; set; }

        /// <summary>
        /// Kept in step with SearchResults: StartSearch sets it false after clearing, and the
        /// scan-result handler sets it to Count &gt; 0 after each report.
        /// </summary>
        public bool HasSearchResults
        {
            get { return hasSearchResults; }
            set
            {
                if (hasSearchResults != value)
                {
                    hasSearchResults = value;
                    RaisePropertyChanged("HasSearchResults");
                }
            }
        }

        public bool FirstTimeConnected { get; set; }

        public bool IsOffLine
        {
            get { return isOffLine; }
            set
            {
                if (isOffLine != value)
                {
                    isOffLine = value;
                    RaisePropertyChanged("IsOffLine");
                }
            }
        }

        public bool IsSearching
        {
            get { return isSearching; }
            set
            {
                if (isSearching != value)
                {
                    isSearching = value;
                    RaisePropertyChanged("IsSearching");
                }
            }
        }

        public bool CanStartSearch
        {
            get { return canStartSearch; }
            set
            {
                if (canStartSearch != value)
                {
                    canStartSearch = value;
                    RaisePropertyChanged("CanStartSearch");
                }
            }
        }

        public bool ShowSearchResults
        {
            get { return showSearchResults; }
            set
            {
                if (showSearchResults != value)
                {
                    showSearchResults = value;
                    RaisePropertyChanged("ShowSearchResults");
                }
            }
        }

        public bool ShowSettings
        {
            get { return showSettings; }
            set
            {
                if (showSettings != value)
                {
                    showSettings = value;
                    RaisePropertyChanged("ShowSettings");
                }
            }
        }

        public int SelectedDeleteListIndex
        {
            get { return selectedDeleteListIndex; }
            set
            {
                if (selectedDeleteListIndex != value)
                {
                    selectedDeleteListIndex = value;
                    RaisePropertyChanged("SelectedDeleteListIndex");
                }
            }
        }

        public BluetoothDeviceViewModel SelectedPairingListDevice
        {
            get { return selectedPairingListDevice; }
            set
            {
                if (selectedPairingListDevice != value)
                {
                    selectedPairingListDevice = value;
                    RaisePropertyChanged("SelectedPairingListDevice");
                }
            }
        }

        public bool SupportsAutoPairing
        {
            get { return supportsAutoPairing; }
            set
            {
                if (supportsAutoPairing != value)
                {
                    supportsAutoPairing = value;
                    RaisePropertyChanged("SupportsAutoPairing");
                }
            }
        }

        public bool CanSetAutoPairing
        {
            get { return canSetAutoPairing; }
            set
            {
                if (canSetAutoPairing != value)
                {
                    canSetAutoPairing = value;
                    RaisePropertyChanged("CanSetAutoPairing");
                }
            }
        }

        /// <summary>
        /// AutoPairingClick sends the inverse of this value but does not change it, so the shown
        /// state changes only when the property is assigned from outside this class.
        /// </summary>
        public bool AutoPairing
        {
            get { return autoPairing; }
            set
            {
                if (autoPairing != value)
                {
                    autoPairing = value;
                    RaisePropertyChanged("AutoPairing");
                }
            }
        }

        /// <summary>
        /// When true, the reset command also sends a settings-reset request; both flags false means
        /// the command only logs.
        /// </summary>
        public bool SupportsResetSettingsToDefaultValues
        {
            get { return supportsResetSettingsToDefaultValues; }
            set
            {
                if (supportsResetSettingsToDefaultValues != value)
                {
                    supportsResetSettingsToDefaultValues = value;
                    RaisePropertyChanged("SupportsResetSettingsToDefaultValues");
                }
            }
        }

        #endregion

        #endregion


        #region ctor and Cleanup

        /// <summary>
        /// Registration happens before the collections are created; both collections exist once the
        /// constructor returns, and Cleanup and the handlers use them without null checks.
        /// </summary>
        public BleEnablerViewModel(IMediatorFacade mediatorFacade, IViewModelLocator locator)
        {
            this.mediatorFacade = mediatorFacade;
            this.locator = locator;

            mediatorFacade.Register(this);

            PairingList = new ObservableCollection<BluetoothDeviceViewModel>();
            SearchResults = new ObservableCollection<SearchResultViewModel>();
        }

        /// <summary>
        /// Unregisters first so no further mediator message reaches this instance, then cleans up
        /// each child so their timers and registrations are released. The collections themselves
        /// are not cleared.
        /// </summary>
        public override void Cleanup()
        {
            mediatorFacade.Unregister(this);

            foreach (var pairingListDevice in PairingList)
            {
                pairingListDevice.Cleanup();
            }
            foreach (var searchResult in SearchResults)
            {
                searchResult.Cleanup();
            }
        }

        #endregion

        #region Commands

        #region Variables

        private ICommand startSearchCmd;
        private ICommand stopSearchCmd;
        private ICommand closeTileCmd;
        private ICommand bluetoothClearPairingListAndResetDeviceCmd;
        private ICommand autoPairingCmd;
        private ICommand showSettingsCmd;
        private ICommand hideSettingsCmd;

        #endregion

        #region Properties

        /// <summary>
        /// Each command is created on first read and the same instance is returned afterwards, so
        /// bindings never see a new object.
        /// </summary>
        public ICommand StartSearchCmd
        {
            get { return startSearchCmd ?? (startSearchCmd = new RelayCommand(StartSearch)); }
        }

        public ICommand StopSearchCmd
        {
            get { return stopSearchCmd ?? (stopSearchCmd = new RelayCommand(StopSearch)); }
        }

        public ICommand CloseTileCmd
        {
            get { return closeTileCmd ?? (closeTileCmd = new RelayCommand(CloseTile)); }
        }

        public ICommand BluetoothClearPairingListAndResetDeviceCmd
        {
            get
            {
                return bluetoothClearPairingListAndResetDeviceCmd ??
                       (bluetoothClearPairingListAndResetDeviceCmd = new RelayCommand(BluetoothClearPairingListAndResetDeviceClick));
            }
        }

        public ICommand AutoPairingCmd
        {
            get { return autoPairingCmd ?? (autoPairingCmd = new RelayCommand(AutoPairingClick)); }
        }

        public ICommand ShowSettingsCmd
        {
            get { return showSettingsCmd ?? (showSettingsCmd = new RelayCommand(ShowSettingsClick)); }
        }

        public ICommand HideSettingsCmd
        {
            get { return hideSettingsCmd ?? (hideSettingsCmd = new RelayCommand(HideSettingsClick)); }
        }

        #endregion

        /// <summary>
        /// Starts a fresh scan: old results are dropped before the request goes out, so every row
        /// shown afterwards comes from the new scan.
        /// </summary>
        private void StartSearch()
        {
            Logger.Write("[Track:UI Interaction.Start search]", "RI");

            SearchResults.Clear();
            HasSearchResults = false;

            // A pending connection on the selected pairing-list device is cancelled first;
            // StopConnecting stops its 20-second timer and clears IsConnecting. With no selection,
            // or one not connecting, nothing is stopped.
            if (SelectedPairingListDevice != null && SelectedPairingListDevice.IsConnecting)
            {
                SelectedPairingListDevice.StopConnecting();
            }

            // Id is this instance's hash code, which lets ReportEndUserErrorHandler recognise
            // errors caused by this request; the serial number picks the adapter that should scan.
            mediatorFacade.NotifyColleagues("RequestStartSearchMessageBag", new RequestStartSearchMessageBag
                                                                                     {
                                                                                         Id = GetHashCode(),
                                                                                         BleDongleSerialNumber =
                                                                                             SerialNumber
                                                                                     });
        }

        /// <summary>
        /// Only sends the request; the current results and HasSearchResults stay as they are.
        /// </summary>
        private void StopSearch()
        {
            Logger.Write("[Track:UI Interaction.Stop search]", "RI");

            mediatorFacade.NotifyColleagues("RequestStopSearchMessageBag", new RequestStopSearchMessageBag {Id = GetHashCode(), BleDongleSerialNumber = SerialNumber});
        }

        /// <summary>
        /// Requests removal of the device data model for this serial number; this method does not
        /// clean up the view model itself.
        /// </summary>
        private void CloseTile()
        {
            Logger.Write("[Track:UI Interaction.Remove device]", "RI");

            mediatorFacade.NotifyColleagues("RequestDeviceDataModelDeleteMessageBag",
                                            new RequestDeviceDataModelDeleteMessageBag { Id = GetHashCode(), SerialNumber = SerialNumber });
        }

        /// <summary>
        /// Sends up to two independent requests depending on the two capability flags: both, one,
        /// or none when neither is supported.
        /// </summary>
        private void BluetoothClearPairingListAndResetDeviceClick()
        {
            Logger.Write("[Track:UI Interaction.Reset dongle]", "RI");

            if (SupportsClearPairingList)
            {
                mediatorFacade.NotifyColleagues("RequestClearParingListMessageBag", new RequestClearParingListMessageBag {Id = GetHashCode(), SerialNumber = SerialNumber});
            }
            if (SupportsResetSettingsToDefaultValues)
            {
                mediatorFacade.NotifyColleagues("RequestSettingsResetMessageBag", new RequestSettingsResetMessageBag {Id = GetHashCode(), SerialNumber = SerialNumber});
            }
        }

        /// <summary>
        /// Requests the opposite of the current AutoPairing value; for example, with AutoPairing
        /// false the message carries true.
        /// </summary>
        private void AutoPairingClick()
        {
            Logger.Write("[Track:UI Interaction.Auto pairing]", "RI");

            mediatorFacade.NotifyColleagues("RequestSetAutoPairingMessageBag",
                                            new RequestSetAutoPairingMessageBag
                                                {Id = GetHashCode(), SerialNumber = SerialNumber, AutoPairing = !AutoPairing});
        }

        /// <summary>
        /// Only toggles the view state; no message is sent.
        /// </summary>
        private void ShowSettingsClick()
        {
            Logger.Write("[Track:UI Interaction.Show dongle settings]", "RI");
            ShowSettings = true;
        }

        private void HideSettingsClick()
        {
            Logger.Write("[Track:UI Interaction.Hide dongle settings]", "RI");
            ShowSettings = false;
        }

        #endregion

        #region Mediator methods

        /// <summary>
        /// Several view models can receive the same error message; the Id check keeps this one to
        /// errors that carry its own hash code.
        /// </summary>
        [MediatorMessageSink("ReportEndUserErrorMessageBag")]
        private void ReportEndUserErrorHandler(ReportEndUserErrorMessageBag messageBag)
        {
            if (messageBag.Id != GetHashCode())
            {
                return;
            }
            // The error dialog request is sent through the MVVM Light messenger on the UI thread
            // with the "ShowErrorMessage" token and always as Critical, whatever the reported
            // error.
            DispatcherHelper.CheckBeginInvokeOnUI(() => Messenger.Default.Send(
                new HomeUserControlViewModel.ErrorMessageRequest(messageBag.Error.Title,
                                                                 messageBag.Error.Description,
                                                                 HomeUserControlViewModel.ErrorMessageRequest.SeverityLevel.Critical),
                "ShowErrorMessage"));
        }

        /// <summary>
        /// Handles results from every scan; the message is not filtered by Id or adapter serial,
        /// and each result is stamped with this tile's serial number.
        /// </summary>
        [MediatorMessageSink("BluetoothDeviceScannerDeviceSearchResultMessageBag")]
        private void OnBluetoothDeviceScannerDeviceSearchResultMessageBag(
            BluetoothDeviceScannerDeviceSearchResultMessageBag messageBag)
        {
            // All work runs on the UI thread because it changes a bound collection and properties.
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                                                      {
                                                          bool isNewSearchResult = false;

                                                          // Matches by Bluetooth address: if "A" is already
                                                          // listed and reported again, the existing row is
                                                          // updated in place, and Count stays the same.
                                                          var searchResult =
                                                              SearchResults.FirstOrDefault(s => s.BluetoothAddress == messageBag.DeviceSearchInfo.BluetoothAddress);
                                                          if (searchResult == null)
                                                          {
                                                              searchResult = locator.SearchResultViewModel;
                                                              isNewSearchResult = true;
                                                          }

                                                          searchResult.BluetoothAddress = messageBag.DeviceSearchInfo.BluetoothAddress;
                                                          // A null or empty name is shown as "Unknown device",
                                                          // and the tooltip below is built from that resolved
                                                          // name.
                                                          searchResult.BluetoothName = string.IsNullOrEmpty(messageBag.DeviceSearchInfo.BluetoothName)
                                                                                           ? "Unknown device"
                                                                                           : messageBag.DeviceSearchInfo.BluetoothName;
                                                          searchResult.PairConnectToolTip = String.Format("Connect {0} to your Fenlario Bluetooth adapter",
                                                                                                          searchResult.BluetoothName);
                                                          // Records which adapter found the device so that a
                                                          // later pairing or connect request from the result
                                                          // can target it.
                                                          searchResult.ParentSerialNumber = SerialNumber;
                                                          searchResult.IsPaired = messageBag.IsPaired;

                                                          // Only an object that was not found in the list is
                                                          // added; an updated existing row is already in the
                                                          // collection.
                                                          if (isNewSearchResult) {SearchResults.Add(searchResult);}

                                                          // Recomputed after every report, so it becomes true
                                                          // on the first result.
                                                          HasSearchResults = SearchResults.Count > 0;
                                                      });
        }

        #endregion
    }
}
