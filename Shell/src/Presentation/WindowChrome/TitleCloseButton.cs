/*
 * A title-bar button that closes the application's main window by sending the close system command
 * to its native handle.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Shell.Foundation;

namespace Shell.Presentation.WindowChrome
{
    [ExcludeFromCodeCoverage]
    public class TitleCloseButton : Button
    {
        const int SC_CLOSE = 0xF060;
        const int SYSCOMMAND = 0x0112;

        static TitleCloseButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleCloseButton), new FrameworkPropertyMetadata(typeof(TitleCloseButton)));
        }

        public TitleCloseButton()
        {
            Click += (sObj, eArgs) =>
            {
                // Targets Application.Current.MainWindow, not the window holding this button, so
                // it closes the main window even from another window.
                NativeMethods.SendMessage(new WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle, SYSCOMMAND, SC_CLOSE, 0);
            };
        }
    }
}
