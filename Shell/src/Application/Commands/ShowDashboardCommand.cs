/*
 * Toggles the dashboard from the tray icon. A thread-pool task logs a tracking entry under
 * category "RI" and sends "Toggle Dashboard" with Messenger token "ToggleDashboard", and whoever
 * receives that token decides whether to show or hide. A continuation that runs only when the task
 * faults logs the inner exception message.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Shell.Application.Commands
{
    [ExcludeFromCodeCoverage]
    public class ShowDashboardCommand : CommandBase<ShowDashboardCommand>
    {
        #region Command methods

        public override void Execute(object parameter)
        {
            Task.Factory.StartNew(() =>
                {
                    Logger.Write(string.Format("[Track:UI Interaction.Show/hide dashboard (from system tray)]"),
                        "RI");
                    Messenger.Default.Send("Toggle Dashboard", "ToggleDashboard");
                    CommandManager.InvalidateRequerySuggested();
                }).ContinueWith(o =>
                    {
                        if (o.Exception != null)
                        {
                            Logger.Write(string.Format("ShowDashboardCommand.Execute: Got an exception: {0}",
                                o.Exception.InnerException.Message));
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Constant true, so bindings never see this command disabled.
        /// </summary>
        public override bool CanExecute(object parameter)
        {
            return true;
        }
        #endregion
    }
}
