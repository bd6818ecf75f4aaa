namespace Shell.Application.ViewModel.Menu
{
    using System;
    using System.Windows.Input;

    using GalaSoft.MvvmLight.Command;
    using Microsoft.Practices.EnterpriseLibrary.Logging;
    
    using Shell.Domain.DataTransferObjects;
    using Shell.Technical_Services.Messaging;

    /// <summary>
    /// Product View Model
    /// </summary>
    public class GettingStartedControlViewModel : ContentViewModel
    {
        /// <summary>
        /// Mediator facade
        /// </summary>
        private readonly IMediatorFacade mediatorFacade;

        #region Field

        /// <summary>
        /// Title 
        /// </summary>
        private string title;

        /// <summary>
        /// Version String
        /// </summary>
        private string versionString;

        /// <summary>
        /// Product Name
        /// </summary>
        private string productName;

        /// <summary>
        /// Indicates whether Xpress is deployed
        /// </summary>
        private bool isXpressDeployed;

        /// <summary>
        /// The launch windows sound command
        /// </summary>
        private ICommand launchWindowsSoundCmd;

        /// <summary>
        /// The navigate to introduction command
        /// </summary>
        private ICommand navigateToIntroductionCmd;

        /// <summary>
        /// The launch fenlario support command
        /// </summary>
        private ICommand launchFenlarioSupportCmd;

        /// <summary>
        /// The launch ralmevex command
        /// </summary>
        private ICommand launchRalmeVexCmd;

        /// <summary>
        /// The launch firmware command
        /// </summary>
        private ICommand launchFirmwareUpdaterCmd;

        /// <summary>
        /// The launch product registration command
        /// </summary>
        private ICommand launchProductRegistrationCmd;
        #endregion

        #region Contructor

        /// <summary>
        /// Initializes a new instance of the <see cref="GettingStartedControlViewModel"/> class.
        /// </summary>
        /// <param name="mediatorFacade">The mediatorFacade.</param>
        public GettingStartedControlViewModel(IMediatorFacade mediatorFacade)
        {
            this.mediatorFacade = mediatorFacade;
            this.title = "Help";

            // Handled messages arrive only until OnNavigatedFrom unregisters; OnNavigatedTo does
            // not register again.
            this.mediatorFacade.Register(this);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        public override string Title
        {
            get
            {
                return title;
            }

            set
            {
                if (title != value)
                {
                    title = value;
                    this.RaisePropertyChanged("Title");
                }
            }
        }

        /// <summary>
        /// Gets or sets the VersionString.
        /// </summary>
        public string VersionString
        {
            get
            {
                return versionString;
            }

            set
            {
                if (versionString != value)
                {
                    versionString = value;
                    this.RaisePropertyChanged("VersionString");
                }
            }
        }

        /// <summary>
        /// Gets or sets the ProductName.
        /// </summary>
        public string ProductName
        {
            get
            {
                return productName;
            }

            set
            {
                if (productName != value)
                {
                    productName = value;
                    this.RaisePropertyChanged("ProductName");
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether Xpress is deployed.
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
        /// Gets the LaunchWindowsSound command.
        /// </summary>
        public ICommand LaunchWindowsSoundCmd
        {
            get
            {
                // Created on first access and cached, so every binding gets the same command
                // instance. The other command properties follow the same pattern.
                return this.launchWindowsSoundCmd
                    ?? (this.launchWindowsSoundCmd = new RelayCommand(this.LaunchWindowsSound));
            }
        }

        /// <summary>
        /// Gets the NavigateToIntroduction command.
        /// </summary>
        public ICommand NavigateToIntroductionCmd
        {
            get
            {
                return this.navigateToIntroductionCmd
                    ?? (this.navigateToIntroductionCmd = new RelayCommand(this.NavigateToIntroduction));
            }
        }

        /// <summary>
        /// Gets the LaunchFenlarioSupport command.
        /// </summary>
        public ICommand LaunchFenlarioSupportCmd
        {
            get
            {
                return this.launchFenlarioSupportCmd
                    ?? (this.launchFenlarioSupportCmd = new RelayCommand(this.LaunchFenlarioSupport));
            }
        }

        /// <summary>
        /// Gets the LaunchRalmeVex command.
        /// </summary>
        public ICommand LaunchRalmeVexCmd
        {
            get
            {
                return this.launchRalmeVexCmd
                    ?? (this.launchRalmeVexCmd = new RelayCommand(this.LaunchRalmeVex));
            }
        }
        
        /// <summary>
        /// Gets the LaunchFirmwareUpdater command.
        /// </summary>
        public ICommand LaunchFirmwareUpdaterCmd
        {
            get
            {
                return this.launchFirmwareUpdaterCmd
                    ?? (this.launchFirmwareUpdaterCmd = new RelayCommand(this.LaunchFirmwareUpdater));
            }
        }

        /// <summary>
        /// Gets the LaunchProductRegistration command.
        /// </summary>
        public ICommand LaunchProductRegistrationCmd
        {
            get
            {
                return this.launchProductRegistrationCmd
                    ?? (this.launchProductRegistrationCmd = new RelayCommand(this.LaunchProductRegistration));
            }
        }

        #endregion

        /// <summary>
        /// Update Product-Message handler
        /// </summary>
        /// <param name="messageBag">The message</param>
        [MediatorMessageSink("UpdateProductNameMessageBag")]
        private void UpdateProductHandler(UpdateProductNameMessageBag messageBag)
        {
            this.VersionString = messageBag.Version.ToString(3);
            this.ProductName = messageBag.Productname;
        }

        /// <summary>
        /// On Navigate to method
        /// </summary>
        public override void OnNavigatedTo()
        {
            // Message first, token second: only string recipients registered with the Help token
            // receive it.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send("FocusChanged", "HelpViewGotFocus");
            // The reply reaches UpdateConfigurationHandler and sets IsXpressDeployed, which gates
            // LaunchFirmwareUpdater.
            mediatorFacade.NotifyColleagues("RequestConfigurationMessageBag", new RequestConfigurationMessageBag());
            // The reply reaches UpdateProductHandler, which fills VersionString and ProductName.
            this.mediatorFacade.NotifyColleagues("RequestProductNameMessageBag", new RequestProductNameMessageBag());
        }

        /// <summary>
        /// On Navigate from method
        /// </summary>
        public override void OnNavigatedFrom()
        {
            this.mediatorFacade.Unregister(this);
        }

        /// <summary>
        /// Launch windows sound control window. 
        /// </summary>
        private void LaunchWindowsSound()
        {
            // Each UI action writes a tracking entry in the "RI" category before acting. The
            // launch itself is left to whichever colleague handles the message.
            Logger.Write("[Track:UI Interaction.Help page launch windows sound]", "RI");
            this.mediatorFacade.NotifyColleagues("RequestLaunchAppMessageBag", new RequestLaunchAppMessageBag() { Id = -1, App = "Windows Sound Control Panel" });
        }

        /// <summary>
        /// Navigate to Introduction
        /// </summary>
        private void NavigateToIntroduction()
        {
            Logger.Write("[Track:UI Interaction.Help page open introduction]", "RI");
            // Navigation goes through the default Messenger, not the mediator, so only recipients
            // registered with this token react.
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send("Navigating", "NavigateOpenIntroductionView");
        }

        /// <summary>
        /// Launch Fenlario Support
        /// </summary>
        private void LaunchFenlarioSupport()
        {
            Logger.Write("[Track:UI Interaction.Help page launch jabradotcom support]", "RI");
            // Opening a URL is delegated through the mediator; this class never opens one itself.
            this.mediatorFacade.NotifyColleagues("RequestOpenUrlMessageBag", new RequestOpenUrlMessageBag() { Url = "https://vendor.example/support" });
        }

        /// <summary>
        /// Launch RalmeVex
        /// </summary>
        private void LaunchRalmeVex()
        {
            Logger.Write("[Track:UI Interaction.Help page launch jabradotcom direct]", "RI");
            this.mediatorFacade.NotifyColleagues("RequestOpenUrlMessageBag", new RequestOpenUrlMessageBag() { Url = "https://vendor.example/direct" });
        }

        /// <summary>
        /// Launch Registration
        /// </summary>
        private void LaunchProductRegistration()
        {
            Logger.Write("[Track:UI Interaction.Help page launch jabradotcom product registration]", "RI");
            this.mediatorFacade.NotifyColleagues("RequestOpenUrlMessageBag", new RequestOpenUrlMessageBag() { Url = "https://www.vendor.example/product-registration?utm_source=newsletter&utm_medium=Email&utm_campaign=desktopapp&utm_term=signup"});
        }

        /// <summary>
        /// Launch Firmware Updater.
        /// </summary>
        private void LaunchFirmwareUpdater()
        {
            // The RelayCommand has no CanExecute, so the command stays executable; this check is
            // the only thing that suppresses the launch while IsXpressDeployed is true.
            if(!IsXpressDeployed)
            {
                Logger.Write("[Track:UI Interaction.Help page launch Firmware Updater]", "RI");
                this.mediatorFacade.NotifyColleagues("RequestLaunchAppMessageBag", new RequestLaunchAppMessageBag() { Id = -1, App = "Firmware Updater" });
            }
        }

        /// <summary>
        /// Update Configuration-Message handler
        /// </summary>
        /// <param name="messageBag">The message</param>
        [MediatorMessageSink("UpdateConfigurationMessageBag")]
        private void UpdateConfigurationHandler(UpdateConfigurationMessageBag messageBag)
        {
            // IsXpressDeployed has a private setter and is set only here. Its false default allows
            // the launch until a configuration reply arrives.
            IsXpressDeployed = messageBag.XpressDeployed;
        }
    }
}
