/*
 * Asks the rest of the shell to exit by logging the request and sending a Messenger message with
 * token "ExitApplication" from a thread-pool task. A continuation logs the inner exception's
 * message if that task faults.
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
    public class ExitApplicationCommand : CommandBase<ExitApplicationCommand>
    {
        #region Command methods

        public override void Execute(object parameter)
        {
            // Execute returns at once. Messenger delivers on the sending thread, so receivers of
            // the token run on the pool thread unless they marshal back to the UI.
            Task.Factory.StartNew(() =>
                {
                    Logger.Write("ExitApplicationCommand Execute");
                    Messenger.Default.Send("Exit application", "ExitApplication");
                    CommandManager.InvalidateRequerySuggested();
                }).ContinueWith(o =>
                    {
                        if (o.Exception != null)
                        {
                            Logger.Write(string.Format("ExitApplicationCommand.Execute: Got an exception: {0}", 
                                o.Exception.InnerException.Message));
                        }
                    }, TaskContinuationOptions.OnlyOnFaulted);
        }

        public override bool CanExecute(object parameter)
        {
            return true;
        }
        #endregion
    }
}
