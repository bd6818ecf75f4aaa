/*
 * Code-behind of the main window, which answers three Messenger tokens registered in the
 * constructor: one shows and activates the window, one opens or closes the error window, and one
 * toggles the menu panel. Closing the window only hides it. errorView and errorViewClosing
 * together let one token mean open, close or forget the error window.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;

namespace Shell.Presentation.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();

            Messenger.Default.Register<string>(this, "ShowAndActivateMainWindow", this.ShowAndActivate);
            Messenger.Default.Register<string>(this, "ShowOrCloseErrorWindow", this.ShowOrCloseErrorWindow);
            Messenger.Default.Register<string>(this, "NavigateToggleMenuView", this.ToggleMenu);
        }

        /// <summary>
        /// The error window while it is open. ErrorView sends the same token once it has closed.
        /// </summary>
        private ErrorView errorView;
        /// <summary>
        /// Set by the error window's Closing event, so the next token, which the window sends once
        /// closed, clears the reference instead of opening a new window.
        /// </summary>
        private bool errorViewClosing;

        protected override void OnClosing(CancelEventArgs e)
        {
            // Closing hides the window to the tray; the program ends through ExitApplicationCommand.
            e.Cancel = true;
            Hide();
            // Cancel is set first, so Closing handlers raised by the base see the close already
            // cancelled.
            base.OnClosing(e);
        }

        private void ShowAndActivate(string message)
        {
            // Sent from task threads.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Show();
                // Show alone leaves a minimized window minimized, so its state is restored before
                // Activate.
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }

                Activate();
            }));
        }

        private void ShowOrCloseErrorWindow(string message)
        {
            // Invoke waits for the handler, so the error window's state has changed before the
            // sender goes on.
            Dispatcher.Invoke(() =>
            {
                if (errorView == null)
                {
                    errorView = new ErrorView { Owner = this, DataContext = DataContext };
                    errorView.Closing += (s, e) => errorViewClosing = true;
                    errorView.Show();
                }
                else if (errorViewClosing)
                {
                    // The token the error window sends from Closed.
                    errorView = null;
                    errorViewClosing = false;
                }
                else
                {
                    // Close raises Closing, which sets errorViewClosing; errorView stays set until
                    // the window's own token arrives.
                    errorView.Close();
                }
            });
        }

        private void ToggleMenu(string message)
        {
            MenuPanel.Visibility = MenuPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnTitleBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
