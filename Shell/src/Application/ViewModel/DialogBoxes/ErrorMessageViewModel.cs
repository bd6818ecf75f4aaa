/*
 * Holds the title and message for an error dialog and offers one command that reports the user's
 * acknowledgement. It sends "DialogRequestErrorMessageConfirmed" on the Messenger with the same
 * string as token, and closing the dialog is left to whoever receives it.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

namespace Shell.Application.ViewModel.DialogBoxes
{
    public class ErrorMessageViewModel : ViewModelBase
    {
        #region Private members

        private string title;
        private string message;
        
        #endregion

        public ErrorMessageViewModel(string title, string message)
        {
            // Setting through the properties raises PropertyChanged during construction, which has
            // no effect until a view binds.
            Title = title;
            Message = message;
        }

        #region Data binding
        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                RaisePropertyChanged("Title");
            }
        }

        public string Message
        {
            get { return message; }
            set
            {
                message = value;
                RaisePropertyChanged("Message");
            }
        }

        #endregion

        #region Commands

        private RelayCommand comfirmErrorMessageCmd;

        public ICommand ComfirmErrorMessageCmd
        {
            // The command is created on first read and reused afterward.
            get {
                    return comfirmErrorMessageCmd ?? (comfirmErrorMessageCmd = new RelayCommand(ConfirmErrorMessage));
                }
        }

        private void ConfirmErrorMessage()
        {
            Messenger.Default.Send("DialogRequestErrorMessageConfirmed", "DialogRequestErrorMessageConfirmed");
        }
            

        #endregion
    }
}
