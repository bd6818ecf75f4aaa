/*
 * Drives an updates page that lists products and whether updates are available for them. The
 * constructor registers with the mediator and requests configuration. The configuration reply
 * either starts a check for updates or, when IsXpressDeployed is set, changes the header and
 * causes later results to be ignored. A check shows a spinner, disables the button and starts a
 * 30-second timer. It ends through a product info reply that rebuilds the list and header, an
 * error reply, or the timeout, and each of these calls StopCheckForUpdatesTimer. Reply handling is
 * posted through an AsyncOperation captured at construction, and lockObject serializes the shared
 * state.
 */
namespace Shell.Application.ViewModel.Menu
{
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;

    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;

    using Microsoft.Practices.EnterpriseLibrary.Logging;

    using Shell.Application.Locator;
    using Shell.Application.ViewModel.Menu.ProductUpdate;
    using Shell.Domain.DataTransferObjects;
    using Shell.Domain.Types;
    using Shell.Foundation.Win32Service;
    using Shell.Technical_Services.Messaging;

    [SuppressMessage(
        "StyleCop.CSharp.OrderingRules",
        "SA1201:ElementsMustAppearInTheCorrectOrder",
        Justification = "Private methods can be written at the end of the class.")]
    [SuppressMessage(
        "StyleCop.CSharp.MaintainabilityRules",
        "SA1124:DoNotUseRegions",
        Justification = "Regions divides large classes into meaningful sections only.")]
    [SuppressMessage(
        "StyleCop.CSharp.MaintainabilityRules", 
        "SA1118:ParameterMustNotSpanMultipleLines", 
        Justification = "Any initializing of the class is written more readable this way.")]
    [ExcludeFromCodeCoverage]
    public class UpdatesUserControlViewModel : ContentViewModel
    {
        #region Fields

        /// <summary>
        /// Captures the synchronization context current when the view model is built, and Post runs
        /// reply handling there. This matters when it is built on the UI thread, because the
        /// handlers edit bound properties and an ObservableCollection.
        /// </summary>
        private readonly AsyncOperation operation;
        private readonly IWin32Service win32Service;
        private readonly IViewModelLocator locator;
        /// <summary>
        /// Checks once a second after navigation whether the configuration reply has arrived before
        /// raising IsInitialized.
        /// </summary>
        private readonly DispatcherTimer initializeTimer;
        /// <summary>
        /// Timeout for a check: if no result or error arrives within 30 seconds, its tick restores
        /// the spinner and button.
        /// </summary>
        private readonly DispatcherTimer checkForUpdatesTimer;

        private readonly object lockObject;
        private readonly IMediatorFacade mediatorFacade;
        /// <summary>
        /// Set by UpdateConfigurationHandler and never cleared in this class; the initialize timer
        /// waits on it.
        /// </summary>
        private bool receivedConfigurationMessage;

        private string title;
        private string headerText;
        private CheckForUpdateProductInfoViewModel applicationProductInfo;
        private bool showCheckForUpdatesSpinner;
        private bool isCheckForUpdatesButtonEnabled;
        private int noOfUpdatesAvailable;
        private bool isDeviceUpdateAvailable;
        private bool isXpressDeployed;
        private bool isInitialized;

        #endregion

        #region Commands

        private ICommand launchFirmwareUpdaterCmd;
        private ICommand launchDirectUpdaterCmd;
        private ICommand checkForUpdatesCmd;
        private ICommand showDirectReleaseNoteCmd;

        #endregion

        /// <summary>
        /// Order matters here. Register comes before the configuration request so a reply can reach
        /// UpdateConfigurationHandler. IsCheckForUpdatesButtonEnabled is already true before that
        /// handler can start a check, which disables the button again.
        /// </summary>
        public UpdatesUserControlViewModel(IWin32Service win32Service, IMediatorFacade mediatorFacade, IViewModelLocator locator)
        {
            this.lockObject = new object();
            this.win32Service = win32Service;
            this.mediatorFacade = mediatorFacade;
            this.locator = locator;

            this.title = "Updates";

            this.operation = AsyncOperationManager.CreateOperation(null);

            this.initializeTimer = new DispatcherTimer { Interval = new System.TimeSpan(0, 0, 1) };
            this.initializeTimer.Tick += this.OnInitializeTimerTick;

            this.CheckForUpdatesProductInfoCollection = new ObservableCollection<CheckForUpdateProductInfoViewModel>();

            // Setup the check for updates timer to run for 30 seconds (plenty of time if running over Mobile 3G data connection)
            this.checkForUpdatesTimer = new DispatcherTimer { Interval = new System.TimeSpan(0, 0, 30) };
            this.checkForUpdatesTimer.Tick += this.OnCheckForUpdatesTimerTick;
            this.IsCheckForUpdatesButtonEnabled = true;

            // Get em registered
            mediatorFacade.Register(this);

            // ask for configuration in order to set if check for update should take place
            mediatorFacade.NotifyColleagues("RequestConfigurationMessageBag", new RequestConfigurationMessageBag());
        }

