/*
 * Brings the main window forward from the tray icon. A thread-pool task writes a tracking entry to
 * log category "RI", then sends "Show window" on the Messenger with token
 * "ShowAndActivateMainWindow". A continuation that runs only on fault logs the inner exception
 * message.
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
    public class ShowAndActivateMainWindowCommand : CommandBase<ShowAndActivateMainWindowCommand>
    {
        #region Command methods

        public override void Execute(object parameter)
        {
            Task.Factory.StartNew(() =>
                {
                    // The format string has no placeholders, so string.Format returns the text
                    // unchanged.
                    Logger.Write(string.Format("[Track:UI Interaction.Show main window (from system tray)]"),
                    "RI");
                    Messenger.Default.Send("Show window", "ShowAndActivateMainWindow");
                    CommandManager.InvalidateRequerySuggested();
                }).ContinueWith(o =>
                    {
                        if (o.Exception != null)
                        {
                            Logger.Write(string.Format("ShowAndActivateMainWindowCommand.Execute: Got an exception: {0}", 
                                o.Exception.InnerException.Message));
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Constant true, so anything bound to this command is never disabled.
        /// </summary>
        public override bool CanExecute(object parameter)
        {
            return true;
        }
        #endregion
    }
}
