/*
 * Keeps a feedback page in step with rating data that arrives through the mediator. Navigating to
 * the page starts a one-second timer and requests product info. The UpdateNpsProductInfoMessageBag
 * handler then matches NpsDeviceInfoCollection to the reported devices by Esn, refreshes
 * NpsDirectInfo, and sets a flag that the next timer tick turns into IsInitialized. Leaving the
 * page stops the timer, drops NpsDirectInfo, empties the collection and unregisters from the
 * mediator. The collection edits, the tick check and the teardown all run under lockObject.
 */
namespace Shell.Application.ViewModel.Menu
{
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Windows.Threading;

    using GalaSoft.MvvmLight.Messaging;
    using GalaSoft.MvvmLight.Threading;

    using Shell.Application.Locator;
    using Shell.Application.ViewModel.Menu.Nps;
    using Shell.Domain.DataTransferObjects;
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
    public class FeedbackUserControlViewModel : ContentViewModel
    {
        #region Fields

        /// <summary>
        /// Supplies the NpsDirectInfoViewModel at construction and an NpsDeviceInfoViewModel for
        /// each device the message handler adds.
        /// </summary>
        private readonly IViewModelLocator locator;
        /// <summary>
        /// Polls once a second after navigation until a product info reply has been seen; see
        /// OnInitializeTimerTick.
        /// </summary>
        private readonly DispatcherTimer initializeTimer;
        /// <summary>
        /// Makes the handler's collection edits, the timer's flag check and the navigation methods
        /// take turns, since they are entered from separate paths.
        /// </summary>
        private readonly object lockObject;
        private readonly IMediatorFacade mediatorFacade;

        /// <summary>
        /// Set to true by the message handler and read by the timer. Nothing in this class resets
        /// it, so once it is true every later tick completes initialization.
        /// </summary>
        private bool receivedNpsProductInfoMessage;

        private string title;
        private string headerText;
        private NpsDirectInfoViewModel npsDirectInfo;
        private bool isInitialized;
        private bool isDeviceNpsInfoAvailable;
        private string baseUrl;

        #endregion

        #region Ctor & Dtor

