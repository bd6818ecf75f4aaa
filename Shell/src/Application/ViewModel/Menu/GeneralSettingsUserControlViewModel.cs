/*
 * The view model behind a settings screen loads general toggles from configuration bags received
 * over a mediator, and flips and saves them through commands. It also builds a tree of softphone
 * setting view models from reported bags, and turns error bags into critical error messages sent
 * through the MVVM Light messenger. The constructor registers with the mediator and asks for the
 * configuration; OnNavigatedTo asks for softphone settings and starts a one-second timer. Incoming
 * configuration is applied only until that timer ticks or the screen is left, since both set
 * IsInitialized. One lock object serializes the toggles, the configuration update and the timer
 * start and stop.
 */
namespace Shell.Application.ViewModel.Menu
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Windows.Input;
    using System.Windows.Threading;

    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;

    using Microsoft.Practices.EnterpriseLibrary.Logging;

    using Shell.Application.ViewModel.Menu.SoftphoneSettings;
    using Shell.Domain.DataTransferObjects;
    using Shell.Domain.Model.SoftphoneIntegrationService;
    using Shell.Domain.Types.SoftphoneSettings;
    using Shell.Foundation.Win32Service;
    using Shell.Technical_Services.Messaging;

    public class GeneralSettingsUserControlViewModel : ContentViewModel
    {
        #region Fields

        /// <summary>
        /// Created in the constructor, so it captures the SynchronizationContext current at that
        /// moment; the error handlers below use Post to run their work on that context, whatever
        /// thread the mediator delivers on.
        /// </summary>
        private readonly AsyncOperation operation;

        private readonly IWin32Service win32Service;

        /// <summary>
        /// One-second DispatcherTimer whose first tick closes the window in which configuration
        /// bags are accepted; it is started only in OnNavigatedTo.
        /// </summary>
        private readonly DispatcherTimer initializeTimer;

        /// <summary>
        /// Shared by the four toggle commands, the configuration handler, the timer tick and both
        /// navigation overrides, so a configuration bag cannot be applied between a toggle's flip
        /// and its save.
        /// </summary>
        private readonly object lockObject;

        private readonly IMediatorFacade mediatorFacade;

        private string title;

        /// <summary>
        /// False until the first timer tick or OnNavigatedFrom; no code here sets it back to false.
        /// </summary>
        private bool isInitialized;

        private bool enablePresence;

        private bool showDashboard;

        private bool showNotConnectedDevicesInDashboard;

        private bool autoCheckForUpdates;

        /// <summary>
        /// Not editable on this screen; it is taken from the incoming bag and copied into every
        /// save request so that saving a toggle carries it along.
        /// </summary>
        private Version introShownForVersion;

        private ICommand saveEnablePresenceCmd;

        private ICommand saveShowDashboardCmd;

        private ICommand saveShowNotConnectedDevicesInDashboardCmd;

        private ICommand saveAutoCheckForUpdatesCmd;

        private ICommand saveDiagnosticReportCmd;

        #endregion

        #region Constructors and Destructors

        public GeneralSettingsUserControlViewModel(IWin32Service win32Service, IMediatorFacade mediatorFacade)
        {
            this.lockObject = new object();
            this.win32Service = win32Service;
            this.mediatorFacade = mediatorFacade;

            this.title = "Settings";

            // Passing null gives the operation no user state; only the captured context matters
            // for the later Post calls.
            this.operation = AsyncOperationManager.CreateOperation(null);

            // Interval is one second; the Tick handler is attached here but the timer stays
            // stopped until navigation.
            this.initializeTimer = new DispatcherTimer { Interval = new TimeSpan(0, 0, 1) };
            this.initializeTimer.Tick += this.OnInitializeTimerTick;

            // Register to Mediator
            this.mediatorFacade.Register(this);

            // Request configuration messagebag
            this.mediatorFacade.NotifyColleagues("RequestConfigurationMessageBag", new RequestConfigurationMessageBag());
        }

        /// <summary>
        /// Runs only when the garbage collector finalizes the object; it detaches the tick handler
        /// and removes the instance from the mediator.
        /// </summary>
        ~GeneralSettingsUserControlViewModel()
        {
            this.initializeTimer.Tick -= this.OnInitializeTimerTick;

            this.mediatorFacade.Unregister(this);
        }
        #endregion

        #region Properties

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
        /// Runs on the dispatcher thread and stops the timer on its first tick, so each start
        /// yields at most one tick.
        /// </summary>
        private void OnInitializeTimerTick(object sender, EventArgs e)
        {
            lock (this.lockObject)
            {
                this.StopInitializeTimer();
            }
        }

        /// <summary>
        /// Both callers hold lockObject. IsInitialized is set before the timer stops, and both
        /// steps run even if the timer was already stopped.
        /// </summary>
        private void StopInitializeTimer()
        {
            this.IsInitialized = true;
            this.initializeTimer.Stop();
        }

        #region Properties

        /// <summary>
        /// Invoked by the mediator for bags published under this name; it copies all six values,
        /// including IsXpressDeployed, which SaveConfiguration never sends back.
        /// </summary>
        [MediatorMessageSink("UpdateConfigurationMessageBag")]
        private void UpdateConfigurationHandler(UpdateConfigurationMessageBag messageBag)
        {
            // Once IsInitialized is true, incoming configuration bags are ignored, so they can no
            // longer overwrite the toggles. Nothing here sets it back to false, so only bags that
            // arrive before the first timer tick, or before leaving the screen, are applied. This
            // check runs outside the lock, and again under it.
            if (this.IsInitialized)
            {
                return;
            }

            lock (this.lockObject)
            {
                if (this.IsInitialized)
                {
                    return;
                }

                this.ShowDashboard = messageBag.ShowDashboard;
                this.ShowNotConnectedDevicesInDashboard = messageBag.ShowNotConnectedDevicesInDashboard;
                this.AutoCheckForUpdates = messageBag.AutoCheckForUpdates;
                this.EnablePresence = messageBag.EnablePresence;
                this.IntroShownForVersion = messageBag.IntroShownForVersion;
                // The only place IsXpressDeployed changes, because its setter is private.
                this.IsXpressDeployed = messageBag.XpressDeployed;
            }
        }

        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged;
        /// the general toggles below behave the same way.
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

        public bool EnablePresence
        {
            get
            {
                return this.enablePresence;
            }

            set
            {
                this.enablePresence = value;
                this.RaisePropertyChanged("EnablePresence");
            }
        }

        public bool ShowDashboard
        {
            get
            {
                return this.showDashboard;
            }

            set
            {
                this.showDashboard = value;
                this.RaisePropertyChanged("ShowDashboard");
            }
        }

        public bool ShowNotConnectedDevicesInDashboard
        {
            get
            {
                return this.showNotConnectedDevicesInDashboard;
            }

            set
            {
                this.showNotConnectedDevicesInDashboard = value;
                this.RaisePropertyChanged("ShowNotConnectedDevicesInDashboard");
            }
        }

        public bool AutoCheckForUpdates
        {
            get
            {
                return this.autoCheckForUpdates;
            }

            set
            {
                this.autoCheckForUpdates = value;
                this.RaisePropertyChanged("AutoCheckForUpdates");
            }
        }

        public Version IntroShownForVersion
        {
            get
            {
                return this.introShownForVersion;
            }

            set
            {
                this.introShownForVersion = value;
                this.RaisePropertyChanged("IntroShownForVersion");
            }
        }

        private bool isNotBusy = true;
        public bool IsNotBusy
        {
            get
            {
                return this.isNotBusy;
            }

            private set
            {
                this.isNotBusy = value;
                this.RaisePropertyChanged("IsNotBusy");
            }
        }

        private bool isXpressDeployed;
        public bool IsXpressDeployed
        {
            get
            {
                return this.isXpressDeployed;
            }

            private set
            {
                this.isXpressDeployed = value;
                this.RaisePropertyChanged("IsXpressDeployed");
            }
        }

        /// <summary>
        /// Each command is created on the first get and cached, so every binding receives the same
        /// RelayCommand instance.
        /// </summary>
        public ICommand SaveEnablePresenceCmd
        {
            get
            {
                return this.saveEnablePresenceCmd ?? (this.saveEnablePresenceCmd = new RelayCommand(this.SaveEnablePresence));
            }
        }

        public ICommand SaveShowDashboardCmd
        {
            get
            {
                return this.saveShowDashboardCmd ?? (this.saveShowDashboardCmd = new RelayCommand(this.SaveShowDashboard));
            }
        }

        public ICommand SaveShowNotConnectedDevicesInDashboardCmd
        {
            get
            {
                return this.saveShowNotConnectedDevicesInDashboardCmd ?? (this.saveShowNotConnectedDevicesInDashboardCmd = new RelayCommand(this.SaveShowNotConnectedDevicesInDashboard));
            }
        }

        public ICommand SaveAutoCheckForUpdatesCmd
        {
            get
            {
                return this.saveAutoCheckForUpdatesCmd ?? (this.saveAutoCheckForUpdatesCmd = new RelayCommand(this.SaveAutoCheckForUpdates));
            }
        }

        public ICommand SaveDiagnosticReportCmd
        {
            get
            {
                return this.saveDiagnosticReportCmd ?? (this.saveDiagnosticReportCmd = new RelayCommand(this.SaveDiagnosticReport));
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Flips the stored value rather than reading one from the view, then saves. With
        /// EnablePresence false, invoking it sets true and sends a bag with EnablePresence true and
        /// the other four values as they were.
        /// </summary>
        private void SaveEnablePresence()
        {
            lock (this.lockObject)
            {
                this.EnablePresence = !this.EnablePresence;

                this.SaveConfiguration();
            }
        }

        /// <summary>
        /// Same flip-and-save pattern as SaveEnablePresence, applied to ShowDashboard.
        /// </summary>
        private void SaveShowDashboard()
        {
            lock (this.lockObject)
            {
                this.ShowDashboard = !this.ShowDashboard;

                this.SaveConfiguration();
            }
        }

        /// <summary>
        /// Same flip-and-save pattern, applied to ShowNotConnectedDevicesInDashboard.
        /// </summary>
        private void SaveShowNotConnectedDevicesInDashboard()
        {
            lock (this.lockObject)
            {
                this.ShowNotConnectedDevicesInDashboard = !this.ShowNotConnectedDevicesInDashboard;

                this.SaveConfiguration();
            }
        }

        /// <summary>
        /// Same flip-and-save pattern, applied to AutoCheckForUpdates.
        /// </summary>
        private void SaveAutoCheckForUpdates()
        {
            lock (this.lockObject)
            {
                this.AutoCheckForUpdates = !this.AutoCheckForUpdates;

                this.SaveConfiguration();
            }
        }

        /// <summary>
        /// Sends a full snapshot of five values, not just the one that changed, so the receiver
        /// gets the complete set each time. Callers invoke it while holding lockObject.
        /// </summary>
        private void SaveConfiguration()
        {
            var messageBag = new RequestConfigurationSaveMessageBag
                                 {
                                     ShowDashboard = this.ShowDashboard,
                                     ShowNotConnectedDevicesInDashboard = this.ShowNotConnectedDevicesInDashboard,
                                     AutoCheckForUpdates = this.AutoCheckForUpdates,
                                     EnablePresence = this.EnablePresence,
                                     IntroShownForVersion = this.IntroShownForVersion
                                 };

            this.mediatorFacade.NotifyColleagues("RequestConfigurationSaveMessageBag", messageBag);
        }

        /// <summary>
        /// Logs the interaction, then asks the Win32 service for a target path with a default name
        /// and a zip filter; a null result sends no request.
        /// </summary>
        private void SaveDiagnosticReport()
        {
            Logger.Write("[Track:UI Interaction.Save diagnostic report]", "RI");
            string fileName = this.win32Service.SaveFileDialog("RalmeVex Diagnostic Report.zip", "*.zip", "Zip Files | *.zip");
            if (fileName != null)
            {
                this.mediatorFacade.NotifyColleagues(
                    "RequestSaveDiagnosticReportMessageBag", new RequestSaveDiagnosticReportMessageBag { FileName = fileName });
            }
        }

        /// <summary>
        /// The bag is passed as Post's state and tested by type inside the callback, so a null bag
        /// sends nothing; a non-null bag becomes a Critical ErrorMessageRequest with the bag's
        /// error title and description, sent under the "ShowErrorMessage" token.
        /// </summary>
        [MediatorMessageSink("ReportGeneralSettingsReadErrorMessageBag")]
        private void ReportGeneralSettingsReadErrorMessageBag(ReportGeneralSettingsReadErrorMessageBag messageBag)
        {
            this.operation.Post(
                post =>
                    {
                        if (post is ReportGeneralSettingsReadErrorMessageBag)
                        {
                            Messenger.Default.Send(
                                    new HomeUserControlViewModel.ErrorMessageRequest(
                                    messageBag.Error.Title, messageBag.Error.Description, HomeUserControlViewModel.ErrorMessageRequest.SeverityLevel.Critical), 
                                    "ShowErrorMessage");
                        }
                    }, messageBag);
        }

        /// <summary>
        /// Same posting pattern as the read-error handler, for errors raised while writing general
        /// settings.
        /// </summary>
        [MediatorMessageSink("ReportGeneralSettingsWriteErrorMessageBag")]
        private void ReportGeneralSettingsWriteErrorMessageBag(ReportGeneralSettingsWriteErrorMessageBag messageBag)
        {
            this.operation.Post(
                post =>
                    {
                        if (post is ReportGeneralSettingsWriteErrorMessageBag)
                        {
                            Messenger.Default.Send(new HomeUserControlViewModel.ErrorMessageRequest(
                                messageBag.Error.Title, messageBag.Error.Description, HomeUserControlViewModel.ErrorMessageRequest.SeverityLevel.Critical), "ShowErrorMessage");
                        }
                    }, messageBag);
        }

        /// <summary>
        /// Same posting pattern again, for failures while saving the diagnostic report.
        /// </summary>
        [MediatorMessageSink("ReportDiagnosticReportErrorMessageBag")]
        [ExcludeFromCodeCoverage]
        private void ReportDiagnosticReportErrorMessageBag(ReportDiagnosticReportErrorMessageBag messageBag)
        {
            this.operation.Post(
                post =>
                    {
                        if (post is ReportDiagnosticReportErrorMessageBag)
                        {
                            Messenger.Default.Send(new HomeUserControlViewModel.ErrorMessageRequest(
                                messageBag.Error.Title, messageBag.Error.Description, HomeUserControlViewModel.ErrorMessageRequest.SeverityLevel.Critical), "ShowErrorMessage");
                        }
                    }, messageBag);
        }

        #endregion

        #region SoftphonesSettings

        /// <summary>
        /// Replaced by a new list on every softphone settings report, never modified in place.
        /// </summary>
        public List<SoftphoneSettingsItemViewModel> SoftphonesSettings { get; set; }

        /// <summary>
        /// Builds a three-level tree of softphones, their groups and each group's settings. A null
        /// collection at any level yields an empty list rather than an error. A softphone whose one
        /// group holds a bool setting and a setting of another type gets a group with one item and
        /// HasSettings true. If its only setting is of another type, the group is kept with no
        /// items and HasSettings is never set.
        /// </summary>
        [MediatorMessageSink("ReportSoftphoneSettingsMessageBag")]
        private void ReportSoftphoneSettings(ReportSoftphoneSettingsMessageBag bag)
        {
            // Items are gathered here and then copied into a plain List; assigning a new list and
            // raising the change makes bindings pick up the whole tree at once.
            var softphoneSettings = new System.Collections.ObjectModel.ObservableCollection<SoftphoneSettingsItemViewModel>();

            if (bag.SoftphoneIntegrationModels != null)
            {
                foreach (SoftphoneIntegrationDataModel model in bag.SoftphoneIntegrationModels)
                {
                    var softphoneSettingsItemViewModel = new SoftphoneSettingsItemViewModel();
                    var softphoneSettingGroups = new List<SoftphoneSettingsGroupItemViewModel>();

                    if (model.SoftphoneSettingGroups != null)
                    {
                        foreach (SoftphoneSettingsGroup softphoneSettingsGroup in model.SoftphoneSettingGroups)
                        {
                            var group = new SoftphoneSettingsGroupItemViewModel();
                            var settings = new List<BaseSoftphoneSettingsItemViewModel>();

                            if (softphoneSettingsGroup.Settings != null)
                            {
                                foreach (ISoftphoneSetting setting in softphoneSettingsGroup.Settings)
                                {
                                    // Returns null for any setting type without a view model, and
                                    // such settings are skipped.
                                    BaseSoftphoneSettingsItemViewModel settingViewModel = this.CreateSettingsItem(setting);

                                    if (settingViewModel != null)
                                    {
                                        settings.Add(settingViewModel);
                                        // Set once any setting in any group of this softphone
                                        // yields a view model; later settings leave it true.
                                        softphoneSettingsItemViewModel.HasSettings = true;
                                    }
                                }
                            }

                            group.Settings = settings;

                            softphoneSettingGroups.Add(group);
                        }
                    }

                    softphoneSettingsItemViewModel.SoftphoneName = model.SoftphoneName;
                    softphoneSettingsItemViewModel.SettingGroups = softphoneSettingGroups;
                    softphoneSettings.Add(softphoneSettingsItemViewModel);
                }
            }

            this.RaisePropertyChanged("HasSettings");
            this.SoftphonesSettings = new List<SoftphoneSettingsItemViewModel>(softphoneSettings);
            this.RaisePropertyChanged("SoftphonesSettings");
        }

        #endregion

        #region Control Handling

        /// <summary>
        /// Each visit requests fresh softphone settings and starts the timer, giving configuration
        /// bags one second to arrive.
        /// </summary>
        public override void OnNavigatedTo()
        {
            Messenger.Default.Send("FocusChanged", "SettingsViewGotFocus");
            // Send a request for new Softphone Settings
            this.mediatorFacade.NotifyColleagues("RequestSoftphoneSettingsMessageBag", new RequestSoftphoneSettingsMessageBag());

            lock (this.lockObject)
            {
                this.initializeTimer.Start();
            }
        }

        /// <summary>
        /// Ends the configuration window at once, even if the timer has not ticked yet.
        /// </summary>
        public override void OnNavigatedFrom()
        {
            lock (this.lockObject)
            {
                this.StopInitializeTimer();
            }
        }
        #endregion

        #region Softphone Settings

        /// <summary>
        /// Only BoolSoftphoneSetting is mapped; every other type returns null, which
        /// ReportSoftphoneSettings drops.
        /// </summary>
        private BaseSoftphoneSettingsItemViewModel CreateSettingsItem(ISoftphoneSetting setting)
        {
            if (setting is BoolSoftphoneSetting)
            {
                return this.CreateBoolSettingsItem((BoolSoftphoneSetting)setting);
            }

            return null;
        }

        private BoolSoftphoneSettingsItemViewModel CreateBoolSettingsItem(BoolSoftphoneSetting setting)
        {
            // The item receives the mediator, the setting itself and its current Value as a
            // separate argument.
            return new BoolSoftphoneSettingsItemViewModel(this.mediatorFacade, setting, setting.Value);
        }

        #endregion
    }
    #endregion
}
