/*
 * Drives the dialog shown when launching the firmware updater failed for one device, identified by
 * id. The instance registers with the mediator so device updates reach
 * CreateOrUpdateDeviceDataModelHandler. Once that device reports a USB connection, the dialog
 * closes itself through the Messenger and asks the mediator to launch "Firmware Updater" for it.
 * The cancelDialogRequested flag lets the close request go out once, whether it comes from the
 * user or from the handler.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.DialogBoxes
{
    public class LaunchFwuFailedDialogViewModel : ViewModelBase
    {
        private readonly IMediatorFacade mediatorFacade;

        #region Private members

        private readonly int id;
        /// <summary>
        /// Never reset once true, so all later device updates are ignored.
        /// </summary>
        private bool cancelDialogRequested;
        private string title;
        private string message;
        #endregion

        public LaunchFwuFailedDialogViewModel(IMediatorFacade mediatorFacade, int id, string title, string message)
        {
            this.mediatorFacade = mediatorFacade;
            this.id = id;
            Title = title;
            Message = message;

            mediatorFacade.Register(this);
        }

        ~LaunchFwuFailedDialogViewModel()
        {
            mediatorFacade.Unregister(this);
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

        private RelayCommand cancelClickedCmd;

        public ICommand CancelClickedCmd
        {
            get { return cancelClickedCmd ?? (cancelClickedCmd = new RelayCommand(CancelDialog)); }
        }

        private void CancelDialog()
        {
            cancelDialogRequested = true;
            Messenger.Default.Send("DialogRequestLaunchFwuFailedCancel", "DialogRequestLaunchFwuFailedCancel");
        }
        
        #endregion

        /// <summary>
        /// The attribute's key ties this method to NotifyColleagues calls made with the same
        /// string.
        /// </summary>
        [MediatorMessageSink("CreateOrUpdateDeviceDataModelMessageBag")]
        private void CreateOrUpdateDeviceDataModelHandler(CreateOrUpdateDeviceDataModelMessageBag messageBag)
        {
            // Empty bags, updates for other devices and anything after cancellation return without
            // effect; with id 3, an update for device 5 is ignored.
            if(messageBag == null || messageBag.DeviceDataModel == null || messageBag.DeviceDataModel.Id != id || cancelDialogRequested)
                return;

            if(messageBag.DeviceDataModel.IsUsbConnected)
            {
                // Set before sending, so a later update for the same device cannot close the
                // dialog or launch the updater a second time.
                cancelDialogRequested = true;
                Messenger.Default.Send("DialogRequestLaunchFwuFailedCancel", "DialogRequestLaunchFwuFailedCancel");
                mediatorFacade.NotifyColleagues("RequestLaunchAppMessageBag", new RequestLaunchAppMessageBag { Id = id, App = "Firmware Updater" });
            }
        }
    }
}
