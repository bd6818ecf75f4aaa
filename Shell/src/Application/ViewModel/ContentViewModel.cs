/*
 * Abstract base for content view models, pairing a settable Title with OnNavigatedTo and
 * OnNavigatedFrom hooks that every subclass must implement.
 */
namespace Shell.Application.ViewModel
{
    using GalaSoft.MvvmLight;
    using Shell.Application.ViewModel.Navigation;

    public abstract class ContentViewModel : ViewModelBase, INavigationAware
    {
        public abstract string Title { get; set; }

        public abstract void OnNavigatedTo();

        public abstract void OnNavigatedFrom();

        protected ContentViewModel()
        {
        }
    }
}
