/*
 * Backs one entry with a Bluetooth name and address and lets the user pair with that address.
 * Running PairAddressCmd logs the action, sets IsConnecting and starts a ten-second timer. It then
 * asks the mediator to pair, using the parent serial number and the entry's Bluetooth address. The
 * timer tick clears IsConnecting and stops itself. The instance registers with the mediator at
 * construction, and Cleanup stops the timer, detaches the tick handler and unregisters.
 */
namespace Shell.Application.ViewModel.Menu
{
    using System.Diagnostics.CodeAnalysis;
    using System.Windows.Input;
    using System.Windows.Threading;

    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;

    using Microsoft.Practices.EnterpriseLibrary.Logging;

    using Shell.Domain.DataTransferObjects;
    using Shell.Technical_Services.Messaging;

    [SuppressMessage(
        "StyleCop.CSharp.OrderingRules",
        "SA1201:ElementsMustAppearInTheCorrectOrder",
        Justification = "Private methods can be written at the end of the class.")]
    [SuppressMessage(
        "StyleCop.CSharp.MaintainabilityRules",
        "SA1124:DoNotUseRegions",
        Justification = "Regions divides large classes into meaningful sections only.")]
    [SuppressMessage(
        "StyleCop.CSharp.MaintainabilityRules",
        "SA1118:ParameterMustNotSpanMultipleLines",
        Justification = "Any initializing of the class is written more readable this way.")]
    [ExcludeFromCodeCoverage]
    public class SearchResultViewModel : ViewModelBase
    {
        #region Fields

        private readonly IMediatorFacade mediatorFacade;
        /// <summary>
        /// Bounds how long IsConnecting stays true after a pair request; in this class only its
        /// tick clears the flag.
        /// </summary>
        private readonly DispatcherTimer connectTimer;

        /// <summary>
        /// Bound connecting state, set by PairAddress and cleared when the connect timer fires
        /// rather than by any reply handled here.
        /// </summary>
        private bool isConnecting;

        private string bluetoothName;
        private string bluetoothAddress;
        private string parentSerialNumber;
        private bool isPaired;

        private string pairConnectToolTip;
        private ICommand pairAddressCmd;

        #endregion

        #region Constructor & Destructor

        /// <summary>
        /// Creates a stopped ten-second timer and registers with the mediator. The name, address
        /// and serial fields stay null until set through their properties.
        /// </summary>
        public SearchResultViewModel(IMediatorFacade mediatorFacade)
        {
            this.connectTimer = new DispatcherTimer { Interval = new System.TimeSpan(0, 0, 10) };
            this.connectTimer.Tick += this.OnConnectTimerTick;

            this.mediatorFacade = mediatorFacade;

            // Get em registered
            mediatorFacade.Register(this);
        }

        /// <summary>
        /// Reverses the constructor: stops the timer, detaches the tick handler and unregisters, so
        /// the entry no longer reacts to the timer or to mediator messages.
        /// </summary>
        public override void Cleanup()
        {
            this.connectTimer.Stop();
            this.connectTimer.Tick -= this.OnConnectTimerTick;

            this.mediatorFacade.Unregister(this);
        }

        /// <summary>
        /// Stopping first turns the repeating DispatcherTimer into a single ten-second timeout per
        /// request. The connecting state is then dropped whatever became of the pairing.
        /// </summary>
        private void OnConnectTimerTick(object sender, System.EventArgs e)
        {
            this.connectTimer.Stop();
            this.IsConnecting = false;
        }

        #endregion

        #region Bindable Properties

        /// <summary>
        /// The setters in this class raise PropertyChanged only when the value actually changes, so
        /// repeated equal assignments cause no view updates.
        /// </summary>
        public bool IsConnecting
        {
            get
            {
                return this.isConnecting;
            }

            set
            {
                if (this.isConnecting != value)
                {
                    this.isConnecting = value;
                    this.RaisePropertyChanged("IsConnecting");
                }
            }
        }

        public string BluetoothName
        {
            get
            {
                return this.bluetoothName;
            }

            set
            {
                if (this.bluetoothName != value)
                {
                    this.bluetoothName = value;
                    this.RaisePropertyChanged("BluetoothName");
                }
            }
        }

        public string BluetoothAddress
        {
            get
            {
                return this.bluetoothAddress;
            }

            set
            {
                if (this.bluetoothAddress != value)
                {
                    this.bluetoothAddress = value;
                    this.RaisePropertyChanged("BluetoothAddress");
                }
            }
        }

        public string ParentSerialNumber
        {
            get
            {
                return this.parentSerialNumber;
            }

            set
            {
                if (this.parentSerialNumber != value)
                {
                    this.parentSerialNumber = value;
                    this.RaisePropertyChanged("ParentSerialNumber");
                }
            }
        }

        public bool IsPaired
        {
            get
            {
                return this.isPaired;
            }

            set
            {
                if (this.isPaired != value)
                {
                    this.isPaired = value;
                    this.RaisePropertyChanged("IsPaired");
                }
            }
        }

        public string PairConnectToolTip
        {
            get
            {
                return this.pairConnectToolTip;
            }
            set
            {
                if (this.pairConnectToolTip != value)
                {
                    this.pairConnectToolTip = value;
                    this.RaisePropertyChanged("PairConnectToolTip");
                }
            }
        }

        /// <summary>
        /// Created on first access and cached, so every binding gets the same command. It is built
        /// without a CanExecute check, so it stays executable while IsConnecting is true.
        /// </summary>
        public ICommand PairAddressCmd
        {
            get
            {
                return this.pairAddressCmd ?? (this.pairAddressCmd = new RelayCommand(this.PairAddress));
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Logs the interaction under the "RI" category, then starts the timeout and raises
        /// IsConnecting before sending. This way the connecting state ends within ten seconds
        /// whatever the mediator does with the request.
        /// </summary>
        private void PairAddress()
        {
            Logger.Write("[Track:UI Interaction.Pair address]", "RI");

            this.connectTimer.Start();
            this.IsConnecting = true;

            // Id is this instance's hash code, tagging the request with the row that made it; hash
            // codes are not guaranteed unique across instances. The parent serial number goes in
            // BleDongleSerialNumber while IsBlePairing is false.
            this.mediatorFacade.NotifyColleagues(
                "RequestPairAddressMessageBag", 
                new RequestPairAddressMessageBag
                    {
                        Id = this.GetHashCode(), 
                        BleDongleSerialNumber = this.parentSerialNumber, 
                        TargetBluetoothAddress = this.bluetoothAddress, 
                        IsBlePairing = false
                    });
        }
        #endregion
    }
}
