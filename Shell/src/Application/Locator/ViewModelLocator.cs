/*
 * Builds view models on demand for the UI. Every property getter creates a fresh instance, so
 * repeated reads never share a view model. Two service objects are created once per locator and
 * passed to each view model that takes them, so all those view models share one Win32 service and
 * one mediator facade. Several view models also receive Boot.ViewModelLocator, which resolves to
 * the locator stored under the "Locator" application resource rather than to this.
 */
namespace Shell.Application.Locator
{
    using System.Diagnostics.CodeAnalysis;
    using Foundation.Win32Service;
    using Shell.Application.ViewModel;
    using Shell.Application.ViewModel.Intro;
    using Shell.Application.ViewModel.Menu;
    using Shell.Application.ViewModel.Menu.Nps;
    using Shell.Application.ViewModel.Menu.ProductUpdate;
    using Technical_Services.Messaging;

    [ExcludeFromCodeCoverage]
    public class ViewModelLocator : IViewModelLocator
    {
        /// <summary>
        /// Shared by every view model this locator builds that takes a Win32 service; there is one
        /// instance per locator object.
        /// </summary>
        private readonly IWin32Service win32Service = new Win32Service();
        /// <summary>
        /// Shared in the same way by every view model built here that takes a mediator facade.
        /// </summary>
        private readonly IMediatorFacade mediatorFacade = new MediatorFacade();

        public DashboardViewModel DashboardViewModel
        {
            get
            {
                // A new instance on every read, so a binding that reads this property twice gets
                // two separate view models.
                return new DashboardViewModel(win32Service, mediatorFacade);
            }
        }

        public GettingStartedControlViewModel GettingStartedControlViewModel
        {
            get
            {
                return new GettingStartedControlViewModel(mediatorFacade);
            }
        }

        public DevicePairingUserControlViewModel DevicePairingUserControlViewModel
        {
            get
            {
                // Reading Boot.ViewModelLocator needs System.Windows.Application.Current to be set
                // and to hold a "Locator" resource; otherwise the lookup throws instead of
                // returning a locator.
                return new DevicePairingUserControlViewModel(win32Service, mediatorFacade, Boot.ViewModelLocator);
            }
        }

        public GeneralSettingsUserControlViewModel GeneralSettingsUserControlViewModel
        {
            get
            {
                return new GeneralSettingsUserControlViewModel(win32Service, mediatorFacade);
            }
        }

        public HomeUserControlViewModel HomeUserControlViewModel
        {
            get
            {
                return new HomeUserControlViewModel(Boot.ViewModelLocator, win32Service, mediatorFacade);
            }
        }

        public MainViewViewModel MainViewViewModel
        {
            get
            {
                return new MainViewViewModel(Boot.ViewModelLocator, mediatorFacade);
            }
        }

        public UpdatesUserControlViewModel UpdatesUserControlViewModel
        {
            get
            {
                return new UpdatesUserControlViewModel(win32Service, mediatorFacade, Boot.ViewModelLocator);
            }
        }

        public IntroSliderViewModel IntroSliderViewModel
        {
            get
            {
                // The only view model here that is built with no dependencies.
                return new IntroSliderViewModel();
            }
        }

        public BleEnablerViewModel BleEnablerViewModel
        {
            get
            {
                return new BleEnablerViewModel(mediatorFacade, Boot.ViewModelLocator);
            }
        }

        public BluetoothDeviceViewModel BluetoothDeviceViewModel
        {
            get
            {
                return new BluetoothDeviceViewModel(mediatorFacade);
            }
        }

        public SearchResultViewModel SearchResultViewModel
        {
            get
            {
                return new SearchResultViewModel(mediatorFacade);
            }
        }

        public CheckForUpdateProductInfoViewModel CheckForUpdateProductInfoViewModel
        {
            get
            {
                return new CheckForUpdateProductInfoViewModel(mediatorFacade, Boot.ViewModelLocator);
            }
        }

        public FeedbackUserControlViewModel FeedbackUserControlViewModel
        {
            get
            {
                return new FeedbackUserControlViewModel(mediatorFacade, Boot.ViewModelLocator);
            }
        }

        public NpsDirectInfoViewModel NpsDirectInfoViewModel
        {
            get
            {
                return new NpsDirectInfoViewModel(mediatorFacade);
            }
        }

        public NpsDeviceInfoViewModel NpsDeviceInfoViewModel
        {
            get
            {
                return new NpsDeviceInfoViewModel(mediatorFacade);
            }
        }
    }
}
