/*
 * Read-only catalogue of the view models the shell binds its views to; each of the fifteen
 * properties hands out one view model by type, and the implementation decides how they are
 * created.
 */
using Shell.Application.ViewModel;
using Shell.Application.ViewModel.Intro;
using Shell.Application.ViewModel.Menu;
using Shell.Application.ViewModel.Menu.Nps;
using Shell.Application.ViewModel.Menu.ProductUpdate;

namespace Shell.Application.Locator
{
    /// <summary>
    /// Code that takes this interface rather than a concrete class can be given any implementation,
    /// such as one built for tests.
    /// </summary>
    public interface IViewModelLocator
    {
        DashboardViewModel DashboardViewModel { get; }
        GettingStartedControlViewModel GettingStartedControlViewModel { get; }
        DevicePairingUserControlViewModel DevicePairingUserControlViewModel { get; }
        GeneralSettingsUserControlViewModel GeneralSettingsUserControlViewModel { get; }
        HomeUserControlViewModel HomeUserControlViewModel { get; }
        MainViewViewModel MainViewViewModel { get; }
        IntroSliderViewModel IntroSliderViewModel { get; }
        UpdatesUserControlViewModel UpdatesUserControlViewModel { get; }
        BleEnablerViewModel BleEnablerViewModel { get; }
        SearchResultViewModel SearchResultViewModel { get; }
        BluetoothDeviceViewModel BluetoothDeviceViewModel { get; }
        CheckForUpdateProductInfoViewModel CheckForUpdateProductInfoViewModel { get; }
        FeedbackUserControlViewModel FeedbackUserControlViewModel { get; }
        /// <summary>
        /// NpsDirectInfoViewModel builds its rating link from the application version alone, while
        /// NpsDeviceInfoViewModel adds one device's fields.
        /// </summary>
        NpsDirectInfoViewModel NpsDirectInfoViewModel { get; }        
        NpsDeviceInfoViewModel NpsDeviceInfoViewModel { get; }
    }
}