        /// <summary>
        /// Sets up a fixed title and header, a stopped initialize timer and an empty device list.
        /// It registers with the mediator last, so every field the handler reads is already set
        /// when the handler becomes reachable.
        /// </summary>
        public FeedbackUserControlViewModel(IMediatorFacade mediatorFacade, IViewModelLocator locator)
        {
            this.lockObject = new object();
            this.mediatorFacade = mediatorFacade;
            this.locator = locator;

            this.title = "Feedback";
            this.headerText = "Rate your Fenlario product experience";

            // The one-second interval bounds how long IsInitialized lags behind the arrival of the
            // first reply.
            this.initializeTimer = new DispatcherTimer { Interval = new System.TimeSpan(0, 0, 1) };
            this.initializeTimer.Tick += this.OnInitializeTimerTick;

            this.NpsDeviceInfoCollection = new ObservableCollection<NpsDeviceInfoViewModel>();
            // ProductName starts as "None" so the bound view has a value until the first reply
            // overwrites it in the handler.
            this.NpsDirectInfo = locator.NpsDirectInfoViewModel;
            this.NpsDirectInfo.ProductName = "None";

            // The message handler copies this onto NpsDirectInfo and onto each device in the
            // reply, so it is the base every rating entry receives.
            this.BaseUrl = "https://www.vendor.example/nps/jd/feedback";

            // Get em registered
            mediatorFacade.Register(this);
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Runs on the dispatcher thread each second while the timer is enabled. Until a reply has
        /// arrived it does nothing and the timer keeps ticking. The first tick after the handler
        /// sets the flag raises IsInitialized and stops the timer, so the page can show as ready up
        /// to about a second after the data came in.
        /// </summary>
        private void OnInitializeTimerTick(object sender, System.EventArgs e)
        {
            lock (this.lockObject)
            {
                if (this.receivedNpsProductInfoMessage)
                {
                    this.IsInitialized = true;
                    this.initializeTimer.Stop();
                }
            }
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Holds one view model per device Esn. The handler keeps it equal to the device set of the
        /// latest reply, and OnNavigatedFrom empties it.
        /// </summary>
        public ObservableCollection<NpsDeviceInfoViewModel> NpsDeviceInfoCollection { get; set; }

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

        public NpsDirectInfoViewModel NpsDirectInfo
        {
            get
            {
                return this.npsDirectInfo;
            }
            set
            {
                if (this.npsDirectInfo != value)
                {
                    this.npsDirectInfo = value;
                    this.RaisePropertyChanged("NpsDirectInfo");
                }
            }
        }

        /// <summary>
        /// Unlike Title or HeaderText, this setter raises PropertyChanged even when the value is
        /// unchanged.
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

        public bool IsDeviceNpsInfoAvailable
        {
            get
            {
                return this.isDeviceNpsInfoAvailable;
            }
            set
            {
                this.isDeviceNpsInfoAvailable = value;
                this.RaisePropertyChanged("IsDeviceNpsInfoAvailable");
            }
        }

        #endregion

        #region Message Handler

        /// <summary>
        /// Receives the mediator's product info reply and moves all its work onto the UI thread,
        /// running it inline when already there. It needs that thread because it edits an
        /// ObservableCollection and view model properties bound to the view.
        /// </summary>
        [MediatorMessageSink("UpdateNpsProductInfoMessageBag")]
        private void UpdateNpsProductInfoMessageBag(UpdateNpsProductInfoMessageBag messageBag)
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                // The flag is set before the null check, so even a reply that arrives after
                // NpsDirectInfo was cleared lets the next timer tick mark the page initialized.
                this.receivedNpsProductInfoMessage = true;

                lock (this.lockObject)
                {
                    // OnNavigatedFrom sets NpsDirectInfo to null, so a reply processed after
                    // leaving the page does not refill the list.
                    if (this.NpsDirectInfo == null)
                    {
                        return;
                    }

                    // update currently cached devices
                    var alreadyCachedDevicesToRemove =
                        this.NpsDeviceInfoCollection.Where(d => messageBag.NpsDeviceInfo.All(m => m.Esn != d.Esn))
                            .ToList();
                    // Devices are matched by Esn alone. Example: with {A, B} cached, a reply with
                    // {B, C} removes A, adds C and keeps the existing B instance. An empty reply
                    // removes every cached device.
                    var newDevicesToCache =
                        messageBag.NpsDeviceInfo.Where(m => this.NpsDeviceInfoCollection.All(d => d.Esn != m.Esn)).ToList();
                    
                    // Only devices missing from the reply are removed, so view model instances for
                    // devices still present are kept with their bindings.
                    foreach (var deviceToRemove in alreadyCachedDevicesToRemove)
                    {
                        this.NpsDeviceInfoCollection.Remove(deviceToRemove);
                    }

                    foreach (var newDevice in newDevicesToCache)
                    {
                        // Each added device gets a view model from the locator, filled from the
                        // reply. BaseUrl is not set here because the update loop below also
                        // reaches the new entries and sets it there.
                        var deviceToAdd = this.locator.NpsDeviceInfoViewModel;

                        deviceToAdd.DirectVersion = newDevice.DirectVersion;
                        deviceToAdd.ProductName = newDevice.ProductName;
                        deviceToAdd.IsRated = newDevice.IsRated;
                        // A rated product invites a repeat rating: with ProductName "X", IsRated
                        // true gives "Rate X again." and false gives "Rate X.".
                        deviceToAdd.ToolTipText = newDevice.IsRated
                            ? string.Format("Rate {0} again.", newDevice.ProductName)
                            : string.Format("Rate {0}.", newDevice.ProductName);
                        deviceToAdd.MajorType = newDevice.MajorType;
                        deviceToAdd.VendorId = newDevice.VendorId;
                        deviceToAdd.Identifier = newDevice.Identifier;
                        deviceToAdd.Esn = newDevice.Esn;
                        deviceToAdd.ProductId = newDevice.ProductId;
                        deviceToAdd.SkuId = newDevice.SkuId;
                        deviceToAdd.FirmwareVersion = newDevice.FirmwareVersion;

                        this.NpsDeviceInfoCollection.Add(deviceToAdd);
                    }

                    // Refreshes every device in the reply, new and kept alike, because a kept
                    // device may have changed fields such as IsRated. In the {B, C} example both B
                    // and C receive the reply's values and the current BaseUrl.
                    foreach (var currentDevice in messageBag.NpsDeviceInfo)
                    {
                        var currentDeviceNotNull = currentDevice;
                        var deviceInCollection = this.NpsDeviceInfoCollection.FirstOrDefault(d => d.Esn == currentDeviceNotNull.Esn);

                        if (deviceInCollection != null)
                        {
                            deviceInCollection.DirectVersion = currentDeviceNotNull.DirectVersion;
                            deviceInCollection.ProductName = currentDeviceNotNull.ProductName;
                            deviceInCollection.IsRated = currentDeviceNotNull.IsRated;
                            deviceInCollection.ToolTipText = currentDeviceNotNull.IsRated
                                                                 ? string.Format("Rate {0} again.", currentDeviceNotNull.ProductName)
                                                                 : string.Format("Rate {0}.", currentDeviceNotNull.ProductName);
                            deviceInCollection.MajorType = currentDeviceNotNull.MajorType;
                            deviceInCollection.VendorId = currentDeviceNotNull.VendorId;
                            deviceInCollection.Identifier = currentDeviceNotNull.Identifier;
                            deviceInCollection.Esn = currentDeviceNotNull.Esn;
                            deviceInCollection.ProductId = currentDeviceNotNull.ProductId;
                            deviceInCollection.SkuId = currentDeviceNotNull.SkuId;
                            deviceInCollection.FirmwareVersion = currentDeviceNotNull.FirmwareVersion;
                            deviceInCollection.BaseUrl = this.BaseUrl;
                        }
                    }

                    // Computed after removals and additions, so it follows the reply: false for an
                    // empty reply, true otherwise.
                    this.IsDeviceNpsInfoAvailable = this.NpsDeviceInfoCollection.Count > 0;

                    // The direct entry is updated in place on the existing NpsDirectInfo instance,
                    // so views bound to that instance see the new values without NpsDirectInfo
                    // itself changing.
                    this.NpsDirectInfo.DirectVersion = messageBag.NpsDirectInfo.DirectVersion;
                    this.NpsDirectInfo.IsRated = messageBag.NpsDirectInfo.IsRated;
                    this.NpsDirectInfo.ProductName = messageBag.NpsDirectInfo.ProductName;
                    this.NpsDirectInfo.BaseUrl = this.BaseUrl;
                }
            });
        }

