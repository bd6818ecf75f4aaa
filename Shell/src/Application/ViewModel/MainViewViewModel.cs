/*
 * Backs the main window: it turns state that arrives as mediator messages (product name, update
 * info, rating info, errors, configuration) into bindable properties, and turns user commands into
 * mediator requests or Messenger string messages. The constructor registers with the default
 * Messenger and the mediator facade, then sends four request messages so that other colleagues
 * reply with their current state through the MediatorMessageSink handlers. Most handlers hand
 * their work to an AsyncOperation created during construction, so their property and collection
 * changes run on the synchronization context that was current when the object was built. The Title
 * and configuration handlers instead set properties directly on the thread that delivers the
 * message.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Shell.Application.Locator;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Types;
using Shell.Technical_Services;
using Shell.Technical_Services.Messaging;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Shell.Application.ViewModel
{
    /// <summary>
    /// This class contains properties that a View can data bind to.
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>

    public class MainViewViewModel : ViewModelBase
    {
        #region Member Variables
        private readonly IViewModelLocator locator;
        /// <summary>
        /// Created once in the constructor; every Post through it runs the callback on the
        /// synchronization context captured at that moment, not on the thread that delivered the
        /// message.
        /// </summary>
        private readonly AsyncOperation operation;
        /// <summary>
        /// Used to register this object's message sinks, to request initial state and to forward
        /// user commands; the finalizer unregisters through it.
        /// </summary>
        private readonly IMediatorFacade mediatorFacade;
        private string title;
        private bool showErrors;
        private bool showUpdateNotification;
        /// <summary>
        /// Kept between messages because UpdateConfigurationHandler reuses it; until update info
        /// arrives it is 0, so the update notification stays off.
        /// </summary>
        private int noOfUpdatesAvailable;
        private bool showRatingNotification;
        private int noOfProductRatingsAvailable;
        private HomeUserControlViewModel homeViewModel;

        #endregion
        /// <summary>
        /// Initializes a new instance of the MainViewModel class.
        /// </summary>

        public MainViewViewModel(IViewModelLocator locator, IMediatorFacade mediatorFacade)
        {
            this.locator = locator;
            this.mediatorFacade = mediatorFacade;
            // CreateOperation captures SynchronizationContext.Current; the null argument is only
            // the operation's user state.
            operation = AsyncOperationManager.CreateOperation(null);
            this.Errors = new ObservableCollection<ErrorItem>();
            // Messages sent with the token "ExitApplication" go to the string overload, which
            // posts the exit onto the captured context.
            Messenger.Default.Register<string>(this, "ExitApplication", ExitApplication);
            // Registering before the requests below lets replies that are delivered while a
            // request is still being sent reach this object's sinks.
            mediatorFacade.Register(this);
            mediatorFacade.NotifyColleagues("RequestProductNameMessageBag", new RequestProductNameMessageBag());
            mediatorFacade.NotifyColleagues("RequestProductUpdateInfoMessageBag", new RequestProductUpdateInfoMessageBag());
            mediatorFacade.NotifyColleagues("RequestNpsProductInfoMessageBag", new RequestNpsProductInfoMessageBag());
            mediatorFacade.NotifyColleagues("RequestErrorsMessageBag", new RequestErrorsMessageBag());

            // The attribute is read without inheritance; when the assembly carries none,
            // IsDevelopmentBuild keeps its default of false.
            var assemblyAttributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyBuildIdAttribute), false).Cast<AssemblyBuildIdAttribute>();
            if (assemblyAttributes.Any())
            {
                string buildId = assemblyAttributes.First().BuildId;
                // For example, "LocalBuild" or "Feature-Main-12" gives true, while "Release_3"
                // gives false; the Contains check is case-sensitive.
                if (buildId == "LocalBuild" || buildId.Contains("Main"))
                    this.IsDevelopmentBuild = true;
            }
        }

        /// <summary>
        /// Unregistration happens only when the garbage collector finalizes this object, not at any
        /// defined point in the application's lifetime.
        /// </summary>
        ~MainViewViewModel()
        {
            mediatorFacade.Unregister(this);
        }

        /// <summary>
        /// Set only in the constructor, from the build id attribute.
        /// </summary>
        public bool IsDevelopmentBuild { get; private set; }

        #region Mediator handlers

        /// <summary>
        /// Replaces the error list with the reported errors in reverse order and shows the error
        /// indicator only when at least one error is present.
        /// </summary>
        [MediatorMessageSink("ReportErrorsMessageBag")]
        private void ReportErrorsHandler(ReportErrorsMessageBag messageBag)
        {
            operation.Post(post =>
                               {
                                   // Post hands the message back as object, so it is cast again; a
                                   // null message leaves the current errors and ShowErrors
                                   // unchanged.
                                   var msgBag = post as ReportErrorsMessageBag;
                                   if (msgBag == null)
                                       return;

                                   // Clearing first makes the list mirror only the latest report
                                   // instead of accumulating earlier ones.
                                   this.Errors.Clear();
                            
                                   foreach (ErrorItem errorItem in msgBag.Errors)
                                   {
                                       // Inserting each item at index 0 reverses the order:
                                       // reported A, B, C are shown as C, B, A.
                                       this.Errors.Insert(0, errorItem);
                                   }

                                   this.ShowErrors = this.Errors.Count > 0;
                               }, messageBag);
        }

        /// <summary>
        /// Runs without posting, so Title changes on the thread that delivers the message.
        /// </summary>
        [MediatorMessageSink("UpdateProductNameMessageBag")]
        private void UpdateProductHandler(UpdateProductNameMessageBag messageBag)
        {
            this.Title = messageBag.Productname;
        }

        /// <summary>
        /// Counts the product infos that have an update and shows the notification only when the
        /// message's flag is set and the count is above zero. For example, 3 infos with 2 updates
        /// and the flag false give NoOfUpdatesAvailable 2 and ShowUpdateNotification false.
        /// </summary>
        [MediatorMessageSink("UpdateProductUpdateInfosMessageBag")]
        private void UpdateProductUpdateInfosMessageBag(UpdateProductUpdateInfosMessageBag updateMessageBag)
        {
            operation.Post(post =>
                               {
                                   var productUpdateInfos = post as UpdateProductUpdateInfosMessageBag;
                                   if (productUpdateInfos == null)
                                       return;

                                   var productUpdateInfoslist =
                                       (from i in productUpdateInfos.ProductInfos
                                        where i.IsUpdateAvailable
                                        select i).Select(p => p).ToList();

                                   // The stored count is later reused by
                                   // UpdateConfigurationHandler when the setting changes.
                                   this.NoOfUpdatesAvailable = productUpdateInfoslist.Count;
                                   this.ShowUpdateNotification = productUpdateInfos.ShowUpdateNotification && ((this.NoOfUpdatesAvailable > 0));
                               }, updateMessageBag);
        }

        [MediatorMessageSink("UpdateConfigurationMessageBag")]
        private void UpdateConfigurationHandler(UpdateConfigurationMessageBag messageBag)
        {
            // Combines the new auto-check setting with the last stored update count, so turning
            // the setting on with 2 pending updates shows the notification again without a new
            // update message.
            this.ShowUpdateNotification = messageBag.AutoCheckForUpdates && ((this.NoOfUpdatesAvailable > 0));
            //If for some reason the user visits the updates screen and then goes to settings and changes the setting.
            //Then we need to refresh the updates screen bindings to reflect the changes from the setting.
            this.RaisePropertyChanged("ShowUpdateNotification");
        }

        /// <summary>
        /// Counts the outstanding ratings: each unrated device info counts one, and the direct info
        /// adds one more when it is unrated. For example, 3 device infos with 1 rated and an
        /// unrated direct info give 2 + 1 = 3, and the rating notification is shown.
        /// </summary>
        [MediatorMessageSink("UpdateNpsProductInfoMessageBag")]
        private void UpdateNpsProductInfoMessageBag(UpdateNpsProductInfoMessageBag updateMessageBag)
        {
            operation.Post(post =>
            {
                var npsInfos = post as UpdateNpsProductInfoMessageBag;
                if (npsInfos == null)
                    return;

                int noRatingNpsCount = npsInfos.NpsDeviceInfo.Count(npsDeviceInfoDataModel => !npsDeviceInfoDataModel.IsRated);

                if (!npsInfos.NpsDirectInfo.IsRated)
                    noRatingNpsCount++;

                this.NoOfProductRatingsAvailable = noRatingNpsCount;
                this.ShowRatingNotification = noRatingNpsCount > 0;
            }, updateMessageBag);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Each setter below stores the value and raises PropertyChanged on every assignment, even
        /// when the value is the same as before.
        /// </summary>
        public string Title
        {
            get { return this.title; }
            set
            {
                title = value;
                RaisePropertyChanged("Title");
            }
        }

        public bool ShowErrors
        {
            get { return this.showErrors; }
            set
            {
                this.showErrors = value;
                RaisePropertyChanged("ShowErrors");
            }
        }

        public bool ShowUpdateNotification
        {
            get { return this.showUpdateNotification; }
            set
            {
                this.showUpdateNotification = value;
                RaisePropertyChanged("ShowUpdateNotification");
            }
        }

        public int NoOfUpdatesAvailable
        {
            get { return this.noOfUpdatesAvailable; }
            set
            {
                this.noOfUpdatesAvailable = value;
                RaisePropertyChanged("NoOfUpdatesAvailable");
            }
        }

        public bool ShowRatingNotification
        {
            get { return this.showRatingNotification; }
            set
            {
                this.showRatingNotification = value;
                RaisePropertyChanged("ShowRatingNotification");
            }
        }

        public int NoOfProductRatingsAvailable
        {
            get { return this.noOfProductRatingsAvailable; }
            set
            {
                this.noOfProductRatingsAvailable = value;
                RaisePropertyChanged("NoOfProductRatingsAvailable");
            }
        }

        public HomeUserControlViewModel HomeViewModel
        {
            get 
            { 
                return homeViewModel; 
            }
            set 
            { 
                homeViewModel = value;
                RaisePropertyChanged("HomeViewModel");
            }
        }

        /// <summary>
        /// Created in the constructor and changed in place by ReportErrorsHandler; assigning a new
        /// collection raises no change notification.
        /// </summary>
        public ObservableCollection<ErrorItem> Errors { get; set; }

        /// <summary>
        /// Each command is created on first access and cached, so every later read returns the same
        /// RelayCommand instance.
        /// </summary>
        private ICommand exitApplicationCmd;
        public ICommand ExitApplicationCmd
        {
            get { return this.exitApplicationCmd ?? (this.exitApplicationCmd = new RelayCommand(this.ExitApplication)); }
        }

        private ICommand openLogFileCmd;
        public ICommand OpenLogFileCmd
        {
            get { return this.openLogFileCmd ?? (this.openLogFileCmd = new RelayCommand(this.OpenLogFile)); }
        }

        private ICommand removeAllOfflineDevicesCmd;
        public ICommand RemoveAllOfflineDevicesCmd
        {
            get { return this.removeAllOfflineDevicesCmd ?? (this.removeAllOfflineDevicesCmd = new RelayCommand(this.RemoveAllOfflineDevices)); }
        }


        private ICommand openErrorCmd;
        public ICommand OpenErrorCmd
        {
            get { return this.openErrorCmd ?? (this.openErrorCmd = new RelayCommand(this.OpenError)); }
        }

        private ICommand resetErrorCmd;
        public ICommand ResetErrorCmd
        {
            get { return this.resetErrorCmd ?? (this.resetErrorCmd = new RelayCommand(this.ResetError)); }
        }

        private ICommand launchFenlarioComCmd;
        public ICommand LaunchFenlarioComCmd
        {
            get { return this.launchFenlarioComCmd ?? (this.launchFenlarioComCmd = new RelayCommand(this.LaunchFenlarioCom)); }
        }

        
        private ICommand navigateToDeviceHomeCommand;
        public ICommand NavigateToDeviceHomeCommand
        {
            get { return navigateToDeviceHomeCommand ?? (navigateToDeviceHomeCommand = new RelayCommand(NavigateToDeviceHomeView)); }
        }

        private ICommand navigateToGettingStartedCommand;
        public ICommand NavigateToGettingStartedCommand
        {
            get { return navigateToGettingStartedCommand ?? (navigateToGettingStartedCommand = new RelayCommand(NavigateToGettingStartedView)); }
        }

        private ICommand navigateToDevicePairingCommand;
        public ICommand NavigateToDevicePairingCommand
        {
            get { return navigateToDevicePairingCommand ?? (navigateToDevicePairingCommand = new RelayCommand(NavigateToDevicePairingView)); }
        }

        private ICommand navigateToGeneralSettingsCommand;
        public ICommand NavigateToGeneralSettingsCommand
        {
            get { return navigateToGeneralSettingsCommand ?? (navigateToGeneralSettingsCommand = new RelayCommand(NavigateToGeneralSettingsView)); }
        }

        private ICommand navigateToUpdatesCommand;
        public ICommand NavigateToUpdatesCommand
        {
            get { return navigateToUpdatesCommand ?? (navigateToUpdatesCommand = new RelayCommand(NavigateToUpdatesView)); }
        }

        private ICommand navigateToFeedbackCommand;
        public ICommand NavigateToFeedbackCommand
        {
            get { return navigateToFeedbackCommand ?? (navigateToFeedbackCommand = new RelayCommand(NavigateToFeedbackView)); }
        }


        #endregion

        #region Commands

        /// <summary>
        /// Callback for the "ExitApplication" Messenger token; the message text is ignored.
        /// Exceptions thrown by the exit are logged here rather than escaping from the posted
        /// callback.
        /// </summary>
        private void ExitApplication(string message)
        {
            operation.Post(a =>
                               {
                                   try
                                   {
                                       ExitApplication();
                                   }
                                   catch (Exception e)
                                   {
                                       Logger.Write(String.Format("MainViewViewModel.ExitApplication: Got an exception: {0}", e.Message));
                                   }
                               }, null);            
        }

        /// <summary>
        /// Writes the tracking entries under the "RI" category before sending the exit request,
        /// because the request may lead to shutdown before any later write could happen.
        /// </summary>
        private void ExitApplication()
        {
            Logger.Write("[Track:UI Interaction.Exit application]", "RI");
            //Write Stop of UI otherwise we might not have it, if app is exited via notification icon.
            Logger.Write("[Stop]", "RI");
            this.mediatorFacade.NotifyColleagues("RequestExitApplicationMessageBag", new RequestExitApplicationMessageBag());
        }

        /// <summary>
        /// The log file is opened by whichever colleague handles the request; this method only
        /// sends it.
        /// </summary>
        private void OpenLogFile()
        {
            this.mediatorFacade.NotifyColleagues("RequestOpenLogFileMessageBag", new RequestOpenLogFileMessageBag());
        }

        /// <summary>
        /// The devices are removed by whichever colleague handles the request; this object keeps no
        /// device state.
        /// </summary>
        private void RemoveAllOfflineDevices()
        {
            this.mediatorFacade.NotifyColleagues("RequestRemoveAllOfflineDevicesMessageBag", new RequestRemoveAllOfflineDevicesMessageBag());
        }

        /// <summary>
        /// Sends the string "ShowOrCloseErrorWindow" under the same token; only receivers
        /// registered for that token get it.
        /// </summary>
        private void OpenError()
        {
            Messenger.Default.Send<string>("ShowOrCloseErrorWindow", "ShowOrCloseErrorWindow");
        }

        /// <summary>
        /// Sends the same window message as OpenError first, then asks colleagues through the
        /// mediator to reset the errors.
        /// </summary>
        private void ResetError()
        {
            Messenger.Default.Send<string>("ShowOrCloseErrorWindow", "ShowOrCloseErrorWindow");
            this.mediatorFacade.NotifyColleagues("RequestErrorsResetMessageBag", new RequestErrorsResetMessageBag());
        }

        /// <summary>
        /// Logs a tracking entry, then sends the open-URL request through the static
        /// Mediator.Instance rather than the injected mediatorFacade.
        /// </summary>
        private void LaunchFenlarioCom()
        {
            Logger.Write("[Track:UI Interaction.Launch jabradotcom]", "RI");
            Mediator.Instance.NotifyColleagues("RequestOpenUrlMessageBag", new RequestOpenUrlMessageBag() {Url = "https://www.vendor.example/"});
        }

        /// <summary>
        /// Each navigation method logs a tracking entry, then sends the message "Navigating" under
        /// a token that names the target view; receivers registered for that token perform the
        /// navigation.
        /// </summary>
        private void NavigateToDeviceHomeView()
        {
            Logger.Write("[Track:UI Interaction.Device page]", "RI");
            Messenger.Default.Send<string>("Navigating", "NavigateToDeviceHomeView");
        }

        private void NavigateToGettingStartedView()
        {
            Logger.Write("[Track:UI Interaction.Help page]", "RI");
            Messenger.Default.Send<string>("Navigating", "NavigateToGettingStartedView");
        }

        private void NavigateToDevicePairingView()
        {
            Logger.Write("[Track:UI Interaction.Bluetooth page]", "RI");
            Messenger.Default.Send<string>("Navigating", "NavigateToDevicePairingView");
        }

        private void NavigateToGeneralSettingsView()
        {
            Logger.Write("[Track:UI Interaction.Settings page]", "RI");
            Messenger.Default.Send<string>("Navigating", "NavigateToGeneralSettingsView");
        }

        private void NavigateToUpdatesView()
        {
            Logger.Write("[Track:UI Interaction.Updates page]", "RI");
            Messenger.Default.Send<string>("Navigating", "NavigateToUpdatesView");
        }

        /// <summary>
        /// Follows the same pattern as the other navigation methods, using the token
        /// "NavigateToFeedbackView".
        /// </summary>
        private void NavigateToFeedbackView()
        {
            Logger.Write("[Track:UI Interaction.Feedback page]", "RI");
            Messenger.Default.Send<string>("Navigating", "NavigateToFeedbackView");
        }
        #endregion

    }
}
