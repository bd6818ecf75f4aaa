/*
 * When the error window closes, a string message is sent through the default MVVM Light messenger
 * under the ShowOrCloseErrorWindow token, for whatever is registered to react to that window
 * closing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using Shell.Foundation;

namespace Shell.Presentation.View
{
    /// <summary>
    /// Interaction logic for ErrorView.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class ErrorView
    {
        public ErrorView()
        {
            InitializeComponent();
            Closed += OnClosed;
        }

        private static void OnClosed(object sender, System.EventArgs e)
        {
            Messenger.Default.Send("ShowOrCloseErrorWindow", "ShowOrCloseErrorWindow");            
        }
    }           
}
