/*
 * Backs a dialog that asks whether to apply changed settings and then shows progress while they
 * apply. The confirm buttons start visible or hidden according to the constructor flag. Choosing
 * apply hides them, switches on the progress view and sends a Messenger request, while the
 * no-apply and cancel buttons send their own Messenger tokens. Cancelling while settings are being
 * applied goes through the mediator instead. Progress and IsCancelEnabled are never set in this
 * class; callers drive them.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.DialogBoxes
{

    public class ApplySettingsViewModel : ViewModelBase
    {
        private readonly IMediatorFacade mediatorFacade;

        #region Private members
        private bool showProgressUi;
        private int progress;
        private bool isCancelEnabled;
        private bool showConfirmApplySettingsButtons ;
        #endregion

        public ApplySettingsViewModel(IMediatorFacade mediatorFacade, bool confirmApplySettings)
        {
            this.mediatorFacade = mediatorFacade;

            // Written to the field directly, so no change notification fires; no view is bound yet
            // during construction.
            showConfirmApplySettingsButtons = confirmApplySettings;
        }

        /// <summary>
        /// Runs only when the garbage collector finalizes the instance, not when the dialog closes.
        /// </summary>
        ~ApplySettingsViewModel()
        {
            mediatorFacade.Unregister(this);
        }
        
        public bool ShowProgressUi
        {
            get { return showProgressUi; }
            set
            {
                showProgressUi = value;
                RaisePropertyChanged("ShowProgressUi");
            }
        }

        public int Progress
        {
            get { return progress; }
            set
            {
                progress = value;
                RaisePropertyChanged("Progress");
            }
        }

        public bool IsCancelEnabled
        {
            get { return isCancelEnabled; }
            set
            {
                isCancelEnabled = value;
                RaisePropertyChanged("IsCancelEnabled");
            }
        }

        public bool ShowConfirmApplySettingsButtons
        {
            get{return showConfirmApplySettingsButtons;}
            private set{
                showConfirmApplySettingsButtons = value;
                RaisePropertyChanged("ShowConfirmApplySettingsButtons");
            }
        } 

        #region Commands

        private RelayCommand applySettingsCmd;
        private RelayCommand noApplySettingsCmd;
        private RelayCommand cancelApplySettingsCmd;
        private RelayCommand cancelDuringApplyCmd;

        public ICommand ApplySettingsCmd
        {
            get { return applySettingsCmd ?? (applySettingsCmd = new RelayCommand(ApplySettings)); }
        }

        public ICommand NoApplySettingsCmd
        {
            get { return noApplySettingsCmd ?? (noApplySettingsCmd = new RelayCommand(NoApplySettings)); }
        }

        public ICommand CancelApplySettingsCmd
        {
            get { return cancelApplySettingsCmd ?? (cancelApplySettingsCmd = new RelayCommand(CancelApplySettings)); }
        }

        public ICommand CancelDuringApplyCmd
        {
            get { return cancelDuringApplyCmd ?? (cancelDuringApplyCmd = new RelayCommand(CancelDuringApply)); }
        }

        private void ApplySettings()
        {
            // Hiding the confirm buttons before sending leaves no button for a second apply
            // request while the first one is running.
            ShowProgressUi = true;
            ShowConfirmApplySettingsButtons = false;
            // Each Messenger request here uses the same string as payload and token, so only
            // recipients registered with that exact token receive it.
            Messenger.Default.Send("DialogRequestApplySettings", "DialogRequestApplySettings");
        }

        private void NoApplySettings()
        {
            Messenger.Default.Send("DialogRequestExitSettingsNoApply", "DialogRequestExitSettingsNoApply");
        }

        private void CancelApplySettings()
        {
            Messenger.Default.Send("DialogRequestCancelApplySettings", "DialogRequestCancelApplySettings");
        }

        private void CancelDuringApply()
        {
            // Goes through the mediator, so it reaches colleagues registered for this message key
            // rather than Messenger token listeners.
            mediatorFacade.NotifyColleagues("RequestCancelDuringApplyMessageBag", new RequestCancelDuringApplyMessageBag());
        }


        #endregion
    }
}
