using System.Diagnostics.CodeAnalysis;
using System.Windows;
using GalaSoft.MvvmLight.Threading;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Application;
using Shell.Presentation.View;

namespace Shell
{
    /// <summary>
    /// The program's start: the domain is built before any view model, then the main window is shown.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public partial class App
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            DispatcherHelper.Initialize();
            Logger.Write("[Start]", "RI");
            Boot.Initialize();

            // A program that is not Visible runs silently: no window and no tray icon.
            if (!Boot.Model.Configuration.Visible)
            {
                return;
            }

            this.MainWindow = new MainWindow();
            this.MainWindow.Show();
            this.trayIcon = new TrayIcon();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            this.trayIcon?.Dispose();
            base.OnExit(e);
        }

        private TrayIcon trayIcon;
    }
}
