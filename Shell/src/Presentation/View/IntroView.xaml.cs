using System.Diagnostics.CodeAnalysis;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;

namespace Shell.Presentation.View
{
    /// <summary>
    /// Interaction logic for IntroView.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class IntroView
    {
        public IntroView()
        {
            InitializeComponent();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            // HomeUserControlViewModel leaves the introduction on this token.
            Messenger.Default.Send("Close introduction", "NavigateCloseIntroductionView");
        }
    }
}
