/*
 * Keeps the dashboard's state (title, device tiles, update count and the rating prompt) in step
 * with messages that arrive through the mediator facade. The constructor registers the instance
 * and then asks for the product name, the configuration and the device data. The attributed sink
 * methods receive those answers and any later changes. Every sink except the product-name one
 * hands its work to an AsyncOperation, so the tile collection and the bound properties change on
 * the thread that built the view model. Tiles are held both in DeviceCentricElements for binding
 * and in a dictionary keyed by device-model id for lookup. Every add, update, delete or HideDevice
 * change recomputes ShowAttachedFenlarioDevices from that dictionary.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Types;
using Shell.Foundation.Win32Service;
using Shell.Technical_Services.Messaging;
using System.Windows.Threading;

namespace Shell.Application.ViewModel
{
    public class DashboardViewModel : ViewModelBase
    {
        /// <summary>
        /// Maps each DeviceDataModel.Id to the tile created for it and holds the same tiles as
        /// DeviceCentricElements; the create and delete handlers change both together. Enabler
        /// devices never get an entry, so ShowAttachedFenlarioDevices is derived only from tiles
        /// that represent real devices.
        /// </summary>
        Dictionary<object, DeviceCentricTileViewModel> viewModelsDictionary;
        /// <summary>
        /// AsyncOperationManager.CreateOperation captures the SynchronizationContext current when
        /// the constructor runs. Post queues each handler's work to that context, so a mediator
        /// message raised on another thread still changes the bound collection and properties on
        /// the captured context's thread.
        /// </summary>
        private AsyncOperation operation;

        public string Title
        {
            get { return mTitle; }
            set
            {
                mTitle = value;
                RaisePropertyChanged("Title");
            }
        }

        /// <summary>
        /// Filled and emptied only by the device create and delete handlers, which keep it in step
        /// with viewModelsDictionary.
        /// </summary>
        public ObservableCollection<DeviceCentricTileViewModel> DeviceCentricElements { get; set; }

        /// <summary>
        /// True when at least one dashboard tile in viewModelsDictionary has HideDevice false, and
        /// false when there are no tiles at all. The handlers overwrite a value set from outside
        /// the next time they recompute it.
        /// </summary>
        public bool ShowAttachedFenlarioDevices
        {
            get
            {
                return mShowAttachedFenlarioDevices;
            }
            set
            {
                mShowAttachedFenlarioDevices = value;
                RaisePropertyChanged("ShowAttachedFenlarioDevices");
            }
        }

        public bool ShowDashboard
        {
            get { return mShowDashboard; }
            private set
            {
                mShowDashboard = value;
                RaisePropertyChanged("ShowDashboard");
            }
        }

        /// <summary>
        /// Combines a show flag from the last configuration or update-info message with
        /// NoOfUpdatesAvailable &gt; 0. For example, with the flag true and zero updates it stays
        /// false.
        /// </summary>
        public bool ShowUpdateNotification
        {
            get { return mShowUpdateNotification; }
            set
            {
                mShowUpdateNotification = value;
                RaisePropertyChanged("ShowUpdateNotification");
            }
        }

        /// <summary>
        /// Count of ProductInfos with IsUpdateAvailable in the last
        /// UpdateProductUpdateInfosMessageBag; it stays zero until that message arrives.
        /// </summary>
        public int NoOfUpdatesAvailable
        {
            get { return mNoOfUpdatesAvailable; }
            private set
            {
                mNoOfUpdatesAvailable = value;
                RaisePropertyChanged("NoOfUpdatesAvailable");
            }
        }

        /// <summary>
        /// The rating prompt (Yes / No / Remind me later) is shown from ShowNpsDashboardMessageBag
        /// until one of its answers is given.
        /// </summary>
        public bool ShowNpsNotification
        {
            get { return mShowNpsNotification; }
            private set
            {
                mShowNpsNotification = value;
                RaisePropertyChanged("ShowNpsNotification");
            }
        }
        
        /// <summary>
        /// Order matters here. The operation and both collections must exist before any sink can
        /// post to them. Registration comes before the three requests, so the Update and
        /// CreateOrUpdate messages that answer them can reach this instance's sinks.
        /// </summary>
        public DashboardViewModel(IWin32Service win32Service, IMediatorFacade mediatorFacade)
        {
            this.win32Service = win32Service;
            this.mediatorFacade = mediatorFacade;

            this.operation = AsyncOperationManager.CreateOperation(null);

            DeviceCentricElements = new ObservableCollection<DeviceCentricTileViewModel>();
            viewModelsDictionary = new Dictionary<object, DeviceCentricTileViewModel>();

            mediatorFacade.Register(this);

            mediatorFacade.NotifyColleagues<RequestProductNameMessageBag>("RequestProductNameMessageBag", new RequestProductNameMessageBag());
            mediatorFacade.NotifyColleagues<RequestConfigurationMessageBag>("RequestConfigurationMessageBag", new RequestConfigurationMessageBag());
            mediatorFacade.NotifyColleagues<RequestDeviceDataModelUpdateMessageBag>("RequestDeviceDataModelUpdateMessageBag", new RequestDeviceDataModelUpdateMessageBag());

        }

        /// <summary>
        /// The registration made in the constructor is undone here, so it lasts until the garbage
        /// collector finalizes the instance.
        /// </summary>
        ~DashboardViewModel()
        {
            mediatorFacade.Unregister(this);
        }

        /// <summary>
        /// Sets Title directly on the calling thread, unlike the other sinks, which go through
        /// operation.Post.
        /// </summary>
        [MediatorMessageSink("UpdateProductNameMessageBag")]
        void UpdateProductHandler(UpdateProductNameMessageBag messageBag)
        {
            Title = messageBag.Productname;
        }

        [MediatorMessageSink("UpdateConfigurationMessageBag")]
        void UpdateConfigurationHandler(UpdateConfigurationMessageBag messageBag)
        {
            // ShowUpdateNotification uses the stored NoOfUpdatesAvailable. If the configuration
            // arrives before any update info, the count is still zero and the notification stays
            // hidden until UpdateProductUpdateInfosMessageBag recomputes it.
            operation.Post(a =>
            {
                ShowDashboard = messageBag.ShowDashboard;
                ShowUpdateNotification = messageBag.AutoCheckForUpdates && (NoOfUpdatesAvailable > 0);
                ShowAttachedFenlarioDevices = viewModelsDictionary.Values.OfType<DeviceCentricDashboardTileViewModel>().Any(d => !d.HideDevice);
                RaisePropertyChanged("ShowUpdateNotification");
            }, messageBag);
        }

        [MediatorMessageSink("CreateOrUpdateDeviceDataModelMessageBag")]
        void CreateOrUpdateDeviceDataModelHandler(CreateOrUpdateDeviceDataModelMessageBag createOrUpdateDeviceDataModelMessageBag)
        {
            // The bag is passed as the Post state and cast back; state of another type makes the
            // callback return with no change. A known id updates its existing tile, and an unknown
            // id gets a new tile unless the model is an enabler.
            operation.Post(post =>
            {
                var newBag = post as CreateOrUpdateDeviceDataModelMessageBag;
                if (newBag == null) return;

                if (viewModelsDictionary.ContainsKey(newBag.DeviceDataModel.Id))
                {
                    // The existing tile object is handed to the builder rather than replaced, so
                    // it keeps its place in DeviceCentricElements and its PropertyChanged
                    // subscription.
                    DeviceCentricTileViewModelBuilder.UpdateDeviceCentricDashboardTileViewModel(newBag.DeviceDataModel, (DeviceCentricDashboardTileViewModel)viewModelsDictionary[newBag.DeviceDataModel.Id], mediatorFacade);
                    ShowAttachedFenlarioDevices = viewModelsDictionary.Values.OfType<DeviceCentricDashboardTileViewModel>().Any(d => !d.HideDevice);
                }
                else
                {
                    //The model is an enabler device. In this case we do not create any device view model.
                    if (newBag.DeviceDataModel.IsEnabler || newBag.DeviceDataModel.IsBleEnabler)
                    {
                        // Enablers get no dictionary entry, so every later message for the same id
                        // also lands here and is dropped.
                        return;
                    }

                    var device = DeviceCentricTileViewModelBuilder.CreateDeviceCentricDashboardTileViewModel(newBag.DeviceDataModel, win32Service, mediatorFacade);
                    // Subscribed so that hiding or showing a single tile recomputes
                    // ShowAttachedFenlarioDevices. The delete handler removes this subscription.
                    device.PropertyChanged += OnDeviceCentricTileViewModelPropertyChanged;
                    // Adding the tile to the collection and the dictionary together lets the
                    // delete handler find and remove it from both.
                    DeviceCentricElements.Add(device);
                    viewModelsDictionary[newBag.DeviceDataModel.Id] = device;
                    ShowAttachedFenlarioDevices = viewModelsDictionary.Values.OfType<DeviceCentricDashboardTileViewModel>().Any(d => !d.HideDevice);
                }
            }, createOrUpdateDeviceDataModelMessageBag);
        }

        /// <summary>
        /// Runs on whichever thread raises the tile's event, without going through operation. Only
        /// HideDevice matters. Example: with two tiles of which one is hidden, hiding the second
        /// makes Any return false, and ShowAttachedFenlarioDevices becomes false.
        /// </summary>
        private void OnDeviceCentricTileViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "HideDevice")
            {
                ShowAttachedFenlarioDevices = viewModelsDictionary.Values.OfType<DeviceCentricDashboardTileViewModel>().Any(d => !d.HideDevice);
            }
        }

        [MediatorMessageSink("DeleteDeviceDataModelMessageBag")]
        void DeleteDeviceDataModelHandler(DeleteDeviceDataModelMessageBag deleteDeviceDataModelMessageBag)
        {
            // An id with no tile, such as an enabler's or one already deleted, makes the callback
            // return unchanged. Otherwise the tile leaves both the dictionary and the collection
            // before the flag is recomputed over the remaining tiles.
            operation.Post(post =>
            {
                var newBag = post as DeleteDeviceDataModelMessageBag;
                if (newBag == null) return;

                if (!viewModelsDictionary.ContainsKey(newBag.Id)) return;

                var device = viewModelsDictionary[newBag.Id];
                device.PropertyChanged -= OnDeviceCentricTileViewModelPropertyChanged;
                viewModelsDictionary.Remove(newBag.Id);
                DeviceCentricElements.Remove(device);
                ShowAttachedFenlarioDevices = viewModelsDictionary.Values.OfType<DeviceCentricDashboardTileViewModel>().Any(d => !d.HideDevice);
            }, deleteDeviceDataModelMessageBag);
        }

        [MediatorMessageSink("UpdateProductUpdateInfosMessageBag")]
        void UpdateProductUpdateInfosMessageBag(UpdateProductUpdateInfosMessageBag updateMessageBag)
        {
            operation.Post(post =>
            {
                var newBag = post as UpdateProductUpdateInfosMessageBag;
                if (newBag == null) return;

                // updateMessageBag and newBag are the same object, passed as the Post state.
                // Example: three ProductInfos of which two have IsUpdateAvailable give
                // NoOfUpdatesAvailable 2, and ShowUpdateNotification then follows the bag's flag.
                // With none available it is false whatever the flag says.
                var availableUpdates = from i in updateMessageBag.ProductInfos where i.IsUpdateAvailable select i;
                var availableUpdatesList = availableUpdates.ToList();
                NoOfUpdatesAvailable = availableUpdatesList.Count;
                ShowUpdateNotification = newBag.ShowUpdateNotification && (NoOfUpdatesAvailable > 0);
            }, updateMessageBag);
        }

        [MediatorMessageSink("ShowNpsDashboardMessageBag")]
        void ShowNpsDashboardMessageBag(ShowNpsDashboardMessageBag showNpsDashboardMessageBag)
        {
            // Repeated messages only set the flag true again; it is cleared by the three Nps
            // commands below.
            operation.Post(a => ShowNpsNotification = true, showNpsDashboardMessageBag);
        }





        /// <summary>
        /// Each command is created on first read and cached in its field, so bindings get the same
        /// instance every time. None passes a CanExecute predicate, so RelayCommand reports each
        /// one as always executable.
        /// </summary>
        public ICommand NavigateToUpdatesCmd
        {
            get { return this.navigateToUpdatesCmd ?? (this.navigateToUpdatesCmd = new RelayCommand(() => NavigateToUpdates())); }
        }

        public ICommand NpsNoCmd
        {
            get { return this.npsNoCmd ?? (this.npsNoCmd = new RelayCommand(() => NpsNo())); }
        }

        public ICommand NpsRemindMeLaterCmd
        {
            get { return this.npsRemindMeLaterCmd ?? (this.npsRemindMeLaterCmd = new RelayCommand(() => NpsRemindMeLater())); }
        }

        public ICommand NpsYesCmd
        {
            get { return this.npsYesCmd ?? (this.npsYesCmd = new RelayCommand(() => NpsYes())); }
        }

        /// <summary>
        /// Logging and the three Messenger sends run on a new Task, in this order: show and
        /// activate the main window, go to the updates view, then close the balloon. The second
        /// argument of each Send is the token that selects the receivers.
        /// </summary>
        private void NavigateToUpdates()
        {
            Task
                .Factory
                .StartNew(() =>
                    {
                        Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("[Track:UI Interaction.Open Updates page from Dashboard]", "RI");
                        Messenger.Default.Send("Please open application", "ShowAndActivateMainWindow");
                        Messenger.Default.Send("Navigating", "NavigateToUpdatesView");
                        Messenger.Default.Send("CloseBalloon", "CloseBalloon");
                    }).ContinueWith(
                        o =>
                        {
                            // The continuation runs only when the task faulted. Reading
                            // o.Exception marks the fault as observed, and only the first inner
                            // exception's message is logged.
                            if (o.Exception != null)
                            {
                                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("DashboardViewModel.NavigateToUpdates: Got an exception: {0}", o.Exception.InnerException.Message));
                            }
                        },
                        TaskContinuationOptions.OnlyOnFaulted);
        }
        
        /// <summary>
        /// The prompt is hidden on the calling thread before the task starts, so it disappears at
        /// once. The No answer is then reported to mediator colleagues, and the balloon is closed.
        /// </summary>
        private void NpsNo()
        {
            ShowNpsNotification = false;
            Task
                .Factory
                .StartNew(() =>
                    {
                        Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("[Track:UI Interaction.NPS No in pop up]", "RI");

                        this.mediatorFacade.NotifyColleagues<NpsDashboardMessageBag>("NpsDashboardMessageBag", new NpsDashboardMessageBag { Action = NpsDashboardAction.No });
                        Messenger.Default.Send("CloseBalloon", "CloseBalloon");
                    })
                .ContinueWith(
                        o =>
                        {
                            if (o.Exception != null)
                            {
                                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("DashboardViewModel.NpsNo: Got an exception: {0}", o.Exception.InnerException.Message));
                            }
                        },
                        TaskContinuationOptions.OnlyOnFaulted);
        }
        
        /// <summary>
        /// Same steps as NpsNo, except that the action sent is RemindMeLater.
        /// </summary>
        private void NpsRemindMeLater()
        {
            ShowNpsNotification = false;
            Task
                .Factory
                .StartNew(() =>
                    {
                        Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("[Track:UI Interaction.NPS Remind me later in pop up]", "RI");

                        this.mediatorFacade.NotifyColleagues<NpsDashboardMessageBag>("NpsDashboardMessageBag", new NpsDashboardMessageBag { Action = NpsDashboardAction.RemindMeLater });
                        Messenger.Default.Send("CloseBalloon", "CloseBalloon");
                    }).ContinueWith(
                        o =>
                        {
                            if (o.Exception != null)
                            {
                                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("DashboardViewModel.NpsRemindMeLater: Got an exception: {0}", o.Exception.InnerException.Message));
                            }
                        },
                        TaskContinuationOptions.OnlyOnFaulted);
        }
        
        /// <summary>
        /// Unlike the other two answers, this one brings the main window forward before reporting
        /// Yes. It then navigates to the feedback view and closes the balloon last.
        /// </summary>
        private void NpsYes()
        {
            ShowNpsNotification = false;
            Task
                .Factory
                .StartNew(() =>
                    {
                        Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write("[Track:UI Interaction.NPS Yes in pop up]", "RI");

                        Messenger.Default.Send("Please open application", "ShowAndActivateMainWindow");
                        this.mediatorFacade.NotifyColleagues<NpsDashboardMessageBag>("NpsDashboardMessageBag", new NpsDashboardMessageBag { Action = NpsDashboardAction.Yes });

                        Messenger.Default.Send("Navigating", "NavigateToFeedbackView");
                        Messenger.Default.Send("CloseBalloon", "CloseBalloon");
                    }).ContinueWith(
                        o =>
                        {
                            if (o.Exception != null)
                            {
                                Microsoft.Practices.EnterpriseLibrary.Logging.Logger.Write(string.Format("DashboardViewModel.NpsYes: Got an exception: {0}", o.Exception.InnerException.Message));
                            }
                        },
                        TaskContinuationOptions.OnlyOnFaulted);
        }

        bool mShowDashboard;
        bool mShowUpdateNotification;
        bool mShowNpsNotification;
        private int mNoOfUpdatesAvailable;
        string mTitle;
        /// <summary>
        /// Used only to build new tiles. mediatorFacade serves registration, the requests, the Nps
        /// replies and the tile builder.
        /// </summary>
        readonly IWin32Service win32Service;
        readonly IMediatorFacade mediatorFacade;
        private bool mShowAttachedFenlarioDevices;

        private ICommand navigateToUpdatesCmd;


        ICommand npsNoCmd;

        ICommand npsRemindMeLaterCmd;
        ICommand npsYesCmd;
    }
}
