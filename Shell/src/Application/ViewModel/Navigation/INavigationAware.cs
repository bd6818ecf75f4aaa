/*
 * Hooks a view model implements to react when navigation enters or leaves it.
 */
namespace Shell.Application.ViewModel.Navigation
{
    public interface INavigationAware
    {
        void OnNavigatedTo();
        
        void OnNavigatedFrom();
    }
}
