/*
 * A title-bar button that, when clicked, sends the string Navigating under the
 * NavigateToggleMenuView token through the default messenger.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace Shell.Presentation.WindowChrome
{
    [ExcludeFromCodeCoverage]
    public class MenuButton : Button
    {
        static MenuButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MenuButton), new FrameworkPropertyMetadata(typeof(MenuButton)));
        }

        private Window ParentWindow
        {
            get
            {
                return Window.GetWindow(this);
            }
        }

        public MenuButton()
        {
            // Set as a local value, so it takes precedence over any ToolTip set by the style.
            ToolTip = "Help, Bluetooth Connections and General Settings";
            Click += (sObj, eArgs) =>
            {                
                GalaSoft.MvvmLight.Messaging.Messenger.Default.Send("Navigating", "NavigateToggleMenuView");
            };
        }        
    }
}