        #region Public Bindable Properties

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

        public string HeaderText
        {
            get
            {
                return this.headerText;
            }

            set
            {
                if (this.headerText != value)
                {
                    this.headerText = value;
                    this.RaisePropertyChanged("HeaderText");
                }
            }
        }

        /// <summary>
        /// Ticks before the configuration reply do nothing; the first tick after it raises
        /// IsInitialized and stops polling. If the reply came before navigation, initialization
        /// completes on the first tick, one second after OnNavigatedTo.
        /// </summary>
        private void OnInitializeTimerTick(object sender, System.EventArgs e)
        {
            lock (this.lockObject)
            {
                if (this.receivedConfigurationMessage)
                {
                    this.IsInitialized = true;
                    this.initializeTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Timeout path: with no result or error within 30 seconds, the waiting UI is reset. The
        /// list and header keep whatever an earlier check left.
        /// </summary>
        private void OnCheckForUpdatesTimerTick(object sender, System.EventArgs e)
        {
            lock (this.lockObject)
            {
                this.StopCheckForUpdatesTimer();
            }
        }

        /// <summary>
        /// Common end of every check path; callers hold lockObject. It can run twice for one check,
        /// as with a timeout followed by a late reply, and the second call just repeats the same
        /// settings.
        /// </summary>
        private void StopCheckForUpdatesTimer()
        {
            this.ShowCheckForUpdatesSpinner = false;
            this.IsCheckForUpdatesButtonEnabled = true;
            this.checkForUpdatesTimer.Stop();
        }

        [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1404:CodeAnalysisSuppressionMustHaveJustification", Justification = "This suppression is based on inner caller relation to msgbag sent")]
        [MediatorMessageSink("UpdateProductUpdateInfosMessageBag")]
        private void UpdateCheckForUpdateProductInfoMessageBag(UpdateProductUpdateInfosMessageBag updateMessageBag)
        {
            this.operation.Post(post =>
            {
                if (this.IsXpressDeployed)
                {
                    return;
                }

                var message = post as UpdateProductUpdateInfosMessageBag;

                if (message == null)
                {
                    return;
                }

                lock (this.lockObject)
                {
                    // Each reply replaces the previous result entirely. The list, count and
                    // ApplicationProductInfo are reset before rebuilding, so an earlier
                    // application entry does not survive a reply that has none.
                    this.ClearUpdateInfo();

                    var availableUpdates = 0;

                    // Only the first entry marked IsApplicationUpdate becomes
                    // ApplicationProductInfo. Any further such entries are counted below but not
                    // listed.
                    var currentApplicationproductInfo = message.ProductInfos.FirstOrDefault(i => i.IsApplicationUpdate);
                    if (currentApplicationproductInfo != null)
                    {
                        CheckForUpdateProductInfoViewModel appProductInfoViewModel = this.locator.CheckForUpdateProductInfoViewModel;
                        appProductInfoViewModel.IsUpdateAvailable = currentApplicationproductInfo.IsUpdateAvailable;
                        appProductInfoViewModel.ProductName = currentApplicationproductInfo.ProductName;
                        appProductInfoViewModel.HasReleaseNote = currentApplicationproductInfo.HasReleaseNote;
                        
                        this.ApplicationProductInfo = appProductInfoViewModel;
                    }

                    // Counts updates over every entry, including the application one, but lists
                    // only the others. Example: an application entry with an update, device A with
                    // an update and device B without one give two list rows,
                    // IsDeviceUpdateAvailable true and NoOfUpdatesAvailable 2.
                    foreach (var productInfo in message.ProductInfos)
                    {
                        if (productInfo.IsUpdateAvailable)
                        {
                            availableUpdates++;
                        }

                        if (productInfo.IsApplicationUpdate)
                        {
                            continue;
                        }

                        var checkForUpdateProductInfoViewModel = this.locator.CheckForUpdateProductInfoViewModel;
                        checkForUpdateProductInfoViewModel.Id = productInfo.Id;
                        checkForUpdateProductInfoViewModel.ProductName = productInfo.ProductName;
                        checkForUpdateProductInfoViewModel.IsUpdateAvailable = productInfo.IsUpdateAvailable;
                        checkForUpdateProductInfoViewModel.HasReleaseNote = productInfo.HasReleaseNote;

                        this.CheckForUpdatesProductInfoCollection.Add(checkForUpdateProductInfoViewModel);
                    }

                    // True whenever any non-application product is listed, whether or not it has
                    // an update; the update count is carried by NoOfUpdatesAvailable.
                    this.IsDeviceUpdateAvailable = this.CheckForUpdatesProductInfoCollection.Count > 0;
                    this.NoOfUpdatesAvailable = availableUpdates;
                    // Singular only for exactly one: 1 gives "1 update is available", 0 gives "0
                    // updates are available" and 3 gives "3 updates are available".
                    this.HeaderText = this.NoOfUpdatesAvailable == 1 ? "1 update is available" : string.Format("{0} updates are available", this.NoOfUpdatesAvailable);

                    // A result ends the check, so the spinner and button are reset here without
                    // waiting for the timeout.
                    this.StopCheckForUpdatesTimer();
                }
            }, updateMessageBag);
        }

        /// <summary>
        /// Runs on whatever thread the mediator delivers on, without posting through operation.
        /// When IsXpressDeployed is false it starts a check at once, so the first check follows
        /// construction rather than a button press.
        /// </summary>
        [MediatorMessageSink("UpdateConfigurationMessageBag")]
        private void UpdateConfigurationHandler(UpdateConfigurationMessageBag messageBag)
        {
            // handle the configuration message
            this.receivedConfigurationMessage = true;
            // Stored before branching because the result handler checks IsXpressDeployed when
            // results arrive later.
            this.IsXpressDeployed = messageBag.XpressDeployed;
           
            if (!this.IsXpressDeployed)
            {
                this.CheckForUpdates();
            }
            else
            {
                // No check is sent in this branch, and the result handler drops any results, so
                // the list stays empty under this header.
                this.HeaderText = "Updates are managed by your IT department.";
            }
        }

        /// <summary>
        /// Non-application products from the latest result; it is rebuilt from empty on each reply
        /// and emptied on a check error.
        /// </summary>
        public ObservableCollection<CheckForUpdateProductInfoViewModel> CheckForUpdatesProductInfoCollection { get; set; }

        public CheckForUpdateProductInfoViewModel ApplicationProductInfo
        {
            get
            {
                return this.applicationProductInfo;
            }
            set
            {
                if (this.applicationProductInfo != value)
                {
                    this.applicationProductInfo = value;
                    this.RaisePropertyChanged("ApplicationProductInfo");
                }
            }
        }
         
        public bool ShowCheckForUpdatesSpinner
        {
            get
            {
                return this.showCheckForUpdatesSpinner;
            }
            set
            {
                if (this.showCheckForUpdatesSpinner != value)
                {
                    this.showCheckForUpdatesSpinner = value;
                    this.RaisePropertyChanged("ShowCheckForUpdatesSpinner");
                }
            }
        }

        public bool IsCheckForUpdatesButtonEnabled
        {
            get
            {
                return this.isCheckForUpdatesButtonEnabled;
            }
            set
            {
                if (this.isCheckForUpdatesButtonEnabled != value)
                {
                    this.isCheckForUpdatesButtonEnabled = value;
                    this.RaisePropertyChanged("IsCheckForUpdatesButtonEnabled");
                }
            }
        }

        public int NoOfUpdatesAvailable
        {
            get
            {
                return this.noOfUpdatesAvailable;
            }
            set
            {
                if (this.noOfUpdatesAvailable != value)
                {
                    this.noOfUpdatesAvailable = value;
                    this.RaisePropertyChanged("NoOfUpdatesAvailable");
                }
            }
        }

        /// <summary>
        /// The setter is private, so only the result handler and ClearUpdateInfo change this value.
        /// </summary>
        public bool IsDeviceUpdateAvailable
        {
            get
            {
                return this.isDeviceUpdateAvailable;
            }
            private set
            {
                if (this.isDeviceUpdateAvailable != value)
                {
                    this.isDeviceUpdateAvailable = value;
                    this.RaisePropertyChanged("IsDeviceUpdateAvailable");
                }
            }
        }

        /// <summary>
        /// The setter is private and only the configuration reply sets it; the configuration
        /// handler and the result handler read it.
        /// </summary>
        public bool IsXpressDeployed
        {
            get
            {
                return this.isXpressDeployed;
            }
            private set
            {
                if (this.isXpressDeployed != value)
                {
                    this.isXpressDeployed = value;
                    this.RaisePropertyChanged("IsXpressDeployed");
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged on every set, even with an unchanged value.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return this.isInitialized;
            }

            set
            {
                this.isInitialized = value;
                this.RaisePropertyChanged("IsInitialized");
            }
        }
        #endregion

        #region Commands

        /// <summary>
        /// Commands are created on first access and cached. This one, a RelayCommand&lt;int&gt;,
        /// takes the device id from the command parameter and forwards it as the launch request's
        /// Id.
        /// </summary>
        public ICommand LaunchFirmwareUpdaterCmd
        {
            get { return this.launchFirmwareUpdaterCmd ?? (this.launchFirmwareUpdaterCmd = new RelayCommand<int>(this.LaunchFirmwareUpdater)); }
        }

        public ICommand LaunchDirectUpdaterCmd
        {
            get { return this.launchDirectUpdaterCmd ?? (this.launchDirectUpdaterCmd = new RelayCommand(this.LaunchDirectUpdater)); }
        }

        public ICommand CheckForUpdatesCmd
        {
            get { return this.checkForUpdatesCmd ?? (this.checkForUpdatesCmd = new RelayCommand(this.CheckForUpdates)); }
        }

        public ICommand ShowDirectReleaseNoteCmd
        {
            get { return this.showDirectReleaseNoteCmd ?? (this.showDirectReleaseNoteCmd = new RelayCommand(this.ShowDirectReleaseNote)); }
        }

        #endregion

        #region Private methods

        private void LaunchFirmwareUpdater(int deviceId)
        {
            Logger.Write("[Track:UI Interaction.Launch firmware updater]", "RI");

            this.mediatorFacade.NotifyColleagues(
                "RequestLaunchAppMessageBag",
                new RequestLaunchAppMessageBag { Id = deviceId, App = "Firmware Updater" });
        }

        /// <summary>
        /// Only sends the request; a failure comes back through
        /// ReportStartDirectUpdateProcedureErrorMessageBag.
        /// </summary>
        private void LaunchDirectUpdater()
        {
            this.mediatorFacade.NotifyColleagues("RequestStartDirectUpdateProcedureMessageBag", new RequestStartDirectUpdateProcedureMessageBag());
        }

        /// <summary>
        /// Entered from the button command or from the configuration reply. The spinner, button
        /// state and timeout are set under the lock, and the request is sent after the lock is
        /// released, so it is not held while other colleagues handle the request.
        /// </summary>
        private void CheckForUpdates()
        {
            Logger.Write("[Track:UI Interaction.Check for updates]", "RI");
            
            lock (this.lockObject)
            {
                this.ShowCheckForUpdatesSpinner = true;
                this.IsCheckForUpdatesButtonEnabled = false;

                // start the update timer after 30 seconds - spinner will be disabled
                this.checkForUpdatesTimer.Start();
            }

            this.mediatorFacade.NotifyColleagues("RequestCheckForUpdatesMessageBag", new RequestCheckForUpdatesMessageBag());
        }

        /// <summary>
        /// A failure to open the notes comes back through
        /// ReportShowDirectReleaseNoteErrorMessageBag.
        /// </summary>
        private void ShowDirectReleaseNote()
        {
            Logger.Write("[Track:UI Interaction.Open RalmeVex release notes]", "RI");

            this.mediatorFacade.NotifyColleagues("RequestShowDirectReleaseNoteMessageBag", new RequestShowDirectReleaseNoteMessageBag());
        }
       
        [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1404:CodeAnalysisSuppressionMustHaveJustification", Justification = "This suppression is based on inner caller relation to msgbag sent")]
        [MediatorMessageSink("ReportCheckForUpdatesErrorMessageBag")]
        private void ReportCheckForUpdatesErrorMessageBag(ReportCheckForUpdatesErrorMessageBag messageBag)
        {
            lock (this.lockObject)
            {
                this.StopCheckForUpdatesTimer();
            }

            this.operation.Post(
                post =>
                {
                    var message = post as ReportCheckForUpdatesErrorMessageBag;

                    if (message == null)
                    {
                        return;
                    }

                    this.ClearUpdateInfo();
                    this.HeaderText = "Failed to check for updates";
                    Messenger.Default.Send(
                        new HomeUserControlViewModel.ErrorMessageRequest(
                            messageBag.Error.Title,
                            messageBag.Error.Description,
                            HomeUserControlViewModel.ErrorMessageRequest.SeverityLevel.Critical),
                        "ShowErrorMessage");
                },
                messageBag);
        }

        /// <summary>
        /// The browser for the application update could not be started: the error is shown.
        /// </summary>
        [MediatorMessageSink("ReportStartDirectUpdateProcedureErrorMessageBag")]
        private void ReportStartDirectUpdateProcedureErrorMessageBag(ReportStartDirectUpdateProcedureErrorMessageBag messageBag)
        {
            // Only the error is sent, posted through operation; the update list, header and check
            // state are left as they are.
            this.operation.Post(
                post => Messenger.Default.Send(
                    new HomeUserControlViewModel.ErrorMessageRequest(
                        messageBag.Error.Title,
                        messageBag.Error.Description,
                        HomeUserControlViewModel.ErrorMessageRequest.SeverityLevel.Critical),
                    "ShowErrorMessage"),
                messageBag);
        }

        /// <summary>
        /// The browser for the release notes could not be started: the error is shown.
        /// </summary>
        [MediatorMessageSink("ReportShowDirectReleaseNoteErrorMessageBag")]
        private void ReportShowDirectReleaseNoteErrorMessageBag(ReportShowDirectReleaseNoteErrorMessageBag messageBag)
        {
            // Like the handler above, this only sends a Critical error request from the captured
            // context and leaves the page state untouched.
            this.operation.Post(
                post => Messenger.Default.Send(
                    new HomeUserControlViewModel.ErrorMessageRequest(
                        messageBag.Error.Title,
                        messageBag.Error.Description,
                        HomeUserControlViewModel.ErrorMessageRequest.SeverityLevel.Critical),
                    "ShowErrorMessage"),
                messageBag);
        }
        #endregion

        /// <summary>
        /// Sends the string "FocusChanged" to Messenger recipients of the "UpdatesViewGotFocus"
        /// token. No request is sent here, because configuration was requested at construction, so
        /// the timer may find the flag already set.
        /// </summary>
        public override void OnNavigatedTo()
        {
            Messenger.Default.Send("FocusChanged", "UpdatesViewGotFocus");

            // Start the initialize timer 
            lock (this.lockObject)
            {
                this.initializeTimer.Start();
            }
        }

        /// <summary>
        /// Ends any running check, stops polling, detaches both tick handlers and unregisters, all
        /// under the lock. The list and header are left as they are.
        /// </summary>
        public override void OnNavigatedFrom()
        {
            lock (this.lockObject)
            {
                this.StopCheckForUpdatesTimer();

                this.initializeTimer.Stop();
                this.checkForUpdatesTimer.Tick -= this.OnCheckForUpdatesTimerTick;
                this.initializeTimer.Tick -= this.OnInitializeTimerTick;
                  
                // unregister from messenger
                this.mediatorFacade.Unregister(this);
            }
        }

        /// <summary>
        /// Resets the result state for the result and error handlers; each caller sets the header
        /// itself afterwards.
        /// </summary>
        private void ClearUpdateInfo()
        {
            this.ApplicationProductInfo = null;
            this.CheckForUpdatesProductInfoCollection.Clear();
            this.NoOfUpdatesAvailable = 0;
            this.IsDeviceUpdateAvailable = false;
        }
    }
}
