/*
 * A title-bar button that toggles its own window between maximized and normal size. It also
 * defines two attached Visibility properties, ShowGrid and ShowBorder, which default to Visible
 * and cause a re-render when changed.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Shell.Foundation;

namespace Shell.Presentation.WindowChrome
{
    [ExcludeFromCodeCoverage]
    public class MaximizeButton : Button
    {
        #region Properties
        public static readonly DependencyProperty ShowGridProperty =
            DependencyProperty.RegisterAttached("ShowGrid", typeof(Visibility), typeof(MaximizeButton), new FrameworkPropertyMetadata(Visibility.Visible, FrameworkPropertyMetadataOptions.AffectsRender));

        public static void SetShowGrid(UIElement element, Visibility value)
        {
            element.SetValue(ShowGridProperty, value);
        }

        public static Visibility GetShowGrid(UIElement element)
        {
            return (Visibility)element.GetValue(ShowGridProperty);
        }

        public static readonly DependencyProperty ShowBorderProperty =
            DependencyProperty.RegisterAttached("ShowBorder", typeof(Visibility), typeof(MaximizeButton), new FrameworkPropertyMetadata(Visibility.Visible, FrameworkPropertyMetadataOptions.AffectsRender));

        public static void SetShowBorder(UIElement element, Visibility value)
        {
            element.SetValue(ShowBorderProperty, value);
        }

        public static Visibility GetShowBorder(UIElement element)
        {
            return (Visibility)element.GetValue(ShowBorderProperty);
        }
        #endregion

        /// <summary>
        /// Points the default style key at this type, so the style defined for MaximizeButton is
        /// used instead of the plain Button style.
        /// </summary>
        static MaximizeButton()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(MaximizeButton), new FrameworkPropertyMetadata(typeof(MaximizeButton)));
        }

        /// <summary>
        /// Looked up on each access; null while the button is not inside a Window.
        /// </summary>
        private Window ParentWindow
        {
            get
            {
                return Window.GetWindow(this);
            }
        }

        public MaximizeButton()
        {
            Click += (sObj, eArgs) =>
            {
                if (ParentWindow != null)
                {
                    // Any state other than Maximized goes to Maximized. Normal becomes Maximized,
                    // Minimized also becomes Maximized, and Maximized returns to Normal.
                    ParentWindow.WindowState = ParentWindow.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
                }
            };
        }
    }
}
