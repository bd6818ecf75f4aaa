using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Shell.Application.Locator;
using Shell.Application.ViewModel.DialogBoxes;
using Shell.Application.ViewModel.Intro;
using Shell.Application.ViewModel.Menu;
using Shell.Domain.DataTransferObjects;
using Shell.Foundation.Win32Service;
using Shell.Technical_Services.Messaging;
using System.Diagnostics.CodeAnalysis;

namespace Shell.Application.ViewModel
{
    /// <summary>
    /// Home ViewModel - All Content viewModels are rendered in this viewContainer.
    /// </summary>
    public class HomeUserControlViewModel : ViewModelBase
    {
        #region Private Fields

        /// <summary>
        /// View model locator - providing viewModels.
        /// </summary>
        private IViewModelLocator locator;

        /// <summary>
        /// Win32 service for controlling windows.
        /// </summary>
        private IWin32Service win32Service;

        /// <summary>
        /// Lookup dictionary used for device rotation.
        /// </summary>
        private Dictionary<object, DeviceCentricTileViewModel> viewModelsDictionary;
        /// <summary>
        /// Async Operation
        /// </summary>
        private AsyncOperation operation;
        /// <summary>
        /// Content view requested while blocked by dialog
        /// </summary>
        private ContentViewModel pendingContentViewRequest;

        /// <summary>
        /// Flag indicating if introduction was opened from help menu.
        /// </summary>
        private bool introductionOpenedFromHelpMenu;

        /// <summary>
        /// Mediator facade
        /// </summary>
        private IMediatorFacade mediatorFacade;

        /// <summary>
        /// Title of current view
        /// </summary>
        private string title;

        /// <summary>
        /// Flag indicating if navigation is blocked by a modal dialog
        /// </summary>
        private bool isNavigationBlockedByModalDialog;

        /// <summary>
        /// Flag indicating if focus is on the device bar
        /// </summary>
        private bool deviceBarHasFocus;

        /// <summary>
        /// Flag indicating attached Fenlario devices.
        /// </summary>
        private bool showAttachedFenlarioDevices;

        /// <summary>
        /// Currently selected device.
        /// </summary>
        private DeviceCentricTileViewModel selectedDevice;

        /// <summary>
        /// Current view shown in "home" viewContainer.
        /// </summary>
        private ContentViewModel currentViewModel;

        /// <summary>
        /// View model for dialog
        /// </summary>
        private ViewModelBase currentDialogViewModel;

        /// <summary>
        /// Command triggered when new device is selected.
        /// </summary>
        private ICommand selectedDeviceChangedCmd;

        #endregion Private Fields

        #region Constructor

