/*
 * Content page for the introduction slides with a fixed default title and no work on navigation;
 * the Title setter raises PropertyChanged only on an actual change.
 */
namespace Shell.Application.ViewModel.Intro
{
    public class IntroSliderViewModel : ContentViewModel
    {
        private string title;

        public IntroSliderViewModel()
        {
            title = "Introduction";
        }

        public override string Title
        {
            get { return title; }

            set
            {
                if(title != value)
                {
                    title = value;
                    RaisePropertyChanged("Title");
                }
            }
        }

        /// <summary>
        /// Nothing to load or release on entering or leaving this page.
        /// </summary>
        public override void OnNavigatedTo()
        {
        }

        public override void OnNavigatedFrom()
        {
        }
    }
}
