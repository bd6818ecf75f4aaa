/*
 * A title-bar button that minimizes the window containing it, looking that window up at click
 * time.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace Shell.Presentation.WindowChrome
{
    [ExcludeFromCodeCoverage]
    public class TitleMinimizeButton : Button
    {
        static TitleMinimizeButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleMinimizeButton), new FrameworkPropertyMetadata(typeof(TitleMinimizeButton)));
        }

        private Window ParentWindow
        {
            get
            {
                return Window.GetWindow(this);
            }
        }

        public TitleMinimizeButton()
        {
            Click += (sObj, eArgs) =>
            {
                // No window is found while the button is outside a Window's tree, and the click is
                // then ignored.
                if (ParentWindow != null)
                {
                    ParentWindow.WindowState = WindowState.Minimized;
                }
            };
        }
    }
}