        /// <summary>
        /// Injector: Initializes HomeViewModel.
        /// </summary>
        /// <param name="locator">View Model locator.</param>
        /// <param name="win32Service">Win32 Service</param>
        /// <param name="mediatorFacade">Mediator facade</param>		
        public HomeUserControlViewModel(IViewModelLocator locator, IWin32Service win32Service, IMediatorFacade mediatorFacade)
        {
            this.locator = locator;
            this.win32Service = win32Service;
            this.mediatorFacade = mediatorFacade;
            // Captures the current SynchronizationContext, so it must be created on the UI thread.
            // Handlers that go through Post then run on that thread. The handlers that do not post
            // run on whatever thread sends the message.
            this.operation = AsyncOperationManager.CreateOperation(null);
            this.viewModelsDictionary = new Dictionary<object, DeviceCentricTileViewModel>();
            this.DeviceCentricElements = new ObservableCollection<DeviceCentricTileViewModel>();

            // Each registration matches only messages sent with the same token string. Renaming a
            // token on one side silently breaks the link.
            Messenger.Default.Register<string>(this, "NavigateOpenIntroductionView", this.NavigateOpenIntroductionView);
            Messenger.Default.Register<string>(this, "NavigateCloseIntroductionView", this.NavigateCloseIntroductionView);
            Messenger.Default.Register<string>(this, "NavigateToDeviceHomeView", this.NavigateToDeviceHomeView);
            Messenger.Default.Register<string>(this, "NavigateToGettingStartedView", this.NavigateToGettingStartedView);
            Messenger.Default.Register<string>(this, "NavigateToDevicePairingView", this.NavigateToDevicePairingView);
            Messenger.Default.Register<string>(this, "NavigateToGeneralSettingsView", this.NavigateToGeneralSettingsView);
            Messenger.Default.Register<string>(this, "NavigateToUpdatesView", this.NavigateToUpdatesView);
            Messenger.Default.Register<string>(this, "NavigateToFeedbackView", this.NavigateToFeedbackView);

			Messenger.Default.Register<string>(this, "DialogRequestApplySettings", this.DialogRequestApplySettings);
			Messenger.Default.Register<string>(this, "DialogRequestExitSettingsNoApply", this.DialogRequestExitSettingsNoApply);
			Messenger.Default.Register<string>(this, "DialogRequestCancelApplySettings", this.DialogRequestCancelApplySettings);

            Messenger.Default.Register<string>(this, "DialogRequestErrorMessageConfirmed", this.DialogRequestErrorMessageConfirmed);
            Messenger.Default.Register<string>(this, "DialogRequestLaunchFwuFailedCancel", this.DialogRequestLaunchFwuFailedCancel);

            Messenger.Default.Register<string>(this, "DialogRequestProductRegistrationRegister", this.DialogRequestProductRegistrationRegister);
            Messenger.Default.Register<string>(this, "DialogRequestProductRegistrationClose", this.DialogRequestProductRegistrationClose);

            Messenger.Default.Register<string>(this, "ShowApplySettingsDialog", this.ShowApplySettingsDialog);
            Messenger.Default.Register<ErrorMessageRequest>(this, "ShowErrorMessage", this.ShowErrorMessage);

            // No token, so this receives every DeviceNavigationRequest sent to the default
            // messenger without a token.
            Messenger.Default.Register<DeviceNavigationRequest>(this, this.NavigateToSpecificDeviceById);

            // Registered before the requests below are sent, so replies delivered during
            // NotifyColleagues reach CreateOrUpdateDeviceDataModelHandler,
            // UpdateConfigurationHandler and UpdateShowProductRegistration.
            mediatorFacade.Register(this);
            mediatorFacade.NotifyColleagues("RequestDeviceDataModelUpdateMessageBag", new RequestDeviceDataModelUpdateMessageBag());
            mediatorFacade.NotifyColleagues("RequestConfigurationMessageBag", new RequestConfigurationMessageBag());
            mediatorFacade.NotifyColleagues("RequestShowProductRegistrationFormMessageBag", new RequestShowProductRegistrationFormMessageBag());
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~HomeUserControlViewModel()
        {
            // Runs on the finalizer thread, at a time the garbage collector chooses.
            this.mediatorFacade.Unregister(this);
        }

        #endregion Constructor

        #region Public Properties

        /// <summary>
        /// Collection of all available devices for device bar.
        /// </summary>
        public ObservableCollection<DeviceCentricTileViewModel> DeviceCentricElements { get; set; }

        /// <summary>
        /// Title of current view
        /// </summary>
        public string Title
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
                    this.RaisePropertyChanged(() => this.Title);
                }
            }
        }

        /// <summary>
        /// Flag indicating if navigation is blocked by a modal dialog
        /// </summary>
        public bool IsNavigationBlockedByModalDialog
        {
            get
            {
                return this.isNavigationBlockedByModalDialog;
            }

            private set
            {
                if (this.isNavigationBlockedByModalDialog != value)
                {
                    this.isNavigationBlockedByModalDialog = value;
                    this.RaisePropertyChanged(() => this.IsNavigationBlockedByModalDialog);
                }
            }
        }

        /// <summary>
        /// Flag indicating if focus is on the device bar
        /// </summary>
        public bool DeviceBarHasFocus
        {
            get
            {
                return this.deviceBarHasFocus;
            }

            private set
            {
                if (this.deviceBarHasFocus != value)
                {
                    this.deviceBarHasFocus = value;
                    this.RaisePropertyChanged(() => this.DeviceBarHasFocus);
                }
            }
        }

        /// <summary>
        /// Flag indicating attached Fenlario devices.
        /// </summary>
        public bool ShowAttachedFenlarioDevices
        {
            get
            {
                return this.showAttachedFenlarioDevices;
            }

            set
            {
                // Raised on every assignment, even when the value does not change.
                this.showAttachedFenlarioDevices = value;
                this.RaisePropertyChanged(() => this.ShowAttachedFenlarioDevices);
            }
        }

        /// <summary>
        /// Currently selected device.
        /// </summary>
        public DeviceCentricTileViewModel SelectedDevice
        {
            get
            {
                return this.selectedDevice;
            }

            set
            {
                // Changing the selection alone does not navigate. Navigation happens through
                // SelectedDeviceChangedCmd or the handlers.
                if (this.selectedDevice != value)
                {
                    this.selectedDevice = value;
                    this.RaisePropertyChanged(() => this.SelectedDevice);
                }
            }
        }

        /// <summary>
        /// Current view shown in "home" viewContainer.
        /// </summary>
        public ContentViewModel CurrentViewModel
        {
            get
            {
                return this.currentViewModel;
            }

            set
            {
                if (this.currentViewModel != value)
                {
                    // The old view is told it is leaving before the field changes, so it still is
                    // CurrentViewModel during OnNavigatedFrom.
                    if (this.currentViewModel != null)
                    {
                        this.currentViewModel.OnNavigatedFrom();
                    }

                    // Null is treated like a device page. The device bar gets focus whenever no
                    // content page is shown.
                    if (value == null || value is DeviceCentricTileViewModel)
                    {
                        Messenger.Default.Send("FocusChanged", "DeviceBarGotFocus");
                        this.DeviceBarHasFocus = true;
                    }
                    else
                    {
                        this.DeviceBarHasFocus = false;
                    }

                    this.currentViewModel = value;

                    if (this.currentViewModel != null)
                    {
                        this.currentViewModel.OnNavigatedTo();

                        // The title is copied once per navigation. A later change to the view's
                        // own Title is not reflected here.
                        this.Title = this.currentViewModel.Title;
                    }
                    else
                    {
                        this.Title = null;
                    }

                    // Raised last, so bindings see Title and DeviceBarHasFocus already updated for
                    // the new view.
                    this.RaisePropertyChanged(() => this.CurrentViewModel);
                }
            }
        }

        /// <summary>
        /// View model for dialog
        /// </summary>
        public ViewModelBase CurrentDialogViewModel
        {
            get
            {
                return this.currentDialogViewModel;
            }

            set
            {
                if (this.currentDialogViewModel != value)
                {
                    this.currentDialogViewModel = value;
                    // Assigning null is the only way navigation is unblocked. A held request is
                    // not replayed here.
                    this.IsNavigationBlockedByModalDialog = (this.currentDialogViewModel != null);
                    this.RaisePropertyChanged(() => this.CurrentDialogViewModel);
                }
            }
        }
        #endregion Public Properties

        #region Interface implementation
        #region Cross-component Messaging

        /// <summary>
        /// Go To DeviceHomeView
        /// </summary>
        /// <param name="message">message data</param>
        private void NavigateToDeviceHomeView(string message)
        {
            this.operation.Post(
            post =>
            {
                // Any device page counts, not only the selected one, so a device page already
                // shown is not switched to another device.
                if (this.CurrentViewModel is DeviceCentricTileViewModel)
                {
                    return;
                }

                // Null when no devices exist. CurrentViewModel then becomes null, which gives the
                // device bar focus and clears the title.
                var selectedDevice = this.SelectedDevice ?? this.DeviceCentricElements.FirstOrDefault();

                // Resolve navigation if blocked by a dialog
                if (!this.ResolveNavigation())
                {
                    // Only one request is kept. A later blocked request overwrites this one, and
                    // only the apply or exit-without-apply answers ever perform it.
                    this.pendingContentViewRequest = selectedDevice;
                    return;
                }

                this.CurrentViewModel = selectedDevice;
            },
            message);
        }

        /// <summary>
        /// Go To GettingStartedView
        /// </summary>
        /// <param name="message">message data</param>
        private void NavigateToGettingStartedView(string message)
        {
            this.operation.Post(
                post =>
                {
                    if (this.CurrentViewModel is GettingStartedControlViewModel)
                    {
                        return;
                    }

                    // Resolve navigation if blocked by a dialog
                    if (!this.ResolveNavigation())
                    {
                        this.pendingContentViewRequest = this.locator.GettingStartedControlViewModel;
                        return;
                    }

                    this.CurrentViewModel = this.locator.GettingStartedControlViewModel;
                },
                message);
        }

        /// <summary>
        /// Go To DevicePairingView
        /// </summary>
        /// <param name="message">message data</param>
        private void NavigateToDevicePairingView(string message)
        {
            this.operation.Post(
                post =>
                {
                    if (this.CurrentViewModel is DevicePairingUserControlViewModel)
                    {
                        return;
                    }

                    // Resolve navigation if blocked by a dialog
                    if (!this.ResolveNavigation())
                    {
                        this.pendingContentViewRequest = this.locator.DevicePairingUserControlViewModel;
                        return;
                    }

                    this.CurrentViewModel = this.locator.DevicePairingUserControlViewModel;
                },
                message);
        }

        /// <summary>
        /// Go To GeneralSettingsView
        /// </summary>
        /// <param name="message">message data</param>
        private void NavigateToGeneralSettingsView(string message)
        {
            this.operation.Post(
                post =>
                {
                    if (this.CurrentViewModel is GeneralSettingsUserControlViewModel)
                    {
                        return;
                    }

                    // Resolve navigation if blocked by a dialog
                    if (!this.ResolveNavigation())
                    {
                        this.pendingContentViewRequest = this.locator.GeneralSettingsUserControlViewModel;
                        return;
                    }

                    this.CurrentViewModel = this.locator.GeneralSettingsUserControlViewModel;
                },
                message);
        }

        /// <summary>
        /// Go To UpdatesView
        /// </summary>
        /// <param name="message">message data</param>
        private void NavigateToUpdatesView(string message)
        {
            this.operation.Post(
                post =>
                {
                    if (this.CurrentViewModel is UpdatesUserControlViewModel)
                    {
                        return;
                    }

                    // Resolve navigation if blocked by a dialog
                    if (!this.ResolveNavigation())
                    {
                        this.pendingContentViewRequest = this.locator.UpdatesUserControlViewModel;
                        return;
                    }

                    this.CurrentViewModel = this.locator.UpdatesUserControlViewModel;
                },
                message);
        }

        /// <summary>
        /// Go To FeedbackView
        /// </summary>
        /// <param name="message">message data</param>
        private void NavigateToFeedbackView(string message)
        {
            this.operation.Post(
                post =>
                {
                    if (this.CurrentViewModel is FeedbackUserControlViewModel)
                    {
                        return;
                    }

                    // Resolve navigation if blocked by a dialog
                    if (!this.ResolveNavigation())
                    {
                        this.pendingContentViewRequest = this.locator.FeedbackUserControlViewModel;
                        return;
                    }

                    this.CurrentViewModel = this.locator.FeedbackUserControlViewModel;
                },
                message);
        }

        /// <summary>
        /// Instruct homeView to go to "first" view.
        /// Called when intro view/windows are closed.
        /// </summary>
        /// <param name="message">message data</param>
        private void NavigateCloseIntroductionView(string message)
        {
            this.operation.Post(
                post =>
                {
                    // A close request is ignored unless the introduction is actually shown.
                    if (!(this.CurrentViewModel is IntroSliderViewModel))
                    {
                        return;
                    }

                    if (this.introductionOpenedFromHelpMenu)
                    {
                        this.introductionOpenedFromHelpMenu = false;

                        this.CurrentViewModel = this.locator.GettingStartedControlViewModel;
                    }
                    else
                    {
                        // Reached when the introduction was opened at startup by
                        // UpdateConfigurationHandler, which does not set the help-menu flag.
                        this.CurrentViewModel = this.SelectedDevice ?? this.DeviceCentricElements.FirstOrDefault();
                    }
                },
                message);
        }

        /// <summary>
        /// Instruct homeView to show introduction view.
        /// </summary>
        /// <param name="message">message data</param>
        private void NavigateOpenIntroductionView(string message)
        {
            this.operation.Post(
                post =>
                {
                    // Bypasses ResolveNavigation, so the introduction opens even over a dialog or
                    // unsaved settings.
                    this.CurrentViewModel = this.locator.IntroSliderViewModel;
                    // Set after the view change. Closing the introduction then returns to Getting
                    // Started instead of a device page.
                    this.introductionOpenedFromHelpMenu = true;
                },
                message);
        }

        /// <summary>
        /// Cross-component Messaging - Default recipient
        /// </summary>
        /// <param name="message">The data.</param>
        private void NavigateToSpecificDeviceById(DeviceNavigationRequest message)
        {
            this.operation.Post(
                post =>
                {
                    // The posted state is the original request.
                    var deviceNavigationRequest = (DeviceNavigationRequest)post;
                    // An unknown device id falls back to the first device, or to null when the bar
                    // is empty.
                    var selectedDevice = this.DeviceCentricElements.FirstOrDefault(sd => sd.Id == deviceNavigationRequest.DeviceId)
                                      ?? this.DeviceCentricElements.FirstOrDefault();

                    // Resolve navigation if blocked by a dialog
                    if (!this.ResolveNavigation())
                    {
                        this.pendingContentViewRequest = selectedDevice;
                        return;
                    }

                    this.CurrentViewModel = selectedDevice;
                    // The bar selection follows only when navigation succeeds. For a held request,
                    // ChangeToRequestedContentViewIfAny sets it later.
                    this.SelectedDevice = selectedDevice;
                },
                message);
        }

        /// <summary>
        /// Show "Apply settings" dialog
        /// </summary>
        /// <param name="message">Message data</param>
        private void ShowApplySettingsDialog(string message)
        {
            // Create a new active settings dialog (with no actions, just progress)
            this.CurrentDialogViewModel = new ApplySettingsViewModel(this.mediatorFacade, true)
            {
                ShowProgressUi = false
            };
        }

        /// <summary>
        /// Show an error message in a dialog box
        /// </summary>
        /// <param name="errorMessageRequest">The message details</param>
        private void ShowErrorMessage(ErrorMessageRequest errorMessageRequest)
        {
            // Severity is compared by enum order (Info below Critical). While an error dialog is
            // open, Info requests are dropped and Critical ones are dropped only when the text is
            // identical.
            var currentErrorMessageDialog = this.CurrentDialogViewModel as ErrorMessageViewModel;

            // Is an error message dialog currently shown?
            if (currentErrorMessageDialog != null)
            {
                // Requested severity equal/above ignore severity level?
                if (errorMessageRequest.Severity >= ErrorMessageRequest.SeverityLevel.Critical)
                {
                    // Ignore all requests if the message is the same
                    if (currentErrorMessageDialog.Message == errorMessageRequest.Message)
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            // An open apply-settings dialog is reset and closed first, so it shows no progress if
            // it is reused. Other dialog types are simply replaced below.
            var currentSettingsDialog = this.CurrentDialogViewModel as ApplySettingsViewModel;
            if (currentSettingsDialog != null)
            {
                // Setting dialog is back in non-progress mode
                currentSettingsDialog.ShowProgressUi = false;
                this.CurrentDialogViewModel = null;
            }

            // Create a new active error message dialog
            this.CurrentDialogViewModel = new ErrorMessageViewModel(errorMessageRequest.Title, errorMessageRequest.Message);
        }

        /// <summary>
        /// Handle user requests to apply settings in unsaved changes dialog
        /// </summary>
        /// <param name="message">Message data</param>
        private void DialogRequestApplySettings(string message)
        {
            // Navigate to current view if it is a device page
            var currentViewModel = this.CurrentViewModel as DeviceCentricTileViewModel;
			if (currentViewModel != null)
			{
                // The dialog is not closed here. It stays until a ReportApplyProgress message with
                // CloseDialog arrives.
                Messenger.Default.Send(currentViewModel.Id, "ApplySettings");
			}

            // Switches to the held view right after asking the device to apply, without waiting
            // for the apply to finish.
            this.ChangeToRequestedContentViewIfAny();
        }

		/// <summary>
		/// Handle user requests to exit settings (without applying changed settings) in the unsaved changes dialog
		/// </summary>
		/// <param name="message">Message data</param>
		private void DialogRequestExitSettingsNoApply(string message)
		{
            // Current dialog will be an 'apply settings' - dialog that needs canceling before continue
            var currentApplySettingsDialog = this.CurrentDialogViewModel as ApplySettingsViewModel;
            if (currentApplySettingsDialog != null)
            {
                // Action dialog back in non-progress mode, close it
                currentApplySettingsDialog.ShowProgressUi = false;
                // Closed before the device page is told, so navigation is no longer blocked when
                // the pending view is shown below.
                this.CurrentDialogViewModel = null;
			}

            // Navigate to current view if it is a device page
            var currentViewModel = this.CurrentViewModel as DeviceCentricTileViewModel;
			if (currentViewModel != null)
			{
				// The device id is sent with the "ExitSettingsNoApply" token so only that device
				// page drops its changes.
				Messenger.Default.Send(currentViewModel.Id, "ExitSettingsNoApply");
			}

			this.ChangeToRequestedContentViewIfAny();
		}

		/// <summary>
		/// Handle user requests to cancel (stay on page and keep unsaved settings changed) in the unsaved changes dialog
		/// </summary>
		/// <param name="message">Message data</param>
		private void DialogRequestCancelApplySettings(string message)
		{
			// Current view is not pending
			this.pendingContentViewRequest = null;

            // Current dialog will be an 'apply settings' - dialog that needs canceling before continue
            var currentApplySettingsDialog = this.CurrentDialogViewModel as ApplySettingsViewModel;
            if (currentApplySettingsDialog != null)
            {
                // Action dialog back in non-progress mode, close it
                currentApplySettingsDialog.ShowProgressUi = false;
                this.CurrentDialogViewModel = null;
			}

            var currentViewModel = this.CurrentViewModel as DeviceCentricTileViewModel;
            if (currentViewModel != null)
            {
                // A click in the device bar may already have moved the selection to another device
                // while navigation was held. This puts the selection back on the page still shown.
                this.SelectedDevice = currentViewModel;

                // Make sure focus is on device bar - eg. when a device has just been removed
                Messenger.Default.Send("FocusChanged", "DeviceBarGotFocus");
			}
		}

        /// <summary>
        /// Handle user requests to close error message dialog
        /// </summary>
        /// <param name="message">Message data</param>
        private void DialogRequestErrorMessageConfirmed(string message)
        {
            // Only the dialog is closed. A held navigation stays pending.
            this.CurrentDialogViewModel = null;
        }

        /// <summary>
        /// Handle user requests to close launchFwuFailed dialog
        /// </summary>
        /// <param name="message">Message data</param>
        private void DialogRequestLaunchFwuFailedCancel(string message)
        {
            this.CurrentDialogViewModel = null;
        }

        /// <summary>
        /// Open product registration website
        /// </summary>
        /// <param name="message">The message</param>
        private void DialogRequestProductRegistrationRegister(string message)
        {
            // The dialog is closed before the URL is requested, so navigation is unblocked
            // whatever happens with the browser.
            this.CurrentDialogViewModel = null;

            // Trigger opening website
            this.mediatorFacade.NotifyColleagues("RequestOpenUrlMessageBag", new RequestOpenUrlMessageBag()
            {
                Url = "https://www.vendor.example/product-registration?utm_source=newsletter&utm_medium=Email&utm_campaign=companionapp&utm_term=signup"
            });
        }

        /// <summary>
        /// Go back to previous view
        /// </summary>
        /// <param name="message">The message</param>
        private void DialogRequestProductRegistrationClose(string message)
        {
            this.CurrentDialogViewModel = null;
        }
        #endregion Cross-component Messaging

        #region UI Commands

        /// <summary>
        /// Command triggered when new device is selected.
        /// </summary>
        public ICommand SelectedDeviceChangedCmd
        {
            get
            {
                // Created once and reused, so bindings always see the same command instance.
                return this.selectedDeviceChangedCmd ?? (this.selectedDeviceChangedCmd = new RelayCommand(this.NavigateToDeviceView));
            }
        }

        /// <summary>
        /// Switch to device home view 
        /// </summary>
        private void NavigateToDeviceView()
        {
            // Reference comparison. Reselecting the device already shown does nothing.
            if (this.CurrentViewModel == this.SelectedDevice)
            {
                return;
            }

            // Resolve navigation if blocked by a dialog
            if (!this.ResolveNavigation())
            {
                // The bar selection has already moved to the new device even though the page
                // stays. DialogRequestCancelApplySettings puts it back.
                this.pendingContentViewRequest = this.SelectedDevice;
                return;
            }

            // A null SelectedDevice shows no page and gives the device bar focus.
            this.CurrentViewModel = this.SelectedDevice;
        }
        #endregion UI Commands
        #endregion Interface implementation

        #region Mediator messaging methods

        /// <summary>
        /// Provides information about settings apply progress
        /// </summary>
        /// <param name="messageBag">The messageBag</param>
        [MediatorMessageSink("ReportApplyProgressMessageBag")]
        private void ReportApplyProgress(ReportApplyProgressMessageBag messageBag)
        {
            // Not posted, so this runs on the sending thread.
            var currentSettingsDialog = this.CurrentDialogViewModel as ApplySettingsViewModel;
            if (messageBag.CloseDialog)
            {
                // Remove the dialog or if this has been triggered without the dialog
                this.CurrentDialogViewModel = null;

                // Switch away from dialog lock if needed
                var deviceViewModel = this.CurrentViewModel as DeviceCentricTileViewModel;
                if (deviceViewModel != null)
                {
                    // Resets a device page to its home tab once applying ends.
                    deviceViewModel.IsHomeTab = true;
                }
            }
            else
            {
                // Update the dialog if it already exists, else create a new one
                if (currentSettingsDialog != null)
                {
                    currentSettingsDialog.ShowProgressUi = true;
                    currentSettingsDialog.Progress = messageBag.Progress;
                    currentSettingsDialog.IsCancelEnabled = messageBag.IsCancelEnabled;
                }
                else
                {
                    // Created when no apply-settings dialog is open. Any other dialog is replaced.
                    currentSettingsDialog = new ApplySettingsViewModel(this.mediatorFacade, false)
                    {
                        ShowProgressUi = true
                    };
                    this.CurrentDialogViewModel = currentSettingsDialog;
                }
            }
        }

        /// <summary>
        /// Sink for receiving DeviceDataModel created/updated messages.
        /// If DeviceDataModel viewModel does not exist - create one - otherwise just update it.
        /// </summary>
        /// <param name="createOrUpdateDeviceDataModelMessageBag">The messageBag.</param>
        [MediatorMessageSink("CreateOrUpdateDeviceDataModelMessageBag")]
        private void CreateOrUpdateDeviceDataModelHandler(CreateOrUpdateDeviceDataModelMessageBag createOrUpdateDeviceDataModelMessageBag)
        {
            this.operation.Post(
            post =>
            {
                var message = post as CreateOrUpdateDeviceDataModelMessageBag;
                // Messages without a device model are ignored.
                if (message == null || message.DeviceDataModel == null)
                {
                    return;
                }

                // Discard enabler and BLE enabler
                if (message.DeviceDataModel.IsEnabler || message.DeviceDataModel.IsBleEnabler)
                {
                    return;
                }

                bool isActivatingDevice;

                bool isNewDevice;
                DeviceCentricTileViewModel deviceCentricTileViewModel;
                if (this.viewModelsDictionary.ContainsKey(message.DeviceDataModel.Id))
                {
                    deviceCentricTileViewModel = this.viewModelsDictionary[message.DeviceDataModel.Id];
                    isNewDevice = false;

                    // Read before the tile is updated from the message, so IsOffline still holds
                    // the previous state. This is true only when a known device goes from offline
                    // to online.
                    isActivatingDevice = deviceCentricTileViewModel.IsOffline
                                            && !message.DeviceDataModel.IsOffline;

                    DeviceCentricTileViewModelBuilder.UpdateDeviceCentricTileViewModel(message.DeviceDataModel, deviceCentricTileViewModel, this.mediatorFacade);
                }
                else
                {
                    deviceCentricTileViewModel = DeviceCentricTileViewModelBuilder.CreateDeviceCentricTileViewModel(message.DeviceDataModel, this.win32Service, this.mediatorFacade);
                    isNewDevice = true;
                    // For a new tile, "activating" simply means it arrived already online.
                    isActivatingDevice = deviceCentricTileViewModel.IsOnline;

                    this.DeviceCentricElements.Add(deviceCentricTileViewModel);
                    // The dictionary and the collection must stay in step. The collection gives
                    // bar order (arrival order), and the dictionary gives lookup by Id.
                    this.viewModelsDictionary[message.DeviceDataModel.Id] = deviceCentricTileViewModel;
                }

                // Set visibility of the DeviceCentricTileViewModel collection based on whether we have Fenlario devices to show or not
                this.ShowAttachedFenlarioDevices = this.viewModelsDictionary.Count > 0;

                // Automatic device selection and navigation happen only while a device page or no
                // page is shown. The other pages are never replaced by device arrivals.
                if (!(this.CurrentViewModel is GettingStartedControlViewModel) &&
                    !(this.CurrentViewModel is GeneralSettingsUserControlViewModel) &&
                    !(this.CurrentViewModel is DevicePairingUserControlViewModel) &&
                    !(this.CurrentViewModel is UpdatesUserControlViewModel) &&
                    !(this.CurrentViewModel is FeedbackUserControlViewModel) &&
                    !(this.CurrentViewModel is IntroSliderViewModel))
                {
                    var deviceViewModel = this.CurrentViewModel as DeviceCentricTileViewModel;

                    // If current view is a device model and tab is not device home - then don't change anything
                    if (deviceViewModel != null && !deviceViewModel.IsHomeTab)
                    {
                        // ignore
                    }
                    else
                    {
                        if (isActivatingDevice)
                        {
                            this.SelectedDevice = deviceCentricTileViewModel;
                        }
                        else if (isNewDevice)
                        {
                            if (this.SelectedDevice == null)
                            {
                                this.SelectedDevice = deviceCentricTileViewModel;
                            }
                            else if ((deviceViewModel != null)
                                  && deviceViewModel.IsOffline
                                  && (deviceViewModel.FirstTimeConnected > deviceCentricTileViewModel.FirstTimeConnected))
                            {
                                this.SelectedDevice = deviceCentricTileViewModel;
                            }
                        }

                        // Set directly, without ResolveNavigation. This happens only on the home
                        // tab or with no page shown.
                        this.CurrentViewModel = this.SelectedDevice ?? this.DeviceCentricElements.FirstOrDefault();
                    }
                }
            },
            createOrUpdateDeviceDataModelMessageBag);
        }

        /// <summary>
        /// Sink for receiving DeviceDataModel deleted messages.
        /// </summary>
        /// <param name="deleteDeviceDataModelMessageBag">The messageBag.</param>
        [MediatorMessageSink("DeleteDeviceDataModelMessageBag")]
        private void DeleteDeviceDataModelHandler(DeleteDeviceDataModelMessageBag deleteDeviceDataModelMessageBag)
        {
            this.operation.Post(
            post =>
            {
                var message = post as DeleteDeviceDataModelMessageBag;
                if (message == null)
                {
                    return;
                }

                // Deleting an unknown id is a no-op. This covers enablers, which never got a tile.
                if (!this.viewModelsDictionary.ContainsKey(message.Id))
                {
                    return;
                }

                DeviceCentricTileViewModel deviceCentricTileViewModelToBeDeleted = this.viewModelsDictionary[message.Id];
                // Removed from both lookups together to keep them in step.
                this.viewModelsDictionary.Remove(message.Id);
                this.DeviceCentricElements.Remove(deviceCentricTileViewModelToBeDeleted);

                // if deleted device was current selected device - toggle selection to last element in collection (if any)
                if (deviceCentricTileViewModelToBeDeleted == this.SelectedDevice)
                {
                    if (this.DeviceCentricElements.Any())
                    {
                        // Last() is the most recently added tile still present.
                        this.SelectedDevice = this.DeviceCentricElements.Last();
                    }
                    else
                    {
                        this.SelectedDevice = null;
                    }
                }

                // Set visibility of the DeviceCentricTileViewModel collection based on whether we have Fenlario devices to show or not
                this.ShowAttachedFenlarioDevices = this.viewModelsDictionary.Count > 0;

                // Only a device page or no page follows the new selection. Other pages stay shown.
                if ((this.CurrentViewModel == null) || (this.CurrentViewModel is DeviceCentricTileViewModel))
                {
                    this.CurrentViewModel = this.SelectedDevice;
                }
            },
            deleteDeviceDataModelMessageBag);
        }

        /// <summary>
        /// Delegate to handle the notification when a configuration is updated: e.g. Autostart.
        /// </summary>
        /// <param name="messageBag">configurationMessageBag</param>
        [MediatorMessageSink("UpdateConfigurationMessageBag")]
        private void UpdateConfigurationHandler(UpdateConfigurationMessageBag messageBag)
        {
            Version applicationVersion = Assembly.GetExecutingAssembly().GetName().Version;
            if (messageBag.IntroShownForVersion < applicationVersion)
            {
                // Set directly, without ResolveNavigation, and without the help-menu flag. Closing
                // it therefore returns to a device page.
                this.CurrentViewModel = this.locator.IntroSliderViewModel;

                // The other settings are copied back unchanged from the message, so only
                // IntroShownForVersion changes when this is saved.
                RequestConfigurationSaveMessageBag requestConfigurationSaveMessageBag = new RequestConfigurationSaveMessageBag
                {
                    AutoCheckForUpdates = messageBag.AutoCheckForUpdates,
                    EnablePresence = messageBag.EnablePresence,
                    IntroShownForVersion = applicationVersion,
                    ShowDashboard = messageBag.ShowDashboard,
                    ShowNotConnectedDevicesInDashboard = messageBag.ShowNotConnectedDevicesInDashboard
                };

                this.mediatorFacade.NotifyColleagues("RequestConfigurationSaveMessageBag", requestConfigurationSaveMessageBag);
            }
        }

        /// <summary>
        /// Displays the 'To update the firmware, connect your product' dialog
        /// </summary>
        /// <param name="reportLaunchFwuFailedMessageBag">The messageBag</param>
        [MediatorMessageSink("ReportLaunchFwuFailedMessageBag")]
        private void ReportLaunchFwuFailedHandler(ReportLaunchFwuFailedMessageBag reportLaunchFwuFailedMessageBag)
        {
            // Dropped, not queued, while any other dialog is open.
            if (this.CurrentDialogViewModel == null)
            {
                // Devices that support USB updates are asked to connect by USB. All others are
                // asked to connect through the adapter.
                string connectTo = reportLaunchFwuFailedMessageBag.IsUsbUpdateSupported ? "to a USB port on your PC." : "to a Fenlario USB Bluetooth adapter.";
                this.CurrentDialogViewModel = new LaunchFwuFailedDialogViewModel(
                    this.mediatorFacade,
                    reportLaunchFwuFailedMessageBag.DeviceId,
                    "Firmware update",
                    string.Format(
                        "To update the firmware, connect your {0} {1}",
                        reportLaunchFwuFailedMessageBag.ProductName,
                        connectTo));
            }
        }

        /// <summary>
        /// Display/refresh product registration dialog
        /// </summary>
        /// <param name="messageBag">The messageBag with data to display in the dialog</param>
        [MediatorMessageSink("UpdateShowProductRegistrationMessageBag")]
        private void UpdateShowProductRegistration(UpdateShowProductRegistrationMessageBag messageBag)
        {
            // If we should, just ignore the message like if it was not sent.
            if (messageBag.ShowProductRegistrationForm)
            {
                // Replaces any open dialog, including an apply-settings one.
                this.CurrentDialogViewModel = new ProductRegistrationViewModel();
            }
        }
        #endregion Mediator messaging methods
        #region Private Methods

        /// <summary>
        /// Resolve the requested navigation state. Checks for dialog block, unapplied settings, etc.
        /// </summary>
        /// <returns>True if the current view should be allowed to change</returns>
        private bool ResolveNavigation()
        {
            // Any open dialog blocks navigation, whatever its type. The caller keeps the request
            // as pending instead.
            if (this.IsNavigationBlockedByModalDialog)
            {
                return false;
            }

            // Navigate to current view if it is a device page
            var currentViewModel = this.CurrentViewModel as DeviceCentricTileViewModel;
            if (currentViewModel != null)
            {
                // Unwritten settings that have validation errors are not offered for applying, and
                // navigation goes ahead.
                if (currentViewModel.HasUnwrittenSettings && !currentViewModel.HasValidationErrors)
                {
                    // Create a new active settings dialog that needs action before continuing navigation
                    this.CurrentDialogViewModel = new ApplySettingsViewModel(this.mediatorFacade, true)
                    {
                        ShowProgressUi = false
                    };

                    // Stay on current view pending dialog action
                    return false;
                }

                // Change device tab to show members when navigating away from device home
                if (!currentViewModel.IsHomeTab)
                {
                    // This runs even when navigation is allowed. The tab is reset before the page
                    // is left.
                    currentViewModel.IsHomeTab = true;
                }
            }

            // No need to block navigation
            return true;            
        }

		/// <summary>
		/// Change view as requested by user if a previous navigation was blocked by unapplied settings
		/// </summary>
		private void ChangeToRequestedContentViewIfAny()
		{
            // Is current view switch pending?
            if (this.pendingContentViewRequest != null)
            {
                // Navigate away 
                this.CurrentViewModel = this.pendingContentViewRequest;

                // Is it a device page?
                var deviceViewModel = this.CurrentViewModel as DeviceCentricTileViewModel;
                if (deviceViewModel != null)
                {
                    this.SelectedDevice = deviceViewModel;
                }

                // Clear pending view
                this.pendingContentViewRequest = null;
            }
		}

        #endregion Private Methods
        public class LaunchFwuFailedRequest
		{
			#region Public Properties

			/// <summary>
			/// Gets or sets the DeviceId.
			/// </summary>
			/// <value>
			/// The deviceId.
			/// </value>
			public int DeviceId { get; set; }
			#endregion Public Properties
		}

        /// <summary>
        /// Data class with details for error messages
        /// </summary>
        public class ErrorMessageRequest
        {
            #region Public Properties

            /// <summary>
            /// Gets or sets the message title.
            /// </summary>
            /// <value>
            /// The message title.
            /// </value>
            public string Title { get; set; }

            /// <summary>
            /// Gets or sets the error message.
            /// </summary>
            /// <value>
            /// The error message.
            /// </value>
            public string Message { get; set; }

            /// <summary>
            /// Gets or sets the severity level.
            /// </summary>
            /// <value>
            /// The severity level.
            /// </value>
            public SeverityLevel Severity { get; set; }
            #endregion Public Properties

            #region Nested types

            /// <summary>
            /// The message severity level
            /// </summary>
            public enum SeverityLevel
            {
                /// <summary>
                /// Information message, not critical
                /// </summary>
                Info,

                /// <summary>
                /// Severe, error message - please read and respond!
                /// </summary>
                Critical
            }
            #endregion Nested types

            /// <summary>
            /// Create a new message request
            /// </summary>
            /// <param name="title">The title</param>
            /// <param name="message">The message</param>
            /// <param name="severity">Importance of the message</param>
            public ErrorMessageRequest(string title, string message, SeverityLevel severity)
            {
                // The fields are taken as given. A null Message can still match an open dialog's
                // null message in ShowErrorMessage.
                this.Title = title;
                this.Message = message;
                this.Severity = severity;
            }
        }

        /// <summary>
		/// Device navigation request.
		/// </summary>
		public class DeviceNavigationRequest
		{
			#region Public Properties

			/// <summary>
			/// Gets or sets the device ID.
			/// </summary>
			/// <value>
			/// The device ID.
			/// </value>
			public int DeviceId { get; set; }
			#endregion Public Properties
		}
    }

}
