/*
 * Backs a device tile on the dashboard and adds a Bluetooth connect command, a disconnect command,
 * an open-application click command and a HideDevice flag to the shared device tile view model.
 * Connecting starts a 20-second timer and sets IsConnecting. Either a change of the Bluetooth
 * connected state or the timer tick clears it again. At construction the tile asks mediator
 * colleagues for its hide state, which the UpdateHideDeviceStateMessageBag sink then applies. A
 * change of SupportsConnectToBleEnabler can also force HideDevice on. Clicking the tile sends
 * Messenger messages that activate the main window, navigate to updates or to this device, and
 * close the dashboard.
 */
namespace Shell.Application.ViewModel
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;

    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;

    using Logger = Microsoft.Practices.EnterpriseLibrary.Logging.Logger;
    using Shell.Domain.DataTransferObjects;
    using Shell.Foundation.Win32Service;
    using Shell.Technical_Services.Messaging;

    [ExcludeFromCodeCoverage]
    public class DeviceCentricDashboardTileViewModel : DeviceCentricTileViewModel
    {
        /// <summary>
        /// Limits how long IsConnecting stays true after a connect request; it is stopped early as
        /// soon as the Bluetooth connected state changes.
        /// </summary>
        private DispatcherTimer connectTimer;

        private bool isConnecting;
        /// <summary>
        /// Once true, it stays true through SupportsConnectToBleEnabler changes; the hide-state
        /// message sink can set it back to false.
        /// </summary>
        private bool hideDevice;
        
        private string openDirectButtonToolTipText;

        private ICommand clickDeviceCmd;
        private ICommand connectAddressCmd;
        private ICommand disconnectAddressCmd;

        public DeviceCentricDashboardTileViewModel(int id, IWin32Service win32Service, IMediatorFacade mediatorFacade) : base(id, win32Service, mediatorFacade)
        {
            // One timer per tile: ConnectAddress starts it, and either its own tick or a Bluetooth
            // state change stops it.
            this.connectTimer = new DispatcherTimer();
            // 20 seconds: if no Bluetooth connected-state change arrives within that time, the
            // tick clears IsConnecting.
            this.connectTimer.Interval = new TimeSpan(0, 0, 20);
            this.connectTimer.Tick += new EventHandler(this.OnConnectTimerTick);

            // Changes on the nested Bluetooth status and on this view model itself both go to one
            // handler, which tells them apart only by property name.
            this.BluetoothStatus.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(OnPropertyChanged);
            this.PropertyChanged += OnPropertyChanged;
            // Registering before the request below lets a reply reach the
            // UpdateHideDeviceStateMessageBag sink even if colleagues answer during this call.
            mediatorFacade.Register(this);
            // Asks colleagues for this tile's hide state, keyed by Id; the sink below accepts only
            // the update whose Id matches.
            mediatorFacade.NotifyColleagues("RequestHideDeviceStateMessageBag", new RequestHideDeviceStateMessageBag()
            {
                Id = this.Id
            });
        }

        void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any change of IsBluetoothConnected, to true or to false, ends a pending connect: the
            // timer stops and the busy flag clears.
            if (e.PropertyName == "IsBluetoothConnected")
            {
                connectTimer.Stop();
                this.IsConnecting = false;
                return;
            }

            // Example: HideDevice false and SupportsConnectToBleEnabler turning false gives true.
            // If HideDevice is already true, it stays true whatever the new value.
            if (e.PropertyName == "SupportsConnectToBleEnabler")
            {
                HideDevice = HideDevice || !SupportsConnectToBleEnabler;
            }
        }

        /// <summary>
        /// When the object is finalized, this stops the timer, detaches the tick handler and
        /// unregisters from the mediator.
        /// </summary>
        ~DeviceCentricDashboardTileViewModel()
        {
            this.connectTimer.Stop();
            this.connectTimer.Tick -= new EventHandler(this.OnConnectTimerTick);
            this.mediatorFacade.Unregister(this);
        }
        
        /// <summary>
        /// Connect timeout: runs 20 seconds after ConnectAddress unless a Bluetooth state change
        /// stopped the timer first. Stopping here keeps it from firing again.
        /// </summary>
        private void OnConnectTimerTick(object sender, EventArgs e)
        {
            this.connectTimer.Stop();
            this.IsConnecting = false;
        }

        /// <summary>
        /// True from a connect request until the Bluetooth state changes or the timeout elapses;
        /// change notification is raised only when the value actually changes.
        /// </summary>
        public bool IsConnecting
        {
            get { return this.isConnecting; }
            set
            {
                if (this.isConnecting != value)
                {
                    this.isConnecting = value;
                    this.RaisePropertyChanged("IsConnecting");
                }
            }
        }

        public bool HideDevice
        {
            get { return this.hideDevice; }
            set
            {
                if (hideDevice != value)
                {
                    this.hideDevice = value;
                    this.RaisePropertyChanged("HideDevice");
                }
            }
        }

        public string OpenDirectButtonToolTipText
        {
            get { return this.openDirectButtonToolTipText; }
            set
            {
                if (this.openDirectButtonToolTipText != value)
                {
                    this.openDirectButtonToolTipText = value;
                    this.RaisePropertyChanged("OpenDirectButtonToolTipText");
                }
            }
        }

        /// <summary>
        /// Each command is created on first get and cached, so every later get returns the same
        /// instance.
        /// </summary>
        public ICommand ClickDeviceCmd
        {
            get
            {
                return clickDeviceCmd ?? (clickDeviceCmd = new RelayCommand<EventArgs>(ClickDevice));
            }
        }

        public ICommand ConnectAddressCmd
        {
            get
            {
                return connectAddressCmd ?? (connectAddressCmd = new RelayCommand(ConnectAddress));
            }
        }

        public ICommand DisconnectAddressCmd
        {
            get
            {
                return disconnectAddressCmd ?? (disconnectAddressCmd = new RelayCommand(DisconnectAddress));
            }
        }
        /// <summary>
        /// Opens the main application from the tile: it shows the window, goes to the updates view
        /// when the update overlay is set and otherwise to this device's view, then closes the
        /// dashboard. Any exception is logged by its message and swallowed.
        /// </summary>
        private void ClickDevice(EventArgs obj)
        {
            try
            {
                Logger.Write("[Track:UI Interaction.Launch Direct from Dashboard]", "RI");
                Messenger.Default.Send("Please open application", "ShowAndActivateMainWindow");
                if (this.ShowUpdateIconOverlay)
                {
                    Messenger.Default.Send("Navigating", "NavigateToUpdatesView");
                }
                else
                {
                    Messenger.Default.Send(new HomeUserControlViewModel.DeviceNavigationRequest()
                    {
                        DeviceId = Id
                    });
                }
                // This is sent after navigation in both branches, so the dashboard closes
                // whichever view was chosen.
                Messenger.Default.Send("Close dashboard", "ShowDashboard");
            }
            catch (Exception ex)
            {
                Logger.Write(string.Format("DeviceCentricDashboardTileViewModel.ClickDevice. Got an exception: {0}", ex.Message));
            }

        }

        /// <summary>
        /// The timer starts before the request, so even if NotifyColleagues throws and the catch
        /// only logs, the tick still clears IsConnecting after 20 seconds.
        /// </summary>
        private void ConnectAddress()
        {
            try
            {
                Logger.Write("[Track:UI Interaction.ConnectAddress from Dashboard]", "RI");
                this.connectTimer.Start();
                this.IsConnecting = true;
                // SerialNumber is used as the target Bluetooth address. No dongle serial is given,
                // and the request is not marked as a BLE connection.
                this.mediatorFacade.NotifyColleagues("RequestConnectAddressMessageBag", new RequestConnectAddressMessageBag()
                {
                    BleDongleSerialNumber = null,
                    TargetBluetoothAddress = this.SerialNumber,
                    IsBleConnection = false
                });
            }
            catch (Exception ex)
            {
                Logger.Write(string.Format("DeviceCentricDashboardTileViewModel.ConnectAddress. Got an exception: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Unlike connecting, this neither starts the timer nor sets IsConnecting.
        /// </summary>
        private void DisconnectAddress()
        {
            try
            {
                Logger.Write("[Track:UI Interaction.DisconnectAddress from Dashboard]", "RI");
                this.mediatorFacade.NotifyColleagues("RequestDisconnectAddressMessageBag", new RequestDisconnectAddressMessageBag()
                {
                    BleDongleSerialNumber = null,
                    TargetBluetoothAddress = this.SerialNumber
                });
            }
            catch (Exception ex)
            {
                Logger.Write(string.Format("DeviceCentricDashboardTileViewModel.DisconnectAddress. Got an exception: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Mediator sink for hide-state updates; the Id check ignores messages meant for other
        /// tiles. Example: HideDevice true with SupportsConnectToBleEnabler true gives false, so
        /// this message never hides a device that supports the BLE enabler.
        /// </summary>
        [MediatorMessageSink("UpdateHideDeviceStateMessageBag")]
        private void UpdateHideDeviceStateMessageBag(UpdateHideDeviceStateMessageBag messageBag)
        {
            if (messageBag.Id == Id)
            {
                HideDevice = messageBag.HideDevice && !SupportsConnectToBleEnabler;
            }
        }

        protected override void ApplySettings(int targetId)
        {
            // Method intentionally left empty
        }

        protected override void ExitSettingsNoApply(int targetId)
        {
            // Method intentionally left empty
        }
    }
}
