using System;
using System.Diagnostics.CodeAnalysis;
using GalaSoft.MvvmLight.Messaging;
using Shell.Application.Commands;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services.Messaging;
using Forms = System.Windows.Forms;

namespace Shell.Presentation.View
{
    /// <summary>
    /// The icon in the notification area. Its menu runs the three tray commands, a left click
    /// shows or hides the dashboard, and the dashboard pops up or closes when the domain or the
    /// dashboard's own view models ask for it.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class TrayIcon : IDisposable
    {
        private readonly Forms.NotifyIcon notifyIcon;
        private readonly DashboardWindow dashboard;
        private readonly IMediatorFacade mediatorFacade = new MediatorFacade();

        public TrayIcon()
        {
            this.dashboard = new DashboardWindow();

            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Open", null, (s, e) => new ShowAndActivateMainWindowCommand().Execute(null));
            menu.Items.Add("Show/hide dashboard", null, (s, e) => new ShowDashboardCommand().Execute(null));
            menu.Items.Add("Exit", null, (s, e) => new ExitApplicationCommand().Execute(null));

            this.notifyIcon = new Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = Shell.Properties.Resources.APPLICATION_NAME,
                ContextMenuStrip = menu,
                Visible = true
            };
            this.notifyIcon.MouseClick += this.OnMouseClick;

            // The senders run on task threads; the handlers move to the dashboard's thread.
            Messenger.Default.Register<string>(this, "ToggleDashboard", this.ToggleDashboard);
            Messenger.Default.Register<string>(this, "CloseBalloon", this.CloseDashboard);
            // A dashboard tile sends this after opening the main window, to close the dashboard.
            Messenger.Default.Register<string>(this, "ShowDashboard", this.CloseDashboard);

            this.mediatorFacade.Register(this);
        }

        private void OnMouseClick(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button == Forms.MouseButtons.Left)
            {
                new ShowDashboardCommand().Execute(null);
            }
        }

        private void ToggleDashboard(string message)
        {
            this.dashboard.Dispatcher.BeginInvoke(new Action(() => this.ShowDashboard(!this.dashboard.IsVisible)));
        }

        private void CloseDashboard(string message)
        {
            this.dashboard.Dispatcher.BeginInvoke(new Action(() => this.ShowDashboard(false)));
        }

        [MediatorMessageSink("ShowDashboardMessageBag")]
        private void ShowDashboardMessageBag(ShowDashboardMessageBag bag)
        {
            // The domain raises the dashboard (an update found, a low battery) only where the user
            // keeps it switched on in the general settings, and hides it when it is switched off.
            this.dashboard.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!bag.ShowDashboard || this.dashboard.ViewModel.ShowDashboard)
                {
                    this.ShowDashboard(bag.ShowDashboard);
                }
            }));
        }

        [MediatorMessageSink("ShowNpsDashboardMessageBag")]
        private void ShowNpsDashboardMessageBag(ShowNpsDashboardMessageBag bag)
        {
            // The dashboard's view model shows the rating prompt; here the dashboard pops up.
            this.dashboard.Dispatcher.BeginInvoke(new Action(() => this.ShowDashboard(true)));
        }

        private void ShowDashboard(bool show)
        {
            if (show)
            {
                this.dashboard.Show();
            }
            else
            {
                this.dashboard.Hide();
            }
        }

        public void Dispose()
        {
            this.mediatorFacade.Unregister(this);
            this.notifyIcon.Visible = false;
            this.notifyIcon.Dispose();
        }
    }
}
