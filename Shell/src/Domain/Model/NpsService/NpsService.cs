/*
 * Keeps an NPS product summary in step with the connected devices and decides when to ask for an
 * NPS pop-up. Mediator messages and device add, remove and update events from the merge service
 * each queue an action on the work queue. Most of these actions first record a rating or dashboard
 * choice, either on a device adapter or in the general settings. They then rebuild and broadcast
 * an UpdateNpsProductInfoMessageBag that lists every non-enabler device plus the application
 * itself. Device events also check the pop-up conditions and, if they pass, arm a one-shot timer;
 * when it fires, the conditions are checked again before a ShowNpsDashboardMessageBag is sent.
 * Exceptions inside queued actions are broadcast as critical end-user errors and also passed to
 * the error reporting service.
 */
using System;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.Configuration.ConfigurationModels;
using Shell.Domain.Model.DevicePluginMergeService;
using Shell.Domain.Model.ErrorReportingService;
using Shell.Domain.Synchronization;
using Shell.Domain.Types;
using Shell.Technical_Services.Messaging;

namespace Shell.Domain.Model.NpsService
{
    public class NpsService : INpsService
    {
        private readonly IWorkQueue workQueue;
        private readonly IMediatorFacade mediatorFacade;
        private readonly IErrorReportingService errorReportingService;
        private readonly IConfiguration configuration;
        private readonly IDevicePluginMergeService mergeService;
        /// <summary>
        /// Due time of the pop-up timer: its callback runs seven minutes after StartTimer creates
        /// it.
        /// </summary>
        private readonly TimeSpan INITIAL_CHECK_DELAY = new TimeSpan(0, 7, 0);
        /// <summary>
        /// Timeout.Infinite milliseconds as the period makes the timer fire once and never repeat.
        /// </summary>
        private readonly TimeSpan DISABLE_PERIODIC_CHECK_DELAY = new TimeSpan(0, 0, 0, 0, Timeout.Infinite);

        /// <summary>
        /// Null while no pop-up check is pending. StartTimer creates it only when it is null, and
        /// StopTimer sets it back to null.
        /// </summary>
        private Timer npsPopUpTimer;

        //--------------------------------------------------

        public NpsService(IWorkQueue workQueue, IMediatorFacade mediatorFacade, IErrorReportingService errorReportingService, IConfiguration configuration, IDevicePluginMergeService mergeService)
        {
            this.workQueue = workQueue;
            this.mediatorFacade = mediatorFacade;
            this.errorReportingService = errorReportingService;
            this.configuration = configuration;
            this.mergeService = mergeService;

            // All three handlers lead to the same queued refresh, so adding, removing and updating
            // a device are handled alike.
            mergeService.DevicePluginAdded += OnDevicePluginAdded;
            mergeService.DevicePluginRemoved += OnDevicePluginRemoved;
            mergeService.DevicePluginUpdated += OnDevicePluginUpdated;

            // The instance registers itself with the mediator; the methods marked
            // MediatorMessageSink are the ones tied to named incoming messages.
            mediatorFacade.Register(this);
        }

        /// <summary>
        /// Unregistering is done only in the finalizer, so it happens at garbage collection and not
        /// at a fixed point.
        /// </summary>
        ~NpsService()
        {
            mediatorFacade.Unregister(this);
        }

        //--------------------------------------------------

        [MediatorMessageSink("RequestNpsProductInfoMessageBag")]
        private void RequestNpsProductInfoMessageBag(RequestNpsProductInfoMessageBag bag)
        {
            // The work runs on the work queue, not on the sender's thread. Exceptions are caught
            // inside the action and reported, so they do not escape into the queue.
            Action action = () =>
            {
                try
                {
                    // Collect and send
                    CollectAndSendNpsProductInfo();
                }
                catch (Exception e)
                {
                    ReportEndUserErrorMessageBag notification = new ReportEndUserErrorMessageBag
                    {
                        Error = new ErrorItem
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to retrieve NPS info",
                            Description = "It was not possible to retrieve NPS info.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", notification);
                    errorReportingService.ReportError(e, "RequestNpsProductInfoMessageBag", true);
                }
            };

            workQueue.AddWork(action);
        }

        [MediatorMessageSink("DeviceNpsRatedMessageBag")]
        private void DeviceNpsRatedMessageBag(DeviceNpsRatedMessageBag bag)
        {
            Action action = () =>
            {
                try
                {
                    // The device is matched by serial number. If no plugin matches, nothing is
                    // marked and no update is sent; if several match, only the first is marked.
                    IDevicePluginAdapter plugin = mergeService.DevicePlugins.FirstOrDefault(d => d.SerialNumber == bag.SerialNumber);

                    if (plugin == null)
                        return;

                    // Setting the flag on the adapter makes the next summary report this device as
                    // rated and makes CheckConditionsForShowingPopUp count it as rated.
                    plugin.IsNpsRated = true;

                    CollectAndSendNpsProductInfo();
                }
                catch (Exception e)
                {
                    ReportEndUserErrorMessageBag endUserError = new ReportEndUserErrorMessageBag
                    {
                        Error = new ErrorItem
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to update database",
                            Description = "It was not possible to update database with NPS info.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", endUserError);
                    errorReportingService.ReportError(e, "DeviceNpsRatedMessageBag", true);
                }
            };

            workQueue.AddWork(action);
        }