        #endregion

        #region Other Overrides

        /// <summary>
        /// Sends the string "FocusChanged" to Messenger recipients of the "FeedbackViewGotFocus"
        /// token. Then, under the lock, it starts the poll timer and requests product info, which
        /// returns through UpdateNpsProductInfoMessageBag.
        /// </summary>
        public override void OnNavigatedTo()
        {
            Messenger.Default.Send("FocusChanged", "FeedbackViewGotFocus");

            lock (this.lockObject)
            {
                // here we're starting a timer before sending, because we're reset devicelist at method OnNavigatedFrom
                this.initializeTimer.Start();
                this.mediatorFacade.NotifyColleagues("RequestNpsProductInfoMessageBag", new RequestNpsProductInfoMessageBag());
            }
        }

        /// <summary>
        /// Tears down on the UI thread, under the lock, so a queued handler run cannot interleave
        /// with clearing the list.
        /// </summary>
        public override void OnNavigatedFrom()
        {
            DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    lock (this.lockObject)
                    {
                        this.initializeTimer.Stop();
                        this.initializeTimer.Tick -= this.OnInitializeTimerTick;

                        // Setting NpsDirectInfo to null makes the message handler return early for
                        // any reply still queued on the dispatcher.
                        this.NpsDirectInfo = null;
                        this.NpsDeviceInfoCollection.Clear();

                        // unregister from messenger
                        this.mediatorFacade.Unregister(this);
                    }
                });
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged. The message
        /// handler reads it when stamping devices and the direct entry.
        /// </summary>
        public string BaseUrl
        {
            get
            {
                return this.baseUrl;
            }
            set
            {
                this.baseUrl = value;
                this.RaisePropertyChanged("BaseUrl");
            }
        }

        #endregion
    }
}
