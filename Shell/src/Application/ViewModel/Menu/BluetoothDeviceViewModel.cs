/*
 * Represents one entry of an adapter's pairing list. It sends connect, disconnect and
 * delete-record requests for its Bluetooth address through the mediator, using the adapter serial
 * number passed as the command parameter. A connect request starts a 20-second DispatcherTimer and
 * sets IsConnecting. The flag is cleared when IsConnected becomes true, when the timer ticks, or
 * when StopConnecting is called, as BleEnablerViewModel does before a new search. The constructor
 * creates the timer and registers with the mediator, and Cleanup undoes both.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.Menu
{
    [ExcludeFromCodeCoverage]
    public class BluetoothDeviceViewModel : ViewModelBase
    {
        #region General

        #region Variables

        private readonly IMediatorFacade mediatorFacade;
        /// <summary>
        /// Limits how long IsConnecting stays true after a connect request; created in the
        /// constructor and used by the IsConnected setter, so it is never null once construction
        /// finishes.
        /// </summary>
        private DispatcherTimer connectTimer;

        private bool isConnected;
        private bool isConnecting;

        private string bluetoothName;
        private string bluetoothAddress;

        #endregion

        #region Properties

        public bool IsConnected
        {
            get { return isConnected; }
            set
            {
                if (isConnected != value)
                {
                    isConnected = value;
                    // The timer is stopped only on a change to true; a change to false leaves
                    // IsConnecting and the timer as they are.
                    if (isConnected)
                    {
                        connectTimer.Stop();
                        IsConnecting = false;
                    }
                    RaisePropertyChanged("IsConnected");
                }
            }
        }

        public bool IsConnecting
        {
            get { return isConnecting; }
            set
            {
                if (isConnecting != value)
                {
                    isConnecting = value;
                    RaisePropertyChanged("IsConnecting");
                }
            }
        }

        public string BluetoothName
        {
            get { return bluetoothName; }
            set
            {
                if (bluetoothName != value)
                {
                    bluetoothName = value;
                    RaisePropertyChanged("BluetoothName");
                }
            }
        }

        public string BluetoothAddress
        {
            get { return bluetoothAddress; }
            set
            {
                if (bluetoothAddress != value)
                {
                    bluetoothAddress = value;
                    RaisePropertyChanged("BluetoothAddress");
                }
            }
        }

        #endregion

        #endregion


        #region ctor and Cleanup

        public BluetoothDeviceViewModel(IMediatorFacade mediatorFacade)
        {
            // A DispatcherTimer raises Tick on the dispatcher thread it was created on, so the
            // flag change in the tick handler reaches bindings on that thread.
            connectTimer = new DispatcherTimer
                               {
                                   Interval = new TimeSpan(0,0,20)
                               };
            // This subscription is removed again in Cleanup.
            connectTimer.Tick += OnConnectTimerTick;

            this.mediatorFacade = mediatorFacade;

            mediatorFacade.Register(this);
        }

        /// <summary>
        /// Stops the timer and removes the handler so a pending tick cannot touch this instance,
        /// then unregisters from the mediator.
        /// </summary>
        public override void Cleanup()
        {
            connectTimer.Stop();
            connectTimer.Tick -= OnConnectTimerTick;
            
            mediatorFacade.Unregister(this);
        }

        /// <summary>
        /// Cancels only the local wait state; no disconnect request is sent.
        /// </summary>
        public void StopConnecting()
        {
            connectTimer.Stop();
            IsConnecting = false;
        }

        /// <summary>
        /// Fires once after 20 seconds without a connection; stopping the timer keeps it from
        /// firing again.
        /// </summary>
        private void OnConnectTimerTick(object sender, EventArgs e)
        {
            connectTimer.Stop();
            IsConnecting = false;
        }

        #endregion
        
        #region Commands

        #region Variables

        private ICommand connectAddressCmd;
        private ICommand disconnectAddressCmd;
        private ICommand deletePairingListRecordCmd;

        #endregion

        #region Properties

        /// <summary>
        /// All three commands take the adapter serial number as their string parameter and target
        /// this entry's bluetoothAddress.
        /// </summary>
        public ICommand ConnectAddressCmd
        {
            get { return connectAddressCmd ?? (connectAddressCmd = new RelayCommand<string>(ConnectAddress)); }
        }

        public ICommand DisconnectAddressCmd
        {
            get { return disconnectAddressCmd ?? (disconnectAddressCmd = new RelayCommand<string>(DisconnectAddress)); }
        }

        public ICommand DeletePairingListRecordCmd
        {
            get { return deletePairingListRecordCmd ?? (deletePairingListRecordCmd = new RelayCommand<string>(DeletePairingListRecord)); }
        }

        #endregion

        /// <summary>
        /// The timer starts before the flag is set, so a connection reported within 20 seconds
        /// clears IsConnecting through IsConnected; otherwise the tick clears it.
        /// </summary>
        private void ConnectAddress(string serialNumber)
        {
            Logger.Write("[Track:UI Interaction.Connect address]", "RI");

            connectTimer.Start();
            IsConnecting = true;

            // IsBleConnection is always false for requests sent from this class.
            mediatorFacade.NotifyColleagues("RequestConnectAddressMessageBag",
                                            new RequestConnectAddressMessageBag {BleDongleSerialNumber = serialNumber, TargetBluetoothAddress = bluetoothAddress, IsBleConnection = false});
        }

        /// <summary>
        /// Only sends the request; IsConnected and IsConnecting are left unchanged until updated
        /// from outside.
        /// </summary>
        private void DisconnectAddress(string serialNumber)
        {
            Logger.Write("[Track:UI Interaction.Disconnect address]", "RI");

            mediatorFacade.NotifyColleagues("RequestDisconnectAddressMessageBag",
                                            new RequestDisconnectAddressMessageBag {BleDongleSerialNumber = serialNumber, TargetBluetoothAddress = bluetoothAddress});
        }

        private void DeletePairingListRecord(string serialNumber)
        {
            Logger.Write("[Track:UI Interaction.Delete pairing list record]", "RI");

            // The entry's Bluetooth address is sent in the TargetDeviceSerialNumber field.
            mediatorFacade.NotifyColleagues("RequestDeletePairingListRecordMessageBag",
                                            new RequestDeletePairingListRecordMessageBag
                                                {BleDongleSerialNumber = serialNumber, TargetDeviceSerialNumber = bluetoothAddress});
        }

        #endregion

        #region Mediator methods

        /// <summary>
        /// Forwards an error only when its Id equals this instance's hash code; errors for other
        /// view models are ignored, and matching ones are shown as Critical on the UI thread.
        /// </summary>
        [MediatorMessageSink("ReportEndUserErrorMessageBag")]
        private void ReportEndUserErrorHandler(ReportEndUserErrorMessageBag messageBag)
        {
            if (messageBag.Id != GetHashCode())
            {
                return;
            }
            DispatcherHelper.CheckBeginInvokeOnUI(() => Messenger.Default.Send(
                new HomeUserControlViewModel.ErrorMessageRequest(messageBag.Error.Title,
                                                                 messageBag.Error.Description,
                                                                 HomeUserControlViewModel.ErrorMessageRequest.SeverityLevel.Critical),
                "ShowErrorMessage"));
        }
        
        #endregion
    }
}