        [MediatorMessageSink("DirectNpsRatedMessageBag")]
        private void DirectNpsRatedMessageBag(DirectNpsRatedMessageBag bag)
        {
            Action action = () =>
            {
                try
                {
                    // The settings are loaded, changed and saved before the summary is rebuilt.
                    GeneralSettingsModel generalSettings = configuration.LoadGeneralSettings();
                    generalSettings.IsDirectNpsRated = true;
                    configuration.SaveGeneralSettings(generalSettings);

                    CollectAndSendNpsProductInfo();
                }
                catch (Exception e)
                {
                    ReportEndUserErrorMessageBag errorMessageBag = new ReportEndUserErrorMessageBag
                    {
                        Error = new ErrorItem
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to update database",
                            Description = "It was not possible to update database with NPS info.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", errorMessageBag);
                    errorReportingService.ReportError(e, "DirectNpsRatedMessageBag", true);
                }
            };

            workQueue.AddWork(action);
        }

        [MediatorMessageSink("NpsDashboardMessageBag")]
        private void NpsDashboardMessageBag(NpsDashboardMessageBag bag)
        {
            Action action = () =>
            {
                try
                {
                    GeneralSettingsModel generalSettings = configuration.LoadGeneralSettings();
                    // The choice is stored as the enum name, and CheckConditionsForShowingPopUp
                    // compares strings. A Yes or No answer stops all later pop-ups, while
                    // RemindMeLater and its timestamp start a seven-day wait.
                    generalSettings.NpsDashboardAction = bag.Action.ToString();
                    generalSettings.NpsDashboardActionTimestamp = DateTime.Now;
                    configuration.SaveGeneralSettings(generalSettings);

                    CollectAndSendNpsProductInfo();
                }
                catch (Exception e)
                {
                    ReportEndUserErrorMessageBag errorMessageBag = new ReportEndUserErrorMessageBag
                    {
                        Error = new ErrorItem
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to update database",
                            Description = "It was not possible to update database with NPS info.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", errorMessageBag);
                    errorReportingService.ReportError(e, "NpsDashboardMessageBag", true);
                }
            };

            workQueue.AddWork(action);
        }

        //--------------------------------------------------

        private void CollectAndSendNpsProductInfo()
        {
            UpdateNpsProductInfoMessageBag bag = new UpdateNpsProductInfoMessageBag();

            // Enabler and BLE enabler plugins are excluded, the same filter the pop-up check uses.
            foreach (IDevicePluginAdapter plugin in mergeService.DevicePlugins.Where(a => !a.IsBleEnabler && !a.IsEnabler))
            {
                // A device with no product id and major type 0xfc is left out. A device with no
                // product id but another major type, or none, is still listed.
                if (plugin.ProductId == null && (plugin.MajorType != null && plugin.MajorType == 0xfc))
                    continue;

                NpsDeviceInfoDataModel deviceInfo = new NpsDeviceInfoDataModel
                {
                    ProductName = plugin.ProductName,
                    DirectVersion = configuration.ProductVersion.ToString(3),
                    VendorId = plugin.VendorId?.ToString("X4"),
                    ProductId = plugin.ProductId?.ToString("X4"),
                    MajorType = plugin.MajorType?.ToString("X2"),
                    Identifier = plugin.Identifier?.ToString("X2"),
                    Esn = plugin.SerialNumber,
                    FirmwareVersion = plugin.FirmwareVersion?.ToString(),
                    IsRated = plugin.IsNpsRated,
                    SkuId = plugin.SkuId
                };
                bag.NpsDeviceInfo.Add(deviceInfo);
            };

            // The application's own entry is always included, even when the device list is empty.
            NpsDirectInfoDataModel npsDirectInfo = new NpsDirectInfoDataModel
            {
                IsRated = configuration.GeneralSettings.IsDirectNpsRated,
                DirectVersion = configuration.ProductVersion.ToString(3),
                ProductName = configuration.ProductName,
            };

            bag.NpsDirectInfo = npsDirectInfo;

            mediatorFacade.NotifyColleagues("UpdateNpsProductInfoMessageBag", bag);
        }

        private void OnDevicePluginAdded(IDevicePluginAdapter adapter)
        {
            OnDevicePluginUpdated(adapter);
        }

        private void OnDevicePluginRemoved(IDevicePluginAdapter adapter)
        {
            OnDevicePluginUpdated(adapter);
        }

