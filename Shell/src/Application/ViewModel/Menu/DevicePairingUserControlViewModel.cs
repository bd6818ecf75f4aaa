/*
 * Keeps the Bluetooth page's two tile lists in step with mediator messages. Device data model
 * messages create or update classic enabler tiles in Enablers, and dongle info messages create,
 * refresh or remove tiles in BleEnablers. Each handler switches to the UI context, with
 * operation.Post or DispatcherHelper, and takes lockObject, so the timer tick, the navigation
 * methods and the handlers never touch the collections at the same time. OnNavigatedTo starts a
 * one-second timer that sets IsInitialized and requests fresh device and dongle data;
 * OnNavigatedFrom unregisters from the mediator and clears all tiles. ShowIntroText is recomputed
 * after each change and is true only while both lists are empty.
 */
namespace Shell.Application.ViewModel.Menu
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Windows.Threading;
    using BluetoothLowEnergyDongleFeatureInterface.Types;
    using GalaSoft.MvvmLight.Threading;
    using Shell.Application.Locator;
    using Shell.Domain.DataTransferObjects;
    using Shell.Foundation.Win32Service;
    using Shell.Technical_Services.Messaging;

    /// <summary>
    /// DevicePairing View Model
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class DevicePairingUserControlViewModel : ContentViewModel
    {
        /// <summary>
        /// The view models dictionary
        /// </summary>
        private readonly Dictionary<object, DeviceCentricTileViewModel> viewModelsDictionary;

        /// <summary>
        /// The operation
        /// </summary>
        private readonly AsyncOperation operation;

        /// <summary>
        /// The win32Service
        /// </summary>
        private readonly IWin32Service win32Service;

        /// <summary>
        /// The mediatorFacade
        /// </summary>
        private readonly IMediatorFacade mediatorFacade;

        /// <summary>
        /// The viewmodel locator
        /// </summary>
        private readonly IViewModelLocator locator;

        /// <summary>
        /// The thread lock
        /// </summary>
        private object lockObject;

        /// <summary>
        /// Timer for initializing device control view
        /// </summary>
        private DispatcherTimer initializeTimer;

        /// <summary>
        /// The title
        /// </summary>
        private string title;

        /// <summary>
        /// The device control view is initialized
        /// </summary>
        private bool isInitialized;

        /// <summary>
        /// Indicates if intro text should be shown
        /// </summary>
        private bool showIntroText;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="DevicePairingUserControlViewModel"/> class.
        /// </summary>
        /// <param name="win32Service">The win32Service.</param>
        /// <param name="mediatorFacade">The mediatorFacade.</param>
        /// <param name="locator">The viewmodel locator.</param>
        public DevicePairingUserControlViewModel(IWin32Service win32Service, IMediatorFacade mediatorFacade, IViewModelLocator locator)
        {
            // One lock shared by both message handlers, the timer tick and both navigation
            // methods; every change to the tile collections and the dictionary happens inside it.
            lockObject = new object();
            this.win32Service = win32Service;
            this.mediatorFacade = mediatorFacade;
            this.locator = locator;
            title = "Bluetooth";

            // The timer is started in OnNavigatedTo and stops itself on its first tick, so
            // IsInitialized turns true about one second after each navigation to the page.
            this.initializeTimer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 1) };
            this.initializeTimer.Tick += this.OnInitializeTimerTick;
            
            // CreateOperation captures the SynchronizationContext current at construction; the
            // Post calls in the device handlers run their callbacks on that context, so building
            // the view model on the UI thread sends those callbacks to the dispatcher.
            this.operation = AsyncOperationManager.CreateOperation(null);
            // Keyed by DeviceDataModel.Id and filled only with the classic enabler tiles created
            // below, so a repeated Id updates its tile instead of adding a duplicate.
            this.viewModelsDictionary = new Dictionary<object, DeviceCentricTileViewModel>();
            Enablers = new ObservableCollection<DeviceCentricTileViewModel>();
            BleEnablers = new ObservableCollection<BleEnablerViewModel>();

            // Both lists start empty, so the intro text shows until the first tile arrives.
            ShowIntroText = true;

            // Registration lets the mediator deliver the messages the handlers below are marked
            // for; OnNavigatedFrom undoes it.
            this.mediatorFacade.Register(this);
        }

        /// <summary>
        /// Gets the enablers.
        /// </summary>
        public ObservableCollection<DeviceCentricTileViewModel> Enablers
        {
            get; 
            set;
        }

        /// <summary>
        /// Gets or sets the typed enablers.
        /// </summary>
        public ObservableCollection<BleEnablerViewModel> BleEnablers
        {
            get; 
            set;
        }

        /// <summary>
        /// Gets or sets the title.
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
        /// Gets the true if if the control has been initialized
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return isInitialized;
            }

            set
            {
                // Unlike Title, this setter raises PropertyChanged on every assignment, even when
                // the value does not change.
                isInitialized = value;
                this.RaisePropertyChanged("IsInitialized");
            }
        }

        /// <summary>
        /// Gets the true if if the control has been initialized
        /// </summary>
        public bool ShowIntroText
        {
            get
            {
                return showIntroText;
            }

            set
            {
                showIntroText = value;
                this.RaisePropertyChanged("ShowIntroText");
            }
        }

        /// <summary>
        /// Create Device DataModel Message handler
        /// </summary>
        /// <param name="createOrUpdateDeviceDataModelMessageBag">The create or update device DataModel message bag.</param>
        [MediatorMessageSink("CreateOrUpdateDeviceDataModelMessageBag")]
        private void CreateOrUpdateDeviceDataModelHandler(CreateOrUpdateDeviceDataModelMessageBag createOrUpdateDeviceDataModelMessageBag)
        {
            // The message bag travels as the Post state and is cast back inside the callback; a
            // bag of another type makes the callback return without doing anything.
            operation.Post(post =>
                {
                    lock (lockObject)
                    {
                        var messageBag = post as CreateOrUpdateDeviceDataModelMessageBag;
                        if (messageBag == null)
                        {
                            return;
                        }

                        // A known Id is updated whatever its enabler flags now say; the flags are
                        // checked only when a tile is first created.
                        if (viewModelsDictionary.ContainsKey(messageBag.DeviceDataModel.Id))
                        {
                            DeviceCentricTileViewModelBuilder.UpdateDeviceCentricTileViewModel(messageBag.DeviceDataModel, viewModelsDictionary[messageBag.DeviceDataModel.Id], mediatorFacade);
                        }
                        else if (messageBag.DeviceDataModel.IsEnabler && !messageBag.DeviceDataModel.IsBleEnabler)
                        {
                            // Only enablers that are not BLE enablers get a tile here, and any
                            // other device model is ignored. For example, an Id not yet in the
                            // dictionary with IsEnabler true and IsBleEnabler false is built,
                            // added to Enablers and recorded under that Id.
                            var viewmodel = DeviceCentricTileViewModelBuilder.CreateDeviceCentricTileViewModel(messageBag.DeviceDataModel, win32Service, mediatorFacade);
                            Enablers.Add(viewmodel);
                            // Just after an Add, Enablers is never empty, so this always sets the
                            // flag to false.
                            ShowIntroText = Enablers.Count == 0 && BleEnablers.Count == 0;
                            viewModelsDictionary[messageBag.DeviceDataModel.Id] = viewmodel;
                        }
                    }
                }, 
                createOrUpdateDeviceDataModelMessageBag);
        }

        /// <summary>
        /// Delete Device DataModel message handler.
        /// </summary>
        /// <param name="deleteDeviceDataModelMessageBag">The delete device DataModel message bag.</param>
        [MediatorMessageSink("DeleteDeviceDataModelMessageBag")]
        private void DeleteDeviceDataModelHandler(DeleteDeviceDataModelMessageBag deleteDeviceDataModelMessageBag)
        {
            operation.Post(post =>
            {
                lock (lockObject)
                {
                    var messageBag = post as DeleteDeviceDataModelMessageBag;

                    if (messageBag == null)
                    {
                        return;
                    }

                    // An unknown Id is ignored, and in that case no update request is sent.
                    if (!this.viewModelsDictionary.ContainsKey(messageBag.Id))
                    {
                        return;
                    }

                    var deleteViewmodel = this.viewModelsDictionary[messageBag.Id];

                    this.viewModelsDictionary.Remove(messageBag.Id);
                    if (this.Enablers.Contains(deleteViewmodel))
                    {
                        this.Enablers.Remove(deleteViewmodel);
                    }

                    ShowIntroText = Enablers.Count == 0 && BleEnablers.Count == 0;

                    // After a removal, the handler asks colleagues for fresh device data, which
                    // can bring new tiles back in through CreateOrUpdateDeviceDataModelHandler.
                    this.mediatorFacade.NotifyColleagues("RequestDeviceDataModelUpdateMessageBag", new RequestDeviceDataModelUpdateMessageBag());
                }
            },
            deleteDeviceDataModelMessageBag);
        }

        /// <summary>
        /// Request BLE dongle information using mediator messaging 
        /// </summary>
        /// <param name="messageBag">The message bag containing ble dongle information</param>
        [MediatorMessageSink("UpdateBleDongleInfoMessageBag")]
        private void OnUpdateBleDongleInfoMessageBag(UpdateBleDongleInfoMessageBag messageBag)
        {
            // CheckBeginInvokeOnUI runs the action at once when called on the UI thread and
            // otherwise queues it on the dispatcher, so BleEnablers is only changed on the UI
            // thread.
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                    {
                        lock (this.lockObject)
                        {
                            // Each dongle in the message is matched to an existing tile by
                            // SerialNumber; a dongle with no match gets a tile from the locator,
                            // which joins BleEnablers only at the end of this iteration.
                            foreach (var bleDongleDataModel in messageBag.BleDongles)
                            {
                                bool add = false;
                                var bleEnablerViewModel = BleEnablers.FirstOrDefault(e => e.SerialNumber == bleDongleDataModel.SerialNumber);
                                if (bleEnablerViewModel == null)
                                {
                                    add = true;
                                    bleEnablerViewModel = this.locator.BleEnablerViewModel;                                    
                                }
                                
                                bleEnablerViewModel.SerialNumber = bleDongleDataModel.SerialNumber;
                                bleEnablerViewModel.ProductName = bleDongleDataModel.ProductName;
                                bleEnablerViewModel.FirmwareVersion = bleDongleDataModel.FirmwareVersion;
                                // True when the dongle reports at least one paired device, even
                                // one that is removed from PairingList below.
                                bleEnablerViewModel.HasPairingList = bleDongleDataModel.PairingList.Count > 0;
                                bleEnablerViewModel.IsOffLine = bleDongleDataModel.IsOffline;
                                bleEnablerViewModel.IsSearching = bleDongleDataModel.IsSearching;
                                bleEnablerViewModel.CanSetAutoPairing = bleDongleDataModel.CanSetAutoPairing;
                                bleEnablerViewModel.CanClearPairingList = bleDongleDataModel.CanClearPairingList;
                                bleEnablerViewModel.AutoPairing = bleDongleDataModel.AutoPairing;
                                // An offline dongle never offers these three features, whatever it
                                // reports; for example, IsOffline true with SupportsAutoPairing
                                // true gives false.
                                bleEnablerViewModel.SupportsAutoPairing = !bleDongleDataModel.IsOffline && bleDongleDataModel.SupportsAutoPairing;
                                bleEnablerViewModel.SupportsResetSettingsToDefaultValues = !bleDongleDataModel.IsOffline && bleDongleDataModel.SupportsResetSettingsToDefaultValues;
                                bleEnablerViewModel.SupportsClearPairingList = !bleDongleDataModel.IsOffline && bleDongleDataModel.SupportsClearPairingList;
                                // A search can start only when the dongle is not searching and
                                // none of the tile's current search results is connecting.
                                bleEnablerViewModel.CanStartSearch = !bleDongleDataModel.IsSearching && !bleEnablerViewModel.SearchResults.Any(s => s.IsConnecting);
                                bleEnablerViewModel.ConnectToolTip = string.Format("Connect the Fenlario device to {0}. Ensure the Fenlario device is switched on and within range.", bleDongleDataModel.ProductName);
                                bleEnablerViewModel.DisconnectToolTip = string.Format("Disconnect the Fenlario device from {0}.", bleDongleDataModel.ProductName);

                                foreach (var bluetoothDeviceInfo in bleDongleDataModel.PairingList)
                                {
                                    // A paired device is matched by BluetoothAddress; if it has no
                                    // match, a device view model comes from the locator and is
                                    // added below.
                                    var btDevice = bleEnablerViewModel.PairingList.FirstOrDefault(d => d.BluetoothAddress == bluetoothDeviceInfo.BluetoothAddress)
                                                   ?? this.locator.BluetoothDeviceViewModel;

                                    btDevice.BluetoothAddress = bluetoothDeviceInfo.BluetoothAddress;
                                    // An empty or null name falls back to the Bluetooth address,
                                    // so every list entry shows some text.
                                    btDevice.BluetoothName = string.IsNullOrEmpty(bluetoothDeviceInfo.BluetoothName) ? bluetoothDeviceInfo.BluetoothAddress : bluetoothDeviceInfo.BluetoothName;
                                    btDevice.IsConnected = bluetoothDeviceInfo.ConnectionInfo.ConnectionState == BluetoothConnectionState.Connected;

                                    // Entries reused from the list fail this check and are not
                                    // added twice; only entries from the locator are appended.
                                    if (bleEnablerViewModel.PairingList.All(d => d.BluetoothAddress != btDevice.BluetoothAddress))
                                    {
                                        bleEnablerViewModel.PairingList.Add(btDevice);
                                    }
                                }

                                // The ToList snapshot lets entries be removed while walking the
                                // list; an entry whose address is missing from the dongle's
                                // current pairing list is dropped.
                                foreach (var deleteBluetoothDeviceViewModel in bleEnablerViewModel.PairingList.Where(bluetoothDeviceViewModel => bleDongleDataModel.PairingList.All(d => d.BluetoothAddress != bluetoothDeviceViewModel.BluetoothAddress)).ToList())
                                {
                                    // Device has been deleted.
                                    bleEnablerViewModel.PairingList.Remove(deleteBluetoothDeviceViewModel);
                                }

                                // Update delete combobox
                                bleEnablerViewModel.SelectedDeleteListIndex = bleEnablerViewModel.PairingList.Count > 0 ? 0 : -1;

                                // If device is connected
                                var connectedDevice = bleDongleDataModel.PairingList.FirstOrDefault(d => d.ConnectionInfo.ConnectionState == BluetoothConnectionState.Connected);
                                // A connected device is always selected. Without one, the current
                                // selection is kept, and if there is none, the first entry is
                                // chosen, or null for an empty list.
                                if (connectedDevice != null)
                                {
                                    bleEnablerViewModel.SelectedPairingListDevice = bleEnablerViewModel.PairingList.FirstOrDefault(d => d.BluetoothAddress == connectedDevice.BluetoothAddress);
                                }
                                else if (bleEnablerViewModel.SelectedPairingListDevice == null)
                                {
                                    bleEnablerViewModel.SelectedPairingListDevice = bleEnablerViewModel.PairingList.Count > 0 ? bleEnablerViewModel.PairingList.First() : null;
                                }

                                // Search results are switched on only while the dongle searches
                                // with nothing connected; this handler never switches them off.
                                if (bleDongleDataModel.IsSearching && connectedDevice == null)
                                {
                                    bleEnablerViewModel.ShowSearchResults = true;
                                }

                                // Remove any existing search result that matches the connected device
                                if (connectedDevice != null)
                                {
                                    // Once a device is connected, its matching entry is taken out
                                    // of the search results so it does not show in both places.
                                    var searchResultHasConnecting = bleEnablerViewModel.SearchResults.FirstOrDefault(d => d.BluetoothAddress == connectedDevice.BluetoothAddress);
                                    if (searchResultHasConnecting != null)
                                    {
                                        bleEnablerViewModel.SearchResults.Remove(searchResultHasConnecting);
                                    }
                                }

                                // Add as last, otherwise name wont be correct
                                if (add)
                                {
                                    this.BleEnablers.Add(bleEnablerViewModel);
                                }
                            }

                            // Dongles missing from the message are removed, each after its Cleanup
                            // as on leaving the page; an empty BleDongles list removes them all.
                            // The ToList snapshot avoids modifying BleEnablers while enumerating it.
                            this.BleEnablers.Where(bleEnablerViewModel => messageBag.BleDongles.All(d => d.SerialNumber != bleEnablerViewModel.SerialNumber)).ToList().ForEach(d => { d.Cleanup(); this.BleEnablers.Remove(d); });
                            // Recomputed after the removals, so an empty dongle list together with
                            // no classic enablers brings the intro text back.
                            ShowIntroText = Enablers.Count == 0 && BleEnablers.Count == 0;
                        }
                    });
        }

        /// <summary>
        /// Timer has completed initialisation
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event args</param>
        private void OnInitializeTimerTick(object sender, EventArgs e)
        {
            // Stopping inside the tick makes the timer fire only once per start.
            lock (lockObject)
            {
                initializeTimer.Stop();
                IsInitialized = true;
            }
        }

        /// <summary>
        /// On Navigate to method
        /// </summary>
        public override void OnNavigatedTo()
        {
            lock (lockObject)
            {
                // The timer is restarted on each visit, but IsInitialized is not reset here, so
                // after the first visit it stays true.
                this.initializeTimer.Start();
                // These requests ask colleagues for current device data models and dongle info;
                // the handlers above process the update messages.
                this.mediatorFacade.NotifyColleagues("RequestDeviceDataModelUpdateMessageBag", new RequestDeviceDataModelUpdateMessageBag());
                this.mediatorFacade.NotifyColleagues("RequestBleDongleInfoMessageBag", new RequestBleDongleInfoMessageBag());

                // This uses the MVVM Light Messenger Send overload that takes a message and a
                // token: the message "FocusChanged" reaches only the recipients registered with
                // the token "BluetoothViewGotFocus".
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send("FocusChanged", "BluetoothViewGotFocus");
            }
        }

        /// <summary>
        /// On Navigate from method
        /// </summary>
        public override void OnNavigatedFrom()
        {
            // Unregistering happens right away, on the calling thread, so no new messages arrive,
            // while the cleanup below is queued on the UI thread under the lock.
            this.mediatorFacade.Unregister(this);
            DispatcherHelper.CheckBeginInvokeOnUI(
                () =>
                {
                    lock (this.lockObject)
                    {
                        this.initializeTimer.Stop();
                        // The tick handler is detached as well as stopped, so a later start of the
                        // timer would not set IsInitialized.
                        this.initializeTimer.Tick -= this.OnInitializeTimerTick;
                        this.viewModelsDictionary.Clear();
                        foreach (var bleEnablerViewModel in BleEnablers)
                        {
                            // Each BLE tile is cleaned up before the collection is cleared, the
                            // same as for dongles removed by the dongle info handler.
                            bleEnablerViewModel.Cleanup();
                        }

                        BleEnablers.Clear();
                        Enablers.Clear();
                    }
                });
        }
    }
}
