/*
 * Backs the product registration prompt and keeps no state. Each of its two commands writes a
 * tracking entry to log category "RI" and then sends a Messenger request whose payload and token
 * are the same string, one for registering and one for closing. Receivers of those tokens act on
 * the choice.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace Shell.Application.ViewModel.DialogBoxes
{
    public class ProductRegistrationViewModel : ViewModelBase
    {
        private RelayCommand registerCmd;
        private RelayCommand closeCmd;
        
        #region Commands

        public ICommand RegisterCmd
        {
            get { return registerCmd ?? (registerCmd = new RelayCommand(Register)); }
        }

        public ICommand CloseCmd
        {
            get { return closeCmd ?? (closeCmd = new RelayCommand(Close)); }
        }

        private void Register()
        {
            Logger.Write(
                string.Format("[Track:UI Interaction.Registration dialog register]"),
                "RI");
            Messenger.Default.Send("DialogRequestProductRegistrationRegister", "DialogRequestProductRegistrationRegister");
        }

        private void Close()
        {
            Logger.Write(
                string.Format("[Track:UI Interaction.Registration dialog cancel]"),
                "RI");
            Messenger.Default.Send("DialogRequestProductRegistrationClose", "DialogRequestProductRegistrationClose");
        }
        
        #endregion
    }
}