        /// <summary>
        /// The add and remove handlers call this method too. The summary is sent on every event,
        /// and the pop-up timer is armed only when the conditions hold.
        /// </summary>
        private void OnDevicePluginUpdated(IDevicePluginAdapter adapter)
        {
            Action action = () =>
            {
                try
                {
                    // Collect and send
                    CollectAndSendNpsProductInfo();

                    // The conditions are checked here and again when the timer fires. If the user
                    // answers or the devices change within the seven minutes, the later check can
                    // still suppress the pop-up.
                    if (CheckConditionsForShowingPopUp())
                    {
                        // Start/restart timer
                        StartTimer();
                    }
                }
                catch (Exception e)
                {
                    ReportEndUserErrorMessageBag notification = new ReportEndUserErrorMessageBag
                    {
                        Error = new ErrorItem
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to retrieve NPS info",
                            Description = "It was not possible to retrieve NPS info.",
                            Exception = e
                        }
                    };
                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", notification);
                    errorReportingService.ReportError(e, "OnDevicePluginUpdated", true);
                }
            };

            workQueue.AddWork(action);
        }

        //--------------------------------------------------

        private bool CheckConditionsForShowingPopUp()
        {
            // The checks run in order and the first failing one returns false, so the cheap
            // settings check comes before the device scan.
            Logger.Write("NpsService: Check condition - NpsAction - yes or no");

            // An answer of Yes or No ends pop-ups for good.
            if(configuration.GeneralSettings.NpsDashboardAction == NpsDashboardAction.Yes.ToString()
                || configuration.GeneralSettings.NpsDashboardAction == NpsDashboardAction.No.ToString())
                return false;

            Logger.Write("NpsService: Check condition - available products");

            // ToList takes one snapshot, so every later check looks at the same set of devices.
            var plugins = mergeService.DevicePlugins.Where(d => !d.IsEnabler && !d.IsBleEnabler).Select(a => a).ToList();

            // With no non-enabler devices there is nothing to ask about.
            if (plugins.Count == 0)
                return false;

            Logger.Write("NpsService: Check condition - Direct and all devices have been rated - yes or no");

            // The pop-up is suppressed only when every device and the application are all rated;
            // one unrated device lets the checks continue.
            if (plugins.All(d => d.IsNpsRated == true) && configuration.GeneralSettings.IsDirectNpsRated == true)
                return false;

            Logger.Write("NpsService: Check condition - connected duration");

            // At least one device needs 14 whole days between DateCreated and LastDateConnected.
            // Days truncates, so 13 days and 23 hours counts as 13 and still fails.
            if (plugins.All(d => (d.LastDateConnected - d.DateCreated).Days < 14))
                return false;

            Logger.Write("NpsService: Check condition - Direct usage duration");

            DateTime timeStampOfNpsAction = configuration.GeneralSettings.NpsDashboardActionTimestamp;

            if (configuration.GeneralSettings.NpsDashboardAction == NpsDashboardAction.RemindMeLater.ToString())
            {
                Logger.Write("NpsService: Check condition - remind me later -> yes");

                // After RemindMeLater, seven whole days must pass: a choice made 6 days and 20
                // hours ago gives Days = 6 and returns false.
                if ((DateTime.Now - timeStampOfNpsAction).Days < 7)
                    return false;
            }
            else
            {
                Logger.Write("NpsService: Check condition - remind me later -> no");

                // With any other stored action, the timestamp must be at least 14 whole days old.
                if ((DateTime.Now - timeStampOfNpsAction).Days < 14)
                    return false;
            }

            Logger.Write("NpsService: Check condition - all conditions checked -> show pop-up");

            return true;
        }

        [ExcludeFromCodeCoverage]
        private void StartTimer()
        {
            // A timer that is already pending is left alone, so further device events do not move
            // its original due time.
            if (npsPopUpTimer == null)
            {
                Logger.Write("NpsService: Starting nps-pop-up timer");
                npsPopUpTimer = new Timer(OnTimerCallback, null, INITIAL_CHECK_DELAY, DISABLE_PERIODIC_CHECK_DELAY);
            }
        }

        [ExcludeFromCodeCoverage]
        private void StopTimer()
        {
            if (npsPopUpTimer != null)
            {
                Logger.Write("NpsService: Stopping timer");
                // Setting both times to infinite stops further callbacks before the timer is
                // disposed. Clearing the field lets StartTimer arm a new timer later.
                npsPopUpTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                npsPopUpTimer.Dispose();
                npsPopUpTimer = null;
            }
        }

        [ExcludeFromCodeCoverage]
        private void OnTimerCallback(Object state)
        {
            // The callback runs on a timer thread and only queues work. StopTimer runs first so
            // that later device events can arm a new timer, and then the conditions are checked
            // again.
            Action action = () =>
            {
                Logger.Write("NpsService: Timer callback called");

                StopTimer();

                if (CheckConditionsForShowingPopUp())
                {
                    Logger.Write("NpsService: Request nps-pop-up");
                    mediatorFacade.NotifyColleagues("ShowNpsDashboardMessageBag", new ShowNpsDashboardMessageBag());
                }
            };

            workQueue.AddWork(action);
        }
    }
}
