/*
 * Hosts the page area and a dialog area and moves keyboard focus between them. IsModalDialogShown
 * is bound at construction to CurrentDialogViewModel on the DataContext through a converter. When
 * it becomes true, Tab navigation is confined to the dialog; when it becomes false, the page's
 * earlier navigation mode and focus are restored. Messenger tokens sent on page changes trigger
 * deferred focus moves, either into the thumbnail list or onto the first focusable element of the
 * shown page.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Shell.Foundation;
using Shell.Presentation.Converters;

namespace Shell.Presentation.View
{
    /// <summary>
    /// Interaction logic for HomeUserControl.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class HomeUserControl : UserControl
    {
        /// <summary>
        /// Tab navigation mode of CurrentContentControl, saved when a dialog opens and put back
        /// when it closes.
        /// </summary>
        public KeyboardNavigationMode CachedKeyboardNavigationMode;

        /// <summary>
        /// Reused for every page focus request; First moves focus to the first focusable element
        /// inside CurrentContentControl.
        /// </summary>
        public readonly TraversalRequest TraversalRequest;

        public static readonly DependencyProperty IsModalDialogShownProperty =
            DependencyProperty.Register("IsModalDialogShown", typeof(bool), typeof(HomeUserControl), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsModalDialogShownChanged));

        public HomeUserControl()
        {
            InitializeComponent();
            TraversalRequest = new TraversalRequest(FocusNavigationDirection.First);
            var binding = new Binding("CurrentDialogViewModel")
                              {
                                  Source = DataContext,
                                  Converter = new InvertableNullToBooleanConverter(),
                                  ConverterParameter = "Inverted"
                              };

            SetBinding(IsModalDialogShownProperty, binding);

            // The view models send these when a device page or a menu page is shown.
            Messenger.Default.Register<string>(this, "DeviceBarGotFocus", this.DeviceBarGotFocus);
            // Every menu page token goes to the same handler, because each of those pages takes
            // focus the same way. The string payload is never read.
            foreach (var token in new[] { "HelpViewGotFocus", "BluetoothViewGotFocus", "SettingsViewGotFocus", "UpdatesViewGotFocus", "FeedbackViewGotFocus" })
            {
                Messenger.Default.Register<string>(this, token, this.ViewGotFocus);
            }
        }

        private void DeviceBarGotFocus(string message)
        {
            // Once the new page is laid out.
            Dispatcher.BeginInvoke(new Action(() => ThumbnailList.Focus()), DispatcherPriority.Loaded);
        }

        private void ViewGotFocus(string message)
        {
            // The page takes the keyboard focus at its first element.
            Dispatcher.BeginInvoke(new Action(() => CurrentContentControl.MoveFocus(TraversalRequest)), DispatcherPriority.Loaded);
        }

        private static void OnIsModalDialogShownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (HomeUserControl)d;
            if ((bool)e.NewValue)
            {
                // Disable tab navigation when a dialog shown
                view.CachedKeyboardNavigationMode = KeyboardNavigation.GetTabNavigation(view.CurrentContentControl);
                // The current mode has just been saved into CachedKeyboardNavigationMode. That
                // must happen before this line, or the restore would bring back None.
                KeyboardNavigation.SetTabNavigation(view.CurrentContentControl, KeyboardNavigationMode.None);
                if (view.DialogContentControl != null)
                {
                    // Cycle keeps Tab inside the dialog, wrapping from its last element back to
                    // its first.
                    KeyboardNavigation.SetTabNavigation(view.DialogContentControl, KeyboardNavigationMode.Cycle);
                    Keyboard.Focus(view.DialogContentControl);
                }
            }
            else
            {
                // Focus returns to the page only after its saved mode is restored.
                KeyboardNavigation.SetTabNavigation(view.CurrentContentControl, view.CachedKeyboardNavigationMode);
                Keyboard.Focus(view.CurrentContentControl);
            }
        }
    }
}
