/*
 * Turns request messages from the mediator into work on the merged device plugins, and pushes
 * device data models, progress, update information and error reports back out through the same
 * mediator. Most request handlers wrap their work in an action handed to workQueue. Each action
 * catches its own exceptions and turns them into an end-user error message plus a call to
 * errorReportingService. Events from the merge, softphone, configuration and update-check services
 * drive the push side. Those events go through CreateDomainModelAndNotifyColleagues,
 * CollectAndSendProductUpdateNotifications and CollectAndSendHideDeviceNotification. Device
 * plugins are identified throughout by GetHashCode(): request bags carry that value as Id, and
 * delete and hide messages send it back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.CheckForUpdateService;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.Configuration.ConfigurationModels;
using Shell.Domain.Model.DevicePluginMergeService;
using Shell.Domain.Model.DevicePluginService;
using Shell.Domain.Model.Environment;
using Shell.Domain.Model.ErrorReportingService;
using Shell.Domain.Model.SoftphoneIntegrationService;
using Shell.Domain.Model.TrackingService;
using Shell.Domain.Synchronization;
using Shell.Domain.Types;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Shell.Technical_Services;
using Shell.Technical_Services.Messaging;
using DeviceSettingsTrackingHelper = Shell.Domain.Model.TrackingService.DeviceSettingsTrackingHelper;

namespace Shell.Domain.Model.DomainService
{
    /// <summary>
    /// Every lookup compares a bag's Id with devicePlugin.GetHashCode(), so the hash code of the
    /// plugin object is the device identity shared with the receivers of these messages. Some
    /// handlers use a non-empty SerialNumber instead and fall back to the hash only when the bag
    /// has no serial.
    /// </summary>
    public class DomainService : IDomainService
    {
        #region Private fields

        /// <summary>
        /// Nearly every request handler and event handler passes its work here as a single Action.
        /// Handlers that do not use it are RequestOpenLog, RequestOpenUrl, RequestProductName,
        /// RequestExitApplication and the update-check triggers; these act directly or start their
        /// own Task.
        /// </summary>
        private readonly IWorkQueue workQueue;
        private IMediatorFacade mediatorFacade;

        private readonly ISoftphoneIntegrationService softphoneIntegrationService;
        private readonly IDevicePluginMergeService devicePluginMergeService;
        private readonly IDevicePluginService devicePluginService;
        private readonly ICheckForUpdateService checkForUpdateService;
        private readonly IConfiguration configuration;
        private readonly IEnvironment environment;
        private readonly IErrorReportingService errorReportingService;
        /// <summary>
        /// Built in the constructor rather than injected, and shares loggerWrapper with every
        /// TrackingDevice created later. It records settings per device hash: devices are added
        /// when merged or updated, removed when unmerged, and get changes and applies logged from
        /// RequestSettingChange and RequestSettingWrite.
        /// </summary>
        private readonly IDeviceSettingsTrackingService settingsTrackingService;
        private readonly ILoggerWrapper loggerWrapper;
        /// <summary>
        /// Hash of the device whose settings are being applied with BeginApplySettings, or -1 when
        /// no apply is tracked. RequestCancelDuringApply uses it to pick the device to cancel.
        /// DevicePluginUpdated uses it to spot a device that dropped offline mid-apply. It is reset
        /// to -1 by FakeProgress and by a 100 percent progress report in OnPropertyChanged.
        /// </summary>
        private int currentAsyncId = -1;
        /// <summary>
        /// Hashes of devices whose settings are being read from the hardware right now. Every
        /// access locks on the list itself, because it is touched from queued actions and from
        /// CreateDomainModelAndNotifyColleagues, which event handlers also call. While a hash is
        /// present, the published data model has all its settings disabled.
        /// </summary>
        private readonly List<int> loadingSettingsPluginIds = new List<int>();
        /// <summary>
        /// Set by the first RequestProductUpdateInfoMessageBag and never cleared. Only that first
        /// request clears a stale direct-update flag and may raise the dashboard.
        /// </summary>
        private bool initialDirectUpdateInfoRequestReceived;
        /// <summary>
        /// Makes RequestExitApplication run its shutdown sequence once; later exit requests return
        /// at once.
        /// </summary>
        private bool shutdownInProgress;
        /// <summary>
        /// Time at which the last asynchronous apply started, or DateTime.MinValue before any.
        /// OnPropertyChanged compares a finished apply against it to decide whether to play
        /// FakeProgress.
        /// </summary>
        private DateTime showApplySettingAsyncDateTime;

        #endregion

        #region Constructors, Destructor

        /// <summary>
        /// Stores the injected services, creates the logger and tracking service, and subscribes to
        /// every service event before registering with the mediator. The handlers therefore have
        /// all their fields in place before any event or message can arrive.
        /// </summary>
        public DomainService(IWorkQueue workQueue, IMediatorFacade mediatorFacade, IDevicePluginMergeService devicePluginMergeService, ISoftphoneIntegrationService softphoneIntegrationService, IDevicePluginService devicePluginService, ICheckForUpdateService checkForUpdateService, IConfiguration configuration, IEnvironment environment, IErrorReportingService errorReportingService)
        {
            this.workQueue = workQueue;
            this.mediatorFacade = mediatorFacade;
            this.devicePluginMergeService = devicePluginMergeService;
            this.softphoneIntegrationService = softphoneIntegrationService;
            this.devicePluginService = devicePluginService;
            this.checkForUpdateService = checkForUpdateService;
            this.configuration = configuration;
            this.environment = environment;
            this.errorReportingService = errorReportingService;
            loggerWrapper = new LoggerWrapper();
            settingsTrackingService = new DeviceSettingsTrackingService(loggerWrapper);

            // The merge service distinguishes a virgin plugin, which only triggers background
            // update checks, from a normal add, update and removal. MergedDevicePluginAdded and
            // MergedDevicePluginRemoved pair up the per-plugin PropertyChanged and
            // ExceptionFromWorkerThread subscriptions.
            this.devicePluginMergeService.VirginDevicePluginAdded += VirginMergedDevicePluginAdded;
            this.devicePluginMergeService.DevicePluginAdded += MergedDevicePluginAdded;
            this.devicePluginMergeService.DevicePluginUpdated += DevicePluginUpdated;
            this.devicePluginMergeService.DevicePluginRemoved += MergedDevicePluginRemoved;
            this.softphoneIntegrationService.SoftphoneIntegrationChanged += SoftphoneIntegrationChanged;
            this.configuration.ConfigurationChanged += OnConfigurationChanged;
            this.checkForUpdateService.CheckForApplicationUpdatesComplete += OnCheckForApplicationUpdatesComplete;
            this.checkForUpdateService.CheckForDeviceFirmwareUpdatesComplete += OnCheckForDeviceFirmwareUpdatesComplete;
            this.checkForUpdateService.CheckForUpdatesTimerExpired += OnCheckForUpdatesTimerExpired;

            // Registration comes last so that all fields and event hooks exist before the mediator
            // can hand this instance any message. The private methods tagged MediatorMessageSink
            // are called by nothing in this class except CancelProgress. Each tag names the
            // message string it takes.
            mediatorFacade.Register(this);
        }

        /// <summary>
        /// The only place the instance unregisters from the mediator is this finalizer. The service
        /// events subscribed in the constructor are never detached here.
        /// </summary>
        ~DomainService()
        {
            mediatorFacade.Unregister(this);
        }

        #endregion

        #region Command message handlers (requests)

        [ExcludeFromCodeCoverage()] // Problem with testing private methods in an object with ninjecting
        [MediatorMessageSink("RequestLoadSettingsConfigurationMessageBag")]
        private void RequestLoadSettingsConfiguration(RequestLoadSettingsConfigurationMessageBag bag)
        {
            // Loads a settings file into the first plugin whose hash equals bag.Id. If no plugin
            // matches, the loop body never runs and nothing is reported. Any exception from
            // DeviceSettingsConfiguration.Load becomes the "No compatible settings" end-user
            // error.
            Action action = () =>
                {
                    try
                    {
                        // The foreach with an unconditional break acts only on the first matching
                        // plugin. The same pattern recurs in most handlers below.
                        foreach (var devicePlugin in devicePluginMergeService.DevicePlugins.Where(
                            devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                        {
                            DeviceSettingsConfiguration.Load(bag.FileName, devicePlugin);
                            break;
                        }
                    }
                    catch (Exception exception)
                    {
                        // The error carries bag.Id so the receiver can attach it to the device the
                        // request came from. The same exception also goes to errorReportingService
                        // with the flag set to false.
                        var message = new ReportEndUserErrorMessageBag
                        {
                            Id = bag.Id,
                            Error = new ErrorItem
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "No compatible settings in file",
                                Description = "The file does not contain any settings for this device.",
                                Exception = exception
                            }
                        };

                        mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        errorReportingService.ReportError(exception, "RequestLoadSettingsConfiguration", false);
                    }
                };
            workQueue.AddWork(action);
        }

        [ExcludeFromCodeCoverage()] // Problem with testing private methods in an object with ninjecting
        [MediatorMessageSink("RequestSaveSettingsConfigurationMessageBag")]
        private void RequestSaveSettingsConfiguration(RequestSaveSettingsConfigurationMessageBag bag)
        {
            // Mirror of the load handler. It saves the first plugin matching bag.Id to
            // bag.FileName and reports any failure as a file-save error for that device.
            Action action = () =>
                {
                    try
                    {
                        foreach (var devicePlugin in devicePluginMergeService.DevicePlugins.Where(
                            devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                        {
                            DeviceSettingsConfiguration.Save(bag.FileName, devicePlugin);
                            break;
                        }
                    }
                    catch (Exception exception)
                    {
                        var message = new ReportEndUserErrorMessageBag
                        {
                            Id = bag.Id,
                            Error = new ErrorItem
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "Unable to save configuration file",
                                Description = "It was not possible to save the device settings configuration file. Please make sure the file is not being used by other software.",
                                Exception = exception
                            }
                        };

                        mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        errorReportingService.ReportError(exception, "RequestSaveSettingsConfiguration", false);
                    }
                };
            workQueue.AddWork(action);
        }

        [ExcludeFromCodeCoverage()] // Problem with testing private methods in an object with ninjecting
        [MediatorMessageSink("RequestProductUpdateInfoMessageBag")]
        private void RequestProductUpdateInfoMessageBag(RequestProductUpdateInfoMessageBag bag)
        {
            // Only the first update-info request is special. It may clear a stale update flag and
            // asks CollectAndSendProductUpdateNotifications to raise the dashboard. Every later
            // request only resends the information.
            if (!initialDirectUpdateInfoRequestReceived)
            {
                initialDirectUpdateInfoRequestReceived = true;

                if (configuration.DirectUpdateInfo.IsUpdateAvailable
                    && configuration.DirectUpdateInfo.LatestVersion != null
                    && Assembly.GetExecutingAssembly().GetName().Version.CompareTo(
                        configuration.DirectUpdateInfo.LatestVersion) >= 0)
                {
                    // A new model is saved that copies every field from the stored info except
                    // IsUpdateAvailable.
                    var updateInfo = new DirectUpdateInfoModel
                    {
                        IsUpdateAvailable = false,
                        LatestVersion = configuration.DirectUpdateInfo.LatestVersion,
                        DownloadUrl = configuration.DirectUpdateInfo.DownloadUrl,
                        ReleaseNoteUrl = configuration.DirectUpdateInfo.ReleaseNoteUrl,
                        LastCheckUtc = configuration.DirectUpdateInfo.LastCheckUtc
                    };

                    configuration.SaveDirectUpdateInfo(updateInfo);
                }

                // true lets the notification raise the dashboard if the window is visible and any
                // product still reports an update.
                CollectAndSendProductUpdateNotifications(true);
            }
            else
            {
                CollectAndSendProductUpdateNotifications(false);
            }
        }

        [ExcludeFromCodeCoverage()] // Problem with testing private methods in an object with ninjecting
        [MediatorMessageSink("RequestCheckForUpdatesMessageBag")]
        private void RequestCheckForUpdatesMessageBag(RequestCheckForUpdatesMessageBag bag)
        {
            // When XpressDeployed is set, user-requested update checks are ignored without any
            // message.
            if (configuration.XpressDeployed)
            {
                return;
            }

            // No network means a check-failed error is sent at once and no check is started. The
            // ErrorItem deliberately carries no exception here.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Logger.Write("RequestCheckForUpdatesMessageBag handler: No network connection is available");

                var errorItem = new ErrorItem
                {
                    Critical = true,
                    DateTime = DateTime.Now,
                    Title = "Unable to check for updates",
                    Description = "To check for updates, connect your PC to the internet.",
                    Exception = null // intentionally
                };

                var message = new ReportCheckForUpdatesErrorMessageBag() { Error = errorItem };
                mediatorFacade.NotifyColleagues("ReportCheckForUpdatesErrorMessageBag", message);
                return;
            }

            // Application and firmware checks run one after the other on a thread-pool task with
            // true as their first argument. Their results arrive later through the
            // CheckFor…Complete events subscribed in the constructor. No continuation observes a
            // failure of this task.
            Task.Factory.StartNew(() =>
            {
                checkForUpdateService.CheckForApplicationUpdates(true, devicePluginService);
                checkForUpdateService.CheckForDeviceFirmwareUpdates(true, devicePluginService, devicePluginMergeService);
            });
        }

        [ExcludeFromCodeCoverage()] // Problem with testing private methods in an object with ninjecting
        [MediatorMessageSink("RequestStartDirectUpdateProcedureMessageBag")]
        private void RequestStartDirectUpdateProcedureMessageBag(RequestStartDirectUpdateProcedureMessageBag bag)
        {
            // Opens the stored DownloadUrl in the browser. Any exception, including one from a
            // null DownloadUrl's ToString, is reported as a browser launch failure with the error
            // flag set to true.
            Action action = () =>
            {
                try
                {
                    var updateInfo = configuration.DirectUpdateInfo;
                    environment.OpenBrowser(updateInfo.DownloadUrl.ToString());
                }
                catch (Exception exception)
                {
                    var message = new ReportStartDirectUpdateProcedureErrorMessageBag
                    {
                        Error = new ErrorItem
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to launch default web browser",
                            Description = "It was not possible to launch the default web browser.",
                            Exception = exception
                        }
                    };

                    mediatorFacade.NotifyColleagues("ReportStartDirectUpdateProcedureErrorMessageBag", message);
                    errorReportingService.ReportError(exception, "RequestStartDirectUpdateProcedureMessageBag", true);
                }
            };

            workQueue.AddWork(action);
        }

        [ExcludeFromCodeCoverage()] // Problem with testing private methods in an object with ninjecting
        [MediatorMessageSink("RequestShowDirectReleaseNoteMessageBag")]
        private void RequestShowDirectReleaseNoteMessageBag(RequestShowDirectReleaseNoteMessageBag bag)
        {
            // Same shape as the download handler, but for ReleaseNoteUrl, with its own error
            // message type.
            Action action = () =>
            {
                try
                {
                    var updateInfo = configuration.DirectUpdateInfo;
                    environment.OpenBrowser(updateInfo.ReleaseNoteUrl.ToString());
                }
                catch (Exception exception)
                {
                    var message = new ReportShowDirectReleaseNoteErrorMessageBag
                    {
                        Error = new ErrorItem
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to launch default web browser",
                            Description = "It was not possible to launch the default web browser.",
                            Exception = exception
                        }
                    };

                    mediatorFacade.NotifyColleagues("ReportShowDirectReleaseNoteErrorMessageBag", message);
                    errorReportingService.ReportError(exception, "RequestShowDirectReleaseNoteMessageBag", true);
                }
            };

            workQueue.AddWork(action);
        }

        [ExcludeFromCodeCoverage()] // Problem with testing private methods in an object with ninjecting
        [MediatorMessageSink("RequestShowFirmwareReleaseNoteMessageBag")]
        private void RequestShowFirmwareReleaseNoteMessageBag(RequestShowFirmwareReleaseNoteMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        // Unlike most handlers, the device is looked up with FirstOrDefault by
                        // bag.DeviceId. A missing device or a device without a release-note URL
                        // does nothing and reports nothing.
                        var device = devicePluginMergeService.DevicePlugins.FirstOrDefault(devicePlugin => bag.DeviceId == devicePlugin.GetHashCode());

                        if (device != null && device.LatestFirmwareVersionReleaseNoteUrl != null)
                        {
                            environment.OpenBrowser(device.LatestFirmwareVersionReleaseNoteUrl.ToString());
                        }
                    }
                    catch (Exception exception)
                    {
                        // This error message has no Id set, so it is not tied to a particular
                        // device.
                        var message = new ReportEndUserErrorMessageBag
                            {
                                Error = new ErrorItem
                                    {
                                        Critical = true,
                                        DateTime = DateTime.Now,
                                        Title = "Unable to launch default web browser",
                                        Description = "It was not possible to launch the default web browser.",
                                        Exception = exception
                                    }
                            };

                        mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        errorReportingService.ReportError(exception, "RequestShowFirmwareReleaseNoteMessageBag", true);
                    }
                };

            workQueue.AddWork(action);
        }

        [ExcludeFromCodeCoverage()] // Problem with testing private methods in an object with ninjecting
        [MediatorMessageSink("RequestSaveDiagnosticReportMessageBag")]
        private void RequestSaveDiagnosticReport(RequestSaveDiagnosticReportMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        Logger.Write("Create diagnostic report");
                        // DiagnosticReport.Create receives the request bag and the configuration,
                        // merge and softphone services. Any exception becomes a save-failed error
                        // and a report with the flag set to false.
                        DiagnosticReport.Create(bag, configuration, devicePluginMergeService, softphoneIntegrationService);
                    }
                    catch (Exception exception)
                    {
                        var message = new ReportDiagnosticReportErrorMessageBag
                        {
                            Error = new ErrorItem
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "Unable to save diagnostic report",
                                Description = "It was not possible to save the diagnostic report. Please make sure the file is not being used by other software.",
                                Exception = exception
                            }
                        };

                        mediatorFacade.NotifyColleagues("ReportDiagnosticReportErrorMessageBag", message);
                        errorReportingService.ReportError(exception, "RequestSaveDiagnosticReport", false);
                    }
                };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestEnterPairingModeMessageBag")]
        private void RequestEnterPairingMode(RequestEnterPairingModeMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        // Starts pairing mode on the first plugin matching bag.Id. A failure is
                        // reported to the user as a Bluetooth search problem.
                        foreach (var dp in devicePluginMergeService.DevicePlugins.Where(d => bag.Id == d.GetHashCode()))
                        {
                            dp.EnterPairingMode();
                            break;
                        }
                    }
                    catch (Exception exception)
                    {
                        var message = new ReportEndUserErrorMessageBag
                        {
                            Id = bag.Id,
                            Error = new ErrorItem
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "Unable to search for Bluetooth devices",
                                Description = "It was not possible to initiate search for Bluetooth devices. Please reconnect the Fenlario Bluetooth adapter to the USB port on your PC.",
                                Exception = exception
                            }
                        };

                        mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        errorReportingService.ReportError(exception, "RequestEnterPairingMode", false);
                    }
                };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestClearParingListMessageBag")]
        private void RequestClearParingList(RequestClearParingListMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        // A non-empty SerialNumber takes priority over Id. The serial identifies a
                        // device when the hash of the current plugin object is not known to the
                        // sender. The same two-way lookup is used by reset, auto-pairing and
                        // delete.
                        var devicePlugin = string.IsNullOrEmpty(bag.SerialNumber)
                            ? devicePluginMergeService.DevicePlugins.FirstOrDefault(d => d.GetHashCode() == bag.Id)
                            : devicePluginMergeService.DevicePlugins.FirstOrDefault(d => d.SerialNumber == bag.SerialNumber);

                        // An unknown device ends the action quietly, without an error message.
                        if (devicePlugin == null)
                        {
                            return;
                        }

                        devicePlugin.ClearPairingList();
                        // The updated-plugin path is called directly after clearing. It refreshes
                        // the data model, update and hide notifications, rereads settings and
                        // re-adds the device to tracking, just as a merge-service update event
                        // would.
                        DevicePluginUpdated(devicePlugin);
                    }
                    catch (Exception exception)
                    {
                        var message = new ReportEndUserErrorMessageBag
                        {
                            Id = bag.Id,
                            Error = new ErrorItem
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "Unable to reset Bluetooth adapter",
                                Description = "It was not possible to reset the Bluetooth adapter. Please reconnect the Fenlario Bluetooth adapter to the USB port on the PC.",
                                Exception = exception
                            }
                        };

                        mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        errorReportingService.ReportError(exception, "RequestClearParingList", false);
                    }
                };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestBluetoothConnectMessageBag")]
        private void RequestBluetoothConnect(RequestBluetoothConnectMessageBag bag)
        {
            Action action = () =>
            {
                try
                {
                    // Connect and disconnect share the same first-match lookup. They differ only
                    // in the plugin call and the error text.
                    foreach (var dp in devicePluginMergeService.DevicePlugins.Where(d => bag.Id == d.GetHashCode()))
                    {
                        dp.BluetoothConnect();
                        break;
                    }
                }
                catch (Exception exception)
                {
                    var message = new ReportEndUserErrorMessageBag
                    {
                        Id = bag.Id,
                        Error = new ErrorItem
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to reconnect Bluetooth device",
                            Description = "A problem occurred while reconnecting the Bluetooth device. Please reconnect the Fenlario Bluetooth adapter to the USB port on your PC.",
                            Exception = exception
                        }
                    };

                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                    errorReportingService.ReportError(exception, "RequestBluetoothConnect", false);
                }
            };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestBluetoothDisconnectMessageBag")]
        private void RequestBluetoothDisconnect(RequestBluetoothDisconnectMessageBag bag)
        {
            Action action = () =>
            {
                try
                {
                    foreach (var dp in devicePluginMergeService.DevicePlugins.Where(d => bag.Id == d.GetHashCode()))
                    {
                        dp.BluetoothDisconnect();
                        break;
                    }
                }
                catch (Exception exception)
                {
                    var message = new ReportEndUserErrorMessageBag
                    {
                        Id = bag.Id,
                        Error = new ErrorItem
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to disconnect Bluetooth device",
                            Description = "A problem occurred while disconnecting the Bluetooth device. Please reconnect the Fenlario Bluetooth adapter to the USB port on your PC.",
                            Exception = exception
                        }
                    };

                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                    errorReportingService.ReportError(exception, "RequestBluetoothDisconnect", false);
                }
            };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestSettingReadMessageBag")]
        private void RequestSettingRead(RequestSettingReadMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        // Reading settings is bracketed by two model publications. The first goes
                        // out while the hash is in loadingSettingsPluginIds, so every setting is
                        // sent disabled. The second goes out after UpdateSettingsFromDevice has
                        // finished and the hash is removed, so the fresh values show up enabled.
                        foreach (var devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                        {
                            // The Contains check keeps the list from holding the same hash twice
                            // when two reads for one device overlap.
                            lock (loadingSettingsPluginIds)
                            {
                                if (!loadingSettingsPluginIds.Contains(devicePlugin.GetHashCode()))
                                {
                                    loadingSettingsPluginIds.Add(devicePlugin.GetHashCode());
                                }
                            }

                            // Must come after the hash is added. Otherwise receivers would see
                            // editable settings while the device read is still running.
                            CreateDomainModelAndNotifyColleagues(devicePlugin, softphoneIntegrationService);
                            devicePlugin.UpdateSettingsFromDevice();

                            lock (loadingSettingsPluginIds)
                            {
                                if (loadingSettingsPluginIds.Contains(devicePlugin.GetHashCode()))
                                {
                                    loadingSettingsPluginIds.Remove(devicePlugin.GetHashCode());
                                }
                            }

                            // Published after the removal so that the disabled state from the
                            // first model is lifted.
                            CreateDomainModelAndNotifyColleagues(devicePlugin, softphoneIntegrationService);
                            break;
                        }
                    }
                    catch (Exception exception)
                    {
                        // The device is no longer loading, so later models show its settings
                        // enabled again.
                        lock (loadingSettingsPluginIds)
                        {
                            // bag.Id equals the hash of the matched plugin, so this removes the
                            // same entry added above. List.Remove only returns false when the
                            // entry was never added, for example when the lookup itself threw.
                            loadingSettingsPluginIds.Remove(bag.Id);
                        }

                        // The user-facing error is optional and controlled by the sender. The
                        // failure is always passed to errorReportingService.
                        if (bag.ReportEndUserError)
                        {
                            var message = new ReportEndUserErrorMessageBag 
                               { 
                                   Id = bag.Id, 
                                   Error = new ErrorItem
                                   {
                                       Critical = true,
                                       DateTime = DateTime.Now,
                                       Title = "Unable to detect device settings",
                                       Description = "It was not possible to detect the device settings. Please make sure that your Fenlario device is connected, and not in use.",
                                       Exception = exception
                                   }
                               };

                            mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        }

                        errorReportingService.ReportError(exception, "RequestSettingRead", false);
                    }
                };
            workQueue.AddWork(action);
        }

        [ExcludeFromCodeCoverage()] // Problem with testing private methods in an object with ninjecting
        [MediatorMessageSink("RequestSettingInvokeMessageBag")]
        private void RequestSettingInvoke(RequestSettingInvokeMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        // Invokes the setting with bag.SettingId on the first matching plugin.
                        // Errors are reported as a command that could not be processed.
                        foreach (var devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                        {
                            devicePlugin.Invoke(bag.SettingId);
                            break;
                        }
                    }
                    catch (Exception exception)
                    {
                        var message = new ReportEndUserErrorMessageBag
                            {
                                Id = bag.Id,
                                Error = new ErrorItem
                                    {
                                        Critical = true,
                                        DateTime = DateTime.Now,
                                        Title = "Unable to process command",
                                        Description = "It was not possible to process the requested command. Please make sure that your Fenlario device is connected, and not in use.",
                                        Exception = exception
                                    }
                            };

                        mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        errorReportingService.ReportError(exception, "RequestSettingInvoke", false);
                    }
                };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestSettingWriteMessageBag")]
        private void RequestSettingWrite(RequestSettingWriteMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        foreach (var devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                        {
                            // Only a device with pending changes is applied. If the first matching
                            // plugin has none, the throw below turns that into the "Unable to
                            // apply changes" error. If no plugin matches, nothing happens at all.
                            if (devicePlugin.HasUnsavedChanges())
                            {
                                // The tracking service is told about the apply before the device
                                // is written, so it is recorded even if the apply then throws.
                                settingsTrackingService.ApplySettings(devicePlugin.GetHashCode());

                                // Asynchronous apply: the start time and currentAsyncId are
                                // recorded first, so progress events from OnPropertyChanged and a
                                // cancel request can find this device. Then an empty progress
                                // message is sent and BeginApplySettings starts the apply.
                                if (devicePlugin.SupportsApplySettingsAsync)
                                {
                                    showApplySettingAsyncDateTime = DateTime.Now;
                                    currentAsyncId = devicePlugin.GetHashCode();
                                    mediatorFacade.NotifyColleagues("ReportApplyProgressMessageBag", new ReportApplyProgressMessageBag());

                                    devicePlugin.BeginApplySettings();
                                }
                                else
                                {
                                    mediatorFacade.NotifyColleagues("ReportApplyProgressMessageBag", new ReportApplyProgressMessageBag());

                                    // Synchronous apply blocks until done, then FakeProgress plays
                                    // about two seconds of progress and closes the dialog. The
                                    // apply dialog therefore ends the same way on both paths.
                                    devicePlugin.ApplySettings();
                                    FakeProgress();
                                }

                                break;
                            }

                            // Reached only when the matched device has no unsaved changes, because
                            // the apply branch always breaks out of the loop first.
                            throw new Exception("No settings to apply");
                        }
                    }
                    catch (Exception exception)
                    {
                        var message = new ReportEndUserErrorMessageBag
                        {
                            Id = bag.Id,
                            Error = new ErrorItem
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "Unable to apply changes",
                                Description = "It was not possible to apply changes to the device settings. Please make sure that your Fenlario device is connected, and not in use.",
                                Exception = exception
                            }
                        };

                        mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        errorReportingService.ReportError(exception, "RequestSettingWrite", false);
                    }
                };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestSettingsResetMessageBag")]
        private void RequestSettingsReset(RequestSettingsResetMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        var devicePlugin = string.IsNullOrEmpty(bag.SerialNumber)
                                    ? devicePluginMergeService.DevicePlugins.FirstOrDefault(d => d.GetHashCode() == bag.Id)
                                    : devicePluginMergeService.DevicePlugins.FirstOrDefault(d => d.SerialNumber == bag.SerialNumber);

                        if (devicePlugin == null)
                        {
                            return;
                        }

                        devicePlugin.ResetSettingsToDefaultValues();
                        FakeProgress();
                    }
                    catch (Exception exception)
                    {
                        var message = new ReportEndUserErrorMessageBag
                        {
                            Id = bag.Id,
                            Error = new ErrorItem
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "Unable to restore default settings",
                                Description = "It was not possible to restore the default device settings. Please make sure that your Fenlario device is connected, and not in use.",
                                Exception = exception
                            }
                        };

                        mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        errorReportingService.ReportError(exception, "RequestSettingsReset", false);
                    }
                };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestSettingChangeMessageBag")]
        private void RequestSettingChange(RequestSettingChangeMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        foreach (var devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                        {
                            // Get name of setting
                            var setting = devicePlugin.Settings.SettingsGroups.SelectMany(s => s.Settings).ToList().FirstOrDefault(s => s.Id == bag.SettingId);

                            // File picker is a special setting that uses a a dialog to select a file
                            if (bag.Value is Types.DeviceSettings.FilePickerSetting)
                            {
                                // The file picker value from the bag is copied field by field into
                                // the plugin-side FilePickerSettingValue type. Tracking records it
                                // as "N/A" rather than the file name.
                                var fileSetting = bag.Value as Types.DeviceSettings.FilePickerSetting;

                                var value = new DeviceSettingTypes.FilePickerSettingValue.FilePickerSettingValue
                                {
                                    FileName = fileSetting.FileName,
                                    DefaultFileName = fileSetting.DefaultFileName,
                                    DefaultExt = fileSetting.DefaultExt,
                                    Filter = fileSetting.Filter,
                                    FilterIndex = fileSetting.FilterIndex,
                                    CheckFileExists = fileSetting.CheckFileExists,
                                    InitialDirectory = fileSetting.InitialDirectory,
                                    DialogTitle = fileSetting.DialogTitle,
                                    ButtonText = fileSetting.ButtonText
                                };

                                // setting is the matching definition across all of the plugin's
                                // settings groups. It is looked up only to give tracking a name.
                                // When no definition matches, nothing is tracked but the value is
                                // still sent to the plugin.
                                if (setting != null)
                                {
                                    settingsTrackingService.SetSetting(devicePlugin.GetHashCode(), setting.Name, "N/A");
                                }

                                // The five type checks are separate if statements, not else-ifs. A
                                // value of any other type therefore falls through all of them and
                                // the request does nothing. Tracking always runs before
                                // SetSetting, so a rejected value has already been logged.
                                devicePlugin.SetSetting(bag.SettingId, value);
                            }

                            // List strings
                            if (bag.Value is Types.DeviceSettings.ListSetting)
                            {
                                var dataModelSetting = bag.Value as Types.DeviceSettings.ListSetting;
                                // List settings pass both the available Values and the chosen
                                // Value. Tracking logs the chosen entry.
                                var pluginSetting = new DevicePluginInterface.Settings.ListSettingValue(dataModelSetting.Values, dataModelSetting.Value);

                                if (setting != null)
                                {
                                    settingsTrackingService.SetSetting(devicePlugin.GetHashCode(), setting.Name, dataModelSetting.Value);
                                }
                                devicePlugin.SetSetting(bag.SettingId, pluginSetting);
                            }

                            // Delete list strings
                            if (bag.Value is Types.DeviceSettings.DeleteListSetting)
                            {
                                var dataModelSetting = bag.Value as Types.DeviceSettings.DeleteListSetting;
                                // Delete lists follow the same shape with their own value type and
                                // tracking of the chosen entry.
                                var pluginSetting = new DeviceSettingType.DeleteListSettingValue.DeleteListSettingValue(dataModelSetting.Values, dataModelSetting.Value);

                                if (setting != null)
                                {
                                    settingsTrackingService.SetSetting(devicePlugin.GetHashCode(), setting.Name, dataModelSetting.Value);
                                }
                                devicePlugin.SetSetting(bag.SettingId, pluginSetting);
                            }

                            if (bag.Value is Types.DeviceSettings.TextSetting)
                            {
                                var dataModelSetting = bag.Value as Types.DeviceSettings.TextSetting;

                                // Text settings pass the length limits and the regex pattern with
                                // its error message to the plugin. Tracking logs "N/A" rather than
                                // the text.
                                var pluginSetting = new DevicePluginInterface.Settings.TextSettingValue(dataModelSetting.Value, dataModelSetting.MinLength, dataModelSetting.MaxLength, dataModelSetting.RegexPattern, dataModelSetting.RegexPatternErrorMessage);

                                if (setting != null)
                                {
                                    settingsTrackingService.SetSetting(devicePlugin.GetHashCode(), setting.Name, "N/A");
                                }
                                devicePlugin.SetSetting(bag.SettingId, pluginSetting);
                            }

                            if (bag.Value is Types.DeviceSettings.BoolSetting)
                            {
                                var dataModelSetting = bag.Value as Types.DeviceSettings.BoolSetting;
                                var pluginSetting = new DevicePluginInterface.Settings.BoolSettingValue(dataModelSetting.Value);

                                if (setting != null)
                                {
                                    // Booleans are tracked as "On" or "Off".
                                    settingsTrackingService.SetSetting(devicePlugin.GetHashCode(), setting.Name, dataModelSetting.Value ? "On" : "Off");
                                }
                                devicePlugin.SetSetting(bag.SettingId, pluginSetting);
                            }

                            // Only the first plugin matching bag.Id is changed.
                            break;
                        }
                    }
                    catch (Exception exception)
                    {
                        // The exception's message text is placed into the user-facing description,
                        // for example "…setting value (Value too long)." when SetSetting throws
                        // with that message.
                        var message = new ReportEndUserErrorMessageBag
                            {
                                Id = bag.Id,
                                Error = new ErrorItem
                                    {
                                        Critical = true,
                                        DateTime = DateTime.Now,
                                        Title = "Unexpected setting value",
                                        Description = string.Format("It was not possible to set the selected setting value ({0}).", exception.Message),
                                        Exception = exception
                                    }
                            };

                        mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        errorReportingService.ReportError(exception, "RequestSettingChange", true);
                    }
                };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestDeviceDataModelUpdateMessageBag")]
        private void SendUpdateToApplicationLayer(RequestDeviceDataModelUpdateMessageBag bag)
        {
            // Forwards to UpdateAllDomainModelsAndNotifyColleages, which queues one action that
            // republishes the model of every merged device.
            UpdateAllDomainModelsAndNotifyColleages();
        }

        [ExcludeFromCodeCoverage()] // Problem with testing private methods in an object with ninjecting
        [MediatorMessageSink("RequestSetAudiolinkMessageBag")]
        private void RequestSetAudiolink(RequestSetAudiolinkMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        foreach (var devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                        {
                            // The cast throws InvalidCastException if the plugin does not
                            // implement the audio-link feature. The catch reports that with the
                            // flag set to true and no end-user message. The request carries no
                            // target value: each request flips the current state.
                            var audioLink = (AudioLinkFeatureInterface.IAudioLinkFeature)devicePlugin; // actually invert the setting
                            // Toggle, not set. Two requests in a row return the feature to where
                            // it started.
                            audioLink.AudioLink = !audioLink.AudioLink;
                            break;
                        }
                    }
                    catch (Exception exception)
                    {
                        errorReportingService.ReportError(exception, "RequestSetAudiolink", true);
                    }
                };
            workQueue.AddWork(action);
        }

        [ExcludeFromCodeCoverage()] // Problem with testing private methods in an object with ninjecting
        [MediatorMessageSink("RequestSetCommunicationlinkMessageBag")]
        private void RequestSetCommunicationlink(RequestSetCommunicationlinkMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        foreach (var devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                        {
                            // Same toggle pattern for the communication-link feature, including
                            // the reporting of a failed cast.
                            var communicationLink = (CommunicationLinkFeatureInterface.ICommunicationLinkFeature)devicePlugin; // actually invert the setting
                            communicationLink.CommunicationLink = !communicationLink.CommunicationLink;
                            break;
                        }
                    }
                    catch (Exception exception)
                    {
                        errorReportingService.ReportError(exception, "RequestSetCommunicationlink", true);
                    }
                };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestSetAutoPairingMessageBag")]
        private void RequestSetAutoPairing(RequestSetAutoPairingMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        var devicePlugin = string.IsNullOrEmpty(bag.SerialNumber)
                                                ? devicePluginMergeService.DevicePlugins.FirstOrDefault(d => d.GetHashCode() == bag.Id)
                                                : devicePluginMergeService.DevicePlugins.FirstOrDefault(d => d.SerialNumber == bag.SerialNumber);

                        if(devicePlugin == null)
                        {
                            return;
                        }

                        // Also a toggle. The bag says which device, not which state.
                        devicePlugin.AutoPairing = !devicePlugin.AutoPairing;
                    }
                    catch (Exception exception)
                    {
                        var message = new ReportEndUserErrorMessageBag
                        {
                            Id = bag.Id,
                            Error = new ErrorItem
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "Unable to switch auto-pairing on/off",
                                Description = "It was not possible to switch the auto-pairing setting on/off. Please reconnect the Fenlario Bluetooth adapter to the USB port on your PC.",
                                Exception = exception
                            }
                        };

                        mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        errorReportingService.ReportError(exception, "RequestSetAutoPairing", false);
                    }
                };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestDeviceDataModelDeleteMessageBag")]
        private void RequestDelete(RequestDeviceDataModelDeleteMessageBag bag)
        {
            Action action = () =>
            {
                try
                {
                    var devicePlugin = string.IsNullOrEmpty(bag.SerialNumber)
                                                ? devicePluginMergeService.DevicePlugins.FirstOrDefault(d => d.GetHashCode() == bag.Id)
                                                : devicePluginMergeService.DevicePlugins.FirstOrDefault(d => d.SerialNumber == bag.SerialNumber);

                    if (devicePlugin == null)
                    {
                        return;
                    }

                    // Removes the device's cached instance. Model removal for the user interface
                    // arrives through the merge service's removed event if that fires, not from
                    // here.
                    devicePlugin.DeleteCachedInstance();
                }
                catch (Exception exception)
                {
                    var message = new ReportEndUserErrorMessageBag
                        {
                            Id = bag.Id,
                            Error = new ErrorItem
                                {
                                    Critical = true,
                                    DateTime = DateTime.Now,
                                    Title = "An unexpected error occurred while removing device",
                                    Description = "It was not possible to remove the device. Please restart RalmeVex.",
                                    Exception = exception
                                }
                        };

                    mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                    errorReportingService.ReportError(exception, "RequestDelete", false);
                }
            };

            workQueue.AddWork(action);
        }

        [ExcludeFromCodeCoverage()] // Problem with testing private methods in an object with ninjecting
        [MediatorMessageSink("RequestRemoveAllOfflineDevicesMessageBag")]
        private void RequestRemoveAllOfflineDevicesMessageBag(RequestRemoveAllOfflineDevicesMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        // Selects every plugin that is neither USB- nor Bluetooth-connected. An
                        // exception from any one of them stops the loop and reports a single error
                        // for the whole request.
                        foreach (var devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => !devicePlugin.IsUsbConnected && !devicePlugin.IsBluetoothConnected))
                        {
                            devicePlugin.DeleteCachedInstance();
                        }
                    }
                    catch (Exception exception)
                    {
                        var message = new ReportEndUserErrorMessageBag
                            {
                                Error = new ErrorItem
                                    {
                                        Critical = true,
                                        DateTime = DateTime.Now,
                                        Title = "An unexpected error occurred while removing devices",
                                        Description = "It was not possible to remove all the devices. Please restart RalmeVex.",
                                        Exception = exception
                                    }
                            };

                        mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", message);
                        errorReportingService.ReportError(exception, "RequestRemoveAllOfflineDevicesMessageBag", false);
                    }
                };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestOpenLogFileMessageBag")]
        private void RequestOpenLog(RequestOpenLogFileMessageBag bag)
        {
            // Runs directly on the caller's thread, not through workQueue, and has no error
            // handling of its own.
            environment.OpenLogFile();
        }

        [MediatorMessageSink("RequestExitApplicationMessageBag")]
        private void RequestExitApplication(RequestExitApplicationMessageBag bag)
        {
            // Later exit requests while a shutdown is running do nothing. The flag is never reset.
            if (shutdownInProgress)
            {
                return;
            }

            // The softphone integrations are stopped on a thread-pool task. Two continuations
            // follow: one logs a fault, and one always runs to stop workQueue and exit.
            shutdownInProgress = true;

            // Startup shutdown sequence
            var shutdown = Task.Factory.StartNew(() =>
            {
                Logger.Write("Entering DomainService.RequestExitApplication");

                Logger.Write("DomainService.RequestExitApplication: Stopping softphone integrations...");
                softphoneIntegrationService.Stop();
                Logger.Write("DomainService.RequestExitApplication: Softphone integrations stopped");
            });

            // We should not access the UI process on a different thread
            shutdown.ContinueWith(o =>
                                      {
                                          // OnlyOnFaulted means this runs only when Stop threw.
                                          // InnerException is the first wrapped exception.
                                          if (o.Exception != null)
                                          {
                                              Logger.Write(string.Format("Got an exception during DomainService.RequestExitApplication: {0}",
                                                                         o.Exception.InnerException));
                                          }
                                      }, TaskContinuationOptions.OnlyOnFaulted);

            // Having no continuation options, this runs whether the task faulted or not. It is
            // scheduled on the synchronization context current when the handler runs;
            // FromCurrentSynchronizationContext throws if there is none. Stopping workQueue only
            // after the task has finished keeps queued actions from being cut off before the
            // softphones stop.
            shutdown.ContinueWith(o =>
                                      {
                                          // As the last thing in the shutdown sequence stop the workqueue
                                          workQueue.Stop();

                                          Logger.Write("DomainService.RequestExitApplication: Calling environment.ExitApplication()");
                                          environment.ExitApplication();
                                      }, TaskScheduler.FromCurrentSynchronizationContext());

            // Wait blocks the calling thread for up to 15000 ms, that is 15 seconds, and waits
            // only for the shutdown task, not for the continuations.
            var millisecondsTimeout = 15000;
            try
            {
                // A false return means Stop did not finish within 15 seconds. The timeout is
                // reported and the process is ended through environment.FastFail.
                if (!shutdown.Wait(millisecondsTimeout))
                {
                    Logger.Write(string.Format("DomainService.RequestExitApplication timeout ({0}ms)", millisecondsTimeout));

                    errorReportingService.ReportError(new Exception("Timeout during shutdown"), "RequestExitApplication", true);
                    environment.FastFail("RalmeVex: The Direct state is damaged beyond repair (Timeout during shutdown)");
                }
            }
            catch (AggregateException aggregateException)
            {
                // Wait throws AggregateException when Stop faulted. That path also reports and
                // then fast-fails, even though the faulted continuation logs the same failure.
                Logger.Write(string.Format("DomainService.RequestExitApplication exception during Wait: {0})", aggregateException.Message));

                errorReportingService.ReportError(new Exception("Exception during Wait"), "RequestExitApplication", true);
                environment.FastFail("RalmeVex: The Direct state is damaged beyond repair (Exception during Wait)");
            }
        }

        [ExcludeFromCodeCoverage()] // Problem with testing private methods in an object with ninjecting
        [MediatorMessageSink("RequestCancelDuringApplyMessageBag")]
        private void RequestCancelDuringApply(RequestCancelDuringApplyMessageBag bag)
        {
            Action action = () =>
                {
                    // Cancels the apply tracked by currentAsyncId. When no plugin's hash equals
                    // it, the loop body never runs. Both branches return after the first match, so
                    // at most one plugin is cancelled. Failures are only reported, with no user
                    // message.
                    foreach (var devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => currentAsyncId == devicePlugin.GetHashCode()))
                    {
                        try
                        {
                            devicePlugin.BeginCancel();
                            return;
                        }
                        catch (Exception exception)
                        {
                            errorReportingService.ReportError(exception, "Cancel apply settings error", false);
                            return;
                        }
                    }
                };
            workQueue.AddWork(action);
        }

        /// <summary>
        /// Routes to the same cancel logic with a null bag. RequestCancelDuringApply never reads
        /// its bag, so the null is harmless.
        /// </summary>
        [MediatorMessageSink("CancelProgressMessageBag")]
        private void CancelProgress(CancelProgressMessageBag bag)
        {
            // The progress dialog's Cancel stops the running apply, as the apply dialog's does.
            RequestCancelDuringApply(null);
        }

        [MediatorMessageSink("RequestProductNameMessageBag")]
        private void RequestProductName(RequestProductNameMessageBag bag)
        {
            // Answered synchronously with the configured product name and version.
            var message = new UpdateProductNameMessageBag { Productname = configuration.ProductName, Version = configuration.ProductVersion };
            mediatorFacade.NotifyColleagues("UpdateProductNameMessageBag", message);
        }

        [MediatorMessageSink("RequestConfigurationMessageBag")]
        private void RequestConfiguration(RequestConfigurationMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        // General settings are reloaded before the reply is built from
                        // configuration.GeneralSettings. A load failure becomes a read error and
                        // no configuration message is sent.
                        configuration.LoadGeneralSettings();

                        var message = BuildUpdateConfigurationMessageBag();
                        mediatorFacade.NotifyColleagues("UpdateConfigurationMessageBag", message);
                    }
                    catch (Exception exception)
                    {
                        var message = new ReportGeneralSettingsReadErrorMessageBag
                            {
                                Error = new ErrorItem
                                    {
                                        Critical = true,
                                        DateTime = DateTime.Now,
                                        Title = "Unable to load general settings",
                                        Description = "It was not possible to load the general settings. Please restart RalmeVex.",
                                        Exception = exception
                                    }
                            };

                        mediatorFacade.NotifyColleagues("ReportGeneralSettingsReadErrorMessageBag", message);
                        errorReportingService.ReportError(exception, "RequestConfigurationMessageBag", false);
                    }
                };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestConfigurationSaveMessageBag")]
        private void RequestConfigurationSave(RequestConfigurationSaveMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        // generalSettings is what gets modified and saved. The two comparisons
                        // below read configuration.GeneralSettings before any assignment, so they
                        // see the stored values even if both references point to the same object.
                        var generalSettings = configuration.LoadGeneralSettings();

                        // Only a change of AutoCheckForUpdates republishes all device models,
                        // because DeviceDataModelBuilder receives that flag.
                        var sendUpdateToApplicationLayer = configuration.GeneralSettings.AutoCheckForUpdates != bag.AutoCheckForUpdates;

                        // True only when the dashboard was on and the bag turns it off. For
                        // example, stored true and bag false gives true. Stored false and bag true
                        // gives false, so switching the dashboard on never sends a message here.
                        var showDashboard = configuration.GeneralSettings.ShowDashboard && bag.ShowDashboard != configuration.GeneralSettings.ShowDashboard;
                        generalSettings.ShowDashboard = bag.ShowDashboard;
                        generalSettings.ShowNotConnectedDevicesInDashboard = bag.ShowNotConnectedDevicesInDashboard;

                        generalSettings.AutoCheckForUpdates = bag.AutoCheckForUpdates;
                        generalSettings.EnablePresence = bag.EnablePresence;
                        generalSettings.IntroShownForVersion = bag.IntroShownForVersion;

                        // The save happens before the notifications, so the models rebuilt by
                        // UpdateAllDomainModelsAndNotifyColleages see the new AutoCheckForUpdates.
                        configuration.SaveGeneralSettings(generalSettings);

                        // The hide message is sent only while configuration.Visible is set.
                        if (showDashboard && configuration.Visible)
                        {
                            mediatorFacade.NotifyColleagues("ShowDashboardMessageBag", new ShowDashboardMessageBag { ShowDashboard = false });
                        }

                        if (sendUpdateToApplicationLayer)
                        {
                            UpdateAllDomainModelsAndNotifyColleages();
                        }
                    }
                    catch (Exception exception)
                    {
                        var message = new ReportGeneralSettingsWriteErrorMessageBag
                        {
                            Error = new ErrorItem
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "Unable to save general settings",
                                Description = "It was not possible to save the general settings. Please restart RalmeVex.",
                                Exception = exception
                            }
                        };

                        mediatorFacade.NotifyColleagues("ReportGeneralSettingsWriteErrorMessageBag", message);
                        errorReportingService.ReportError(exception, "RequestConfigurationSave", false);
                    }
                    
                };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestShowProductRegistrationFormMessageBag")]
        private void RequestShowProductRegistrationForm(RequestShowProductRegistrationFormMessageBag bag)
        {
            Action action = () =>
            {
                try
                {
                    var generalSettings = configuration.LoadGeneralSettings();

                    // The reply reads the flag before it is cleared below. Only a request made
                    // while the flag is set receives true, and the following save makes later
                    // requests read false.
                    var message = new UpdateShowProductRegistrationMessageBag { ShowProductRegistrationForm = configuration.GeneralSettings.ShowProductRegistrationForm };
                    mediatorFacade.NotifyColleagues("UpdateShowProductRegistrationMessageBag", message);

                    generalSettings.ShowProductRegistrationForm = false;
                    configuration.SaveGeneralSettings(generalSettings);
                }
                catch (Exception exception)
                {
                    var message = new ReportGeneralSettingsReadErrorMessageBag
                    {
                        Error = new ErrorItem
                        {
                            Critical = true,
                            DateTime = DateTime.Now,
                            Title = "Unable to load general settings",
                            Description = "It was not possible to load the general settings. Please restart RalmeVex.",
                            Exception = exception
                        }
                    };

                    mediatorFacade.NotifyColleagues("ReportGeneralSettingsReadErrorMessageBag", message);
                    // A failure is reported as a general-settings read error even when it was the
                    // save that threw.
                    errorReportingService.ReportError(exception, "RequestClearShowProductRegistrationFormFlagMessageBag", false);
                }
            };
            workQueue.AddWork(action);
        }

        [ExcludeFromCodeCoverage()] // Problem with testing private methods in an object with ninjecting
        [MediatorMessageSink("RequestHideDeviceStateMessageBag")]
        private void RequestHideDeviceStateMessageBag(RequestHideDeviceStateMessageBag bag)
        {
            Action action = () =>
            {
                try
                {
                    // Looks up by hash only. An unknown device ends the action without any reply.
                    var devicePlugin = devicePluginMergeService.DevicePlugins.FirstOrDefault(d => d.GetHashCode() == bag.Id);

                    if (devicePlugin == null)
                    {
                        return;
                    }

                    // Settings are reloaded so the reply uses the current
                    // ShowNotConnectedDevicesInDashboard value.
                    configuration.LoadGeneralSettings();

                    // Same rule as CollectAndSendHideDeviceNotification. For example, with the
                    // option off and a device on neither USB nor Bluetooth, HideDevice is true.
                    // Turning the option on, or connecting either link, makes it false.
                    var message = new UpdateHideDeviceStateMessageBag
                    {
                        Id = bag.Id,
                        HideDevice = !configuration.GeneralSettings.ShowNotConnectedDevicesInDashboard 
                        && !devicePlugin.IsBluetoothConnected 
                        && !devicePlugin.IsUsbConnected
                    };
                    mediatorFacade.NotifyColleagues("UpdateHideDeviceStateMessageBag", message);
                }
                catch (Exception exception)
                {
                    errorReportingService.ReportError(exception, "RequestHideDeviceStateMessageBag", false);
                }
            };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestLaunchAppMessageBag")]
        private void RequestLaunch(RequestLaunchAppMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        Logger.Write(string.Format("RequestLaunchAppMessageBag - App = {0}", bag.App));

                        // bag.App is matched against three fixed names. Any other name is only
                        // logged and does nothing.
                        if (bag.App == "Call Manager")
                        {
                            // -1 stands for no product id. It stays -1 when no plugin matches or
                            // when the plugin's Id is not a UsbHidDeviceIdentifier, and then the
                            // call manager is not opened.
                            var productId = -1;
                            foreach (var devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                            {
                                var identifier = devicePlugin.Id as UsbHidDeviceIdentifier;
                                if (identifier == null)
                                {
                                    break;
                                }
                                productId = identifier.ProductId;
                                break;
                            }

                            if (productId != -1)
                            {
                                environment.OpenCallManager(productId);
                            }
                        }
                        else if (bag.App == "Firmware Updater")
                        {
                            string path = null;

                            // An Id of -1 means no device was chosen. path stays null and the
                            // updater is opened without arguments.
                            if (bag.Id != -1)
                            {
                                var devicePlugin = devicePluginMergeService.DevicePlugins.FirstOrDefault(d => bag.Id == d.GetHashCode());

                                // A device id that is given but not found throws. The catch below
                                // reports it with the flag set to true and no user message.
                                if (devicePlugin == null)
                                {
                                    throw new Exception(string.Format("Could not find device with Id: {0}", bag.Id));
                                }

                                // USB takes priority over Bluetooth when the device supports USB
                                // updates. If USB qualifies but UsbDevicePath is empty, path stays
                                // null and the updater opens without arguments rather than trying
                                // Bluetooth.
                                if (devicePlugin.IsUsbConnected && devicePlugin.SupportsFirmwareUpdate)
                                {
                                    //Use the device path if the firmware plugin is using USB
                                    if (!string.IsNullOrEmpty(devicePlugin.UsbDevicePath))
                                    {
                                        // The path is quoted so that paths with spaces stay one
                                        // argument, giving -usbDevicePath "<path>".
                                        path = string.Format(@"-usbDevicePath ""{0}""", devicePlugin.UsbDevicePath);
                                    }   
                                }
                                else if (devicePlugin.IsBluetoothConnected && devicePlugin.SupportsFirmwareUpdateOta)
                                {
                                    // For a Bluetooth device with over-the-air support, a serial
                                    // of ABC123 gives -sn "ABC123". An empty serial leaves path
                                    // null.
                                    if (!string.IsNullOrEmpty(devicePlugin.SerialNumber))
                                    {
                                        //Open the FW Updater in automatic scan mode if update via Bluetooth
                                        path = string.Format(@"-sn ""{0}""", devicePlugin.SerialNumber);
                                    }
                                }
                                else
                                {
                                    // Neither connection supports an update. The failure message
                                    // carries whether USB updates would be supported, and the
                                    // updater is not opened.
                                    mediatorFacade.NotifyColleagues(
                                        "ReportLaunchFwuFailedMessageBag",
                                        new ReportLaunchFwuFailedMessageBag
                                        {
                                            DeviceId = bag.Id,
                                            ProductName = devicePlugin.ProductName,
                                            IsUsbUpdateSupported = devicePlugin.SupportsFirmwareUpdate
                                        });

                                    return;
                                }
                            }

                            environment.OpenFirmwareUpdater(path);
                        }
                        else if (bag.App == "Windows Sound Control Panel")
                        {
                            environment.OpenSoundControlPanel();
                        }
                    }
                    catch (Exception exception)
                    {
                        errorReportingService.ReportError(exception, "RequestLaunchApp", true);
                    }
                };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestResetPasswordMessageBag")]
        private void RequestDevicePasswordReset(RequestResetPasswordMessageBag bag)
        {
            Action action = () =>
                {
                    try
                    {
                        foreach (var devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => bag.Id == devicePlugin.GetHashCode()))
                        {
                            devicePlugin.ResetDevicePassword();
                            break;
                        }
                    }
                    catch (Exception exception)
                    {
                        errorReportingService.ReportError(exception, "RequestDevicePasswordReset", true);
                    }
                };
            workQueue.AddWork(action);
        }

        [MediatorMessageSink("RequestOpenUrlMessageBag")]
        private void RequestOpenUrl(RequestOpenUrlMessageBag bag)
        {
            try
            {
                // Runs on the caller's thread without workQueue. Any browser failure is reported
                // with the flag set to true and no user message.
                environment.OpenBrowser(bag.Url);
            }
            catch (Exception exception)
            {
                errorReportingService.ReportError(exception, "RequestOpenUrl", true);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Queues one action that rebuilds and publishes every device's model in turn.
        /// CreateDomainModelAndNotifyColleagues catches its own errors, so one failing device does
        /// not stop the rest. The outer catch only sees failures of the enumeration itself.
        /// </summary>
        private void UpdateAllDomainModelsAndNotifyColleages()
        {
            Action notifyAllColleagues = () =>
                {
                    try
                    {
                        foreach (var devicePlugin in devicePluginMergeService.DevicePlugins)
                        {
                            CreateDomainModelAndNotifyColleagues(devicePlugin, softphoneIntegrationService);
                        }
                    }
                    catch (Exception exception)
                    {
                        errorReportingService.ReportError(exception, "UpdateAllDomainModelsAndNotifyColleages", true);
                    }
                };
            workQueue.AddWork(notifyAllColleagues);
        }

        /// <summary>
        /// Shared by every path that publishes a device model: requests, property changes, merges
        /// and updates. Errors are caught here and reported with the flag set to true, so callers
        /// never see them.
        /// </summary>
        private void CreateDomainModelAndNotifyColleagues(IDevicePluginAdapter devicePlugin, ISoftphoneIntegrationService softphoneIntegrationService)
        {
            try
            {
                // A plugin with none of the offline, USB or wireless contexts is not published at
                // all.
                if (!devicePlugin.HasContext(DevicePluginAdapter.ContextType.OfflineContext) &&
                    !devicePlugin.HasContext(DevicePluginAdapter.ContextType.UsbContext) &&
                    !devicePlugin.HasContext(DevicePluginAdapter.ContextType.WirelessContext))
                {
                    return;
                }

                // The model combines the plugin, the configuration, the softphone integration
                // models, the plugin's Enabler, and the XpressDeployed, reset-password and
                // auto-update flags.
                var dataModel = DeviceDataModelBuilder.Build(
                    devicePlugin,
                    configuration,
                    softphoneIntegrationService.GetClonedIntegrationDataModels(),
                    devicePlugin.Enabler,
                    configuration.XpressDeployed,
                    configuration.EnableResetDevicePassword,
                    configuration.GeneralSettings.AutoCheckForUpdates);
                var message = new CreateOrUpdateDeviceDataModelMessageBag { DeviceDataModel = ObjectHelper.DeepClone(dataModel) };

                // The lock is held only for the Contains check. Disabling the settings works on
                // the message's own DeviceDataModel outside the lock.
                bool deviceSettingsLoading = false;
                lock(loadingSettingsPluginIds)
                {
                    deviceSettingsLoading = loadingSettingsPluginIds.Contains(devicePlugin.GetHashCode());
                }
                // While RequestSettingRead is reading this device, every setting in every group is
                // sent disabled so it cannot be edited mid-read.
                if (deviceSettingsLoading)
                {
                    foreach (var setting in message.DeviceDataModel.SettingsGroup.SelectMany(group => group.Settings))
                    {
                        setting.Enabled = false;
                    }
                }
                Logger.Write(string.Format("CreateDomainModelAndNotifyColleagues: Updating id: {0}", message.DeviceDataModel.Id));
                mediatorFacade.NotifyColleagues("CreateOrUpdateDeviceDataModelMessageBag", message);
            }
            catch (Exception exception)
            {
                errorReportingService.ReportError(exception, "CreateDomainModelAndNotifyColleagues", true);
            }
        }

        /// <summary>
        /// Builds one update-info message with the application entry first, followed by one entry
        /// per device that has a firmware or over-the-air update-check URL. raiseBalloon only
        /// decides whether the dashboard may be shown afterwards.
        /// </summary>
        private void CollectAndSendProductUpdateNotifications(bool raiseBalloon)
        {
            // ShowUpdateNotification follows AutoCheckForUpdates. The entries are sent whether or
            // not it is on.
            var message = new UpdateProductUpdateInfosMessageBag
            {
                ShowUpdateNotification = configuration.GeneralSettings.AutoCheckForUpdates
            };

            message.ProductInfos.Add(UpdateInfoBuilder.BuildApplicationProductInfo(configuration));

            foreach (var devicePlugin in devicePluginMergeService.DevicePlugins.Where(devicePlugin => devicePlugin.SupportsFirmwareUpdateCheckUrl || devicePlugin.SupportsFirmwareUpdateOtaCheckUrl))
            {
                message.ProductInfos.Add(UpdateInfoBuilder.BuildDeviceProductUpdateInfo(devicePlugin));
            }

            mediatorFacade.NotifyColleagues("UpdateProductUpdateInfosMessageBag", message);

            // An update on any entry counts. For example, no application update but one device
            // reporting a newer firmware makes updateAvailable true.
            var updateAvailable = message.ProductInfos.Any(info => info.IsUpdateAvailable);

            // All three must hold: the caller asked for it, the window is visible, and some update
            // exists. Calls that pass false only refresh the information.
            if (raiseBalloon && configuration.Visible && updateAvailable)
            {
                mediatorFacade.NotifyColleagues("ShowDashboardMessageBag", new ShowDashboardMessageBag { ShowDashboard = true });
            }
        }

        /// <summary>
        /// Sends one hide-state message per merged device, keyed by its hash. Callers run it after
        /// any change to connections, the device list or the configuration.
        /// </summary>
        private void CollectAndSendHideDeviceNotification()
        {
            foreach (var devicePlugin in devicePluginMergeService.DevicePlugins)
            {
                // HideDevice is true only when not-connected devices are hidden and the device has
                // neither a Bluetooth nor a USB connection.
                var message = new UpdateHideDeviceStateMessageBag
                {
                    Id = devicePlugin.GetHashCode(),
                    HideDevice = !configuration.GeneralSettings.ShowNotConnectedDevicesInDashboard && !devicePlugin.IsBluetoothConnected && !devicePlugin.IsUsbConnected
                };
                mediatorFacade.NotifyColleagues("UpdateHideDeviceStateMessageBag", message);
            }
        }


        /// <summary>
        /// Sends progress 0, 5, …, 100, which is 21 messages with a 100 ms sleep after each, so the
        /// calling action is blocked for about 2.1 seconds. It then closes the dialog and clears
        /// currentAsyncId.
        /// </summary>
        private void FakeProgress()
        {
            // Applying settings is synchronous but we fake progress to give the user some feedback
            for (int progress = 0; progress <= 100; progress += 5)
            {
                mediatorFacade.NotifyColleagues("ReportApplyProgressMessageBag", new ReportApplyProgressMessageBag { Progress = progress });
                System.Threading.Thread.Sleep(100);
            }
            
            mediatorFacade.NotifyColleagues("ReportApplyProgressMessageBag", new ReportApplyProgressMessageBag { CloseDialog = true });

            // Clearing here ends any apply tracking, so a later cancel request or an offline
            // device no longer refers to this apply.
            currentAsyncId = -1;
        }

        /// <summary>
        /// Used for both the reply to RequestConfiguration and the push from
        /// OnConfigurationChanged, so both carry the same fields.
        /// </summary>
        private UpdateConfigurationMessageBag BuildUpdateConfigurationMessageBag()
        {
            return new UpdateConfigurationMessageBag
            {
                ShowDashboard = configuration.GeneralSettings.ShowDashboard,
                ShowNotConnectedDevicesInDashboard = configuration.GeneralSettings.ShowNotConnectedDevicesInDashboard,
                AutoCheckForUpdates = configuration.GeneralSettings.AutoCheckForUpdates,
                EnablePresence = configuration.GeneralSettings.EnablePresence,
                IntroShownForVersion = configuration.GeneralSettings.IntroShownForVersion,
                XpressDeployed = configuration.XpressDeployed
            };
        }

        #region Event handlers

        /// <summary>
        /// Any change in softphone integrations republishes every model, since each model includes
        /// the integration data.
        /// </summary>
        private void SoftphoneIntegrationChanged()
        {
            UpdateAllDomainModelsAndNotifyColleages();
        }

        /// <summary>
        /// Passes the plugin's own critical flag straight through to errorReportingService.
        /// </summary>
        private void OnExceptionFromWorkerThread(IDevicePlugin sender, Exception exception, bool critical)
        {
            errorReportingService.ReportError(exception, "ExceptionFromWorkerThread", critical);
        }

        /// <summary>
        /// Runs for every PropertyChanged of a merged plugin. Work is queued, the model is
        /// republished, and a few property names trigger extra messages. Non-adapter senders are
        /// ignored.
        /// </summary>
        private void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Action action = () =>
                {
                    try
                    {
                        var devicePlugin = sender as IDevicePluginAdapter;

                        if (devicePlugin != null)
                        {
                            Logger.Write(string.Format("OnPropertyChanged ({0}) called from Id {1}", e.PropertyName, sender.GetHashCode()));

                            // The model is republished for every property, before the switch, so
                            // the extra messages below always follow a fresh model.
                            CreateDomainModelAndNotifyColleagues(devicePlugin, softphoneIntegrationService);

                            switch (e.PropertyName)
                            {
                                case "SoftphoneInFocus":
                                    {
                                        softphoneIntegrationService.SoftphoneInFocus(devicePlugin.SoftphoneInFocus);
                                        break;
                                    }

                                case "BatteryStatus":
                                    {
                                        // The dashboard is raised only for a low battery with a
                                        // level above zero while visible. For example, BatteryLow
                                        // at 15 percent shows it, while a reported 0 percent does
                                        // not.
                                        if (devicePlugin.BatteryStatus != null && devicePlugin.BatteryStatus.BatteryLow && devicePlugin.BatteryStatus.PercentageLevel > 0 && configuration.Visible)
                                        {
                                            mediatorFacade.NotifyColleagues("ShowDashboardMessageBag", new ShowDashboardMessageBag { ShowDashboard = true });
                                        }

                                        break;
                                    }

                                // Both progress properties send the same message built from the
                                // plugin's current percentage and cancel state. Reaching 100
                                // closes the dialog and clears currentAsyncId.
                                case "ProgressInPercentage":
                                case "ProgressMessage":
                                    {
                                        var message = new ReportApplyProgressMessageBag
                                            {
                                                Progress = devicePlugin.ProgressInPercentage,
                                                IsCancelEnabled = devicePlugin.CanCancel,
                                                CloseDialog = devicePlugin.ProgressInPercentage == 100
                                            };

                                        mediatorFacade.NotifyColleagues("ReportApplyProgressMessageBag", message);

                                        if (devicePlugin.ProgressInPercentage == 100)
                                        {
                                            currentAsyncId = -1;
                                        }

                                        // A finished apply that left an exception on the plugin is
                                        // turned into the same "Unable to apply changes" error
                                        // RequestSettingWrite uses.
                                        if (devicePlugin.ProgressInPercentage == 100 && devicePlugin.Exception != null)
                                        {
                                            var endUserMessage = new ReportEndUserErrorMessageBag
                                                {
                                                    Id = devicePlugin.GetHashCode(),
                                                    Error = new ErrorItem
                                                        {
                                                            Critical = true,
                                                            DateTime = DateTime.Now,
                                                            Title = "Unable to apply changes",
                                                            Description = "It was not possible to apply changes to the device settings. Please make sure that your Fenlario device is connected, and not in use.",
                                                            Exception = devicePlugin.Exception
                                                        }
                                                };

                                            mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", endUserMessage);
                                            errorReportingService.ReportError(devicePlugin.Exception, "RequestSettingWrite", false);
                                        }
                                        else if (devicePlugin.ProgressInPercentage == 100 && DateTime.Now - showApplySettingAsyncDateTime < new TimeSpan(0, 0, 0, 3))
                                        {
                                            // A clean finish under 3 seconds after
                                            // BeginApplySettings plays FakeProgress so the dialog
                                            // does not flash past. For example, finishing after
                                            // 1.5 seconds adds about 2.1 seconds of fake progress.
                                            // showApplySettingAsyncDateTime is only set by
                                            // asynchronous applies, so other progress reports
                                            // hitting 100 are measured from an older time or from
                                            // DateTime.MinValue.
                                            FakeProgress();
                                        }

                                        break;
                                    }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        errorReportingService.ReportError(exception, "OnPropertyChanged", true);
                    }
                };
            workQueue.AddWork(action);
        }

        /// <summary>
        /// A virgin plugin triggers background application and firmware checks with false as their
        /// first argument, unless XpressDeployed is set. No data model is published here.
        /// </summary>
        private void VirginMergedDevicePluginAdded(IDevicePluginAdapter devicePlugin)
        {
            if (configuration.XpressDeployed)
            {
                return;
            }

            Task.Factory.StartNew(() =>
            {
                checkForUpdateService.CheckForApplicationUpdates(false, devicePluginService);
                checkForUpdateService.CheckForDeviceFirmwareUpdates(false, devicePluginService, devicePluginMergeService);
            }).ContinueWith(t =>
            {
                // OnlyOnFaulted means this runs only when a check threw. The task's
                // AggregateException is then reported with the flag set to false.
                Logger.Write("DomainService:VirginMergedDevicePluginAdded: Got an exception");
                if (t.Exception != null)
                {
                    errorReportingService.ReportError(t.Exception, "DomainService:VirginMergedDevicePluginAdded: Got an exception", false);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Publishes the model first, then attaches the per-plugin handlers, reads settings, adds
        /// tracking and refreshes the update and hide notifications. MergedDevicePluginRemoved
        /// detaches the same two handlers.
        /// </summary>
        private void MergedDevicePluginAdded(IDevicePluginAdapter devicePlugin)
        {
            CreateDomainModelAndNotifyColleagues(devicePlugin, softphoneIntegrationService);

            // We should never add a plugin event listener more than once and we should remember to unregister later
            devicePlugin.PropertyChanged += OnPropertyChanged;
            devicePlugin.ExceptionFromWorkerThread += OnExceptionFromWorkerThread;

            try
            {
                // Settings are read once on merge. Any failure here skips tracking and both
                // notifications, and is reported under the RequestSettingRead label.
                devicePlugin.UpdateSettingsFromDevice();

                // Enabler devices, plain or BLE, are not tracked. Other devices get a
                // TrackingDevice holding a copy of their settings, keyed by hash.
                if (!devicePlugin.IsBleEnabler && !devicePlugin.IsEnabler)
                {
                    settingsTrackingService.AddDevice(new TrackingDevice(
                        devicePlugin.GetHashCode(), devicePlugin.ProductName, DeviceSettingsTrackingHelper.CopySettings(devicePlugin), loggerWrapper));
                }

                CollectAndSendProductUpdateNotifications(false);
                CollectAndSendHideDeviceNotification();
            }
            catch (Exception exception)
            {
                // This error is irrelevant, but report it anyway in case we broke something

                errorReportingService.ReportError(exception, "RequestSettingRead", false);
            }
        }

        /// <summary>
        /// Called by the merge service and by RequestClearParingList. It reports a failed apply if
        /// the applying device dropped offline, then republishes the model and notifications,
        /// rereads settings and re-adds the device to tracking.
        /// </summary>
        private void DevicePluginUpdated(IDevicePluginAdapter devicePlugin)
        {
            // True only when an asynchronous apply is tracked for this very device and it now has
            // an offline context without a USB context. For example, unplugging the device during
            // BeginApplySettings closes the dialog and reports the apply as failed.
            if (currentAsyncId != -1 && currentAsyncId == devicePlugin.GetHashCode() &&
                devicePlugin.HasContext(DevicePluginAdapter.ContextType.OfflineContext) &&
                !devicePlugin.HasContext(DevicePluginAdapter.ContextType.UsbContext))
            {
                // currentAsyncId is not cleared on this path. The error carries an exception with
                // an empty message.
                mediatorFacade.NotifyColleagues("ReportApplyProgressMessageBag", new ReportApplyProgressMessageBag { CloseDialog = true });
                var endUserMessage = new ReportEndUserErrorMessageBag
                               {
                                   Id = devicePlugin.GetHashCode(),
                                   Error = new ErrorItem
                                           {
                                               Critical = true,
                                               DateTime = DateTime.Now,
                                               Title = "Unable to apply changes",
                                               Description = "It was not possible to apply changes to the device settings. Please make sure that your Fenlario device is connected, and not in use.",
                                               Exception = new Exception("")
                                           }
                               };

                mediatorFacade.NotifyColleagues("ReportEndUserErrorMessageBag", endUserMessage);
            }

            // These three run before the settings read, so receivers get the new connection state
            // even if UpdateSettingsFromDevice then fails.
            CreateDomainModelAndNotifyColleagues(devicePlugin, softphoneIntegrationService);
            CollectAndSendProductUpdateNotifications(false);
            CollectAndSendHideDeviceNotification();

            try
            {
                devicePlugin.UpdateSettingsFromDevice();

                if (!devicePlugin.IsBleEnabler && !devicePlugin.IsEnabler)
                {
                    settingsTrackingService.AddDevice(new TrackingDevice(
                        devicePlugin.GetHashCode(), devicePlugin.ProductName, DeviceSettingsTrackingHelper.CopySettings(devicePlugin), loggerWrapper));
                }
            }
            catch (Exception exception)
            {
                // This error is irrelevant, but report it anyway in case we broke something

                errorReportingService.ReportError(exception, "RequestSettingRead", false);
            }
        }

        /// <summary>
        /// Reverses MergedDevicePluginAdded: the receivers drop the model, the handlers are
        /// detached, tracking forgets the device, and update and hide states are recomputed for the
        /// remaining devices.
        /// </summary>
        private void MergedDevicePluginRemoved(IDevicePluginAdapter devicePlugin)
        {
            mediatorFacade.NotifyColleagues(
                "DeleteDeviceDataModelMessageBag", 
                new DeleteDeviceDataModelMessageBag { Id = devicePlugin.GetHashCode() });

            // We need to stop listening to the removed device plugin
            devicePlugin.PropertyChanged -= OnPropertyChanged;
            devicePlugin.ExceptionFromWorkerThread -= OnExceptionFromWorkerThread;

            settingsTrackingService.RemoveDevice(devicePlugin.GetHashCode());

            CollectAndSendProductUpdateNotifications(false);
            CollectAndSendHideDeviceNotification();
        }

        private void OnConfigurationChanged()
        {
            // Built before the update notifications so the configuration message reflects the
            // state at the moment of the change.
            var message = BuildUpdateConfigurationMessageBag();

            // Update information is resent only when the stored direct-update info reports an
            // update, and never raises the dashboard here.
            if (configuration.DirectUpdateInfo.IsUpdateAvailable)
            {
                CollectAndSendProductUpdateNotifications(false);
            }

            mediatorFacade.NotifyColleagues("UpdateConfigurationMessageBag", message);
            // Runs after the configuration message because ShowNotConnectedDevicesInDashboard may
            // have changed and every device's hide state depends on it.
            CollectAndSendHideDeviceNotification();
        }

        private void OnCheckForApplicationUpdatesComplete(bool userInitiated)
        {
            // nothing to do on application updates...
        }

        /// <summary>
        /// A check reported as user-initiated refreshes the update information without raising the
        /// dashboard. Any other completion may raise it if an update was found and the window is
        /// visible.
        /// </summary>
        private void OnCheckForDeviceFirmwareUpdatesComplete(bool userInitiated)
        {
            CollectAndSendProductUpdateNotifications(!userInitiated);
        }

        /// <summary>
        /// Timer-driven checks mirror the virgin-plugin path: skipped when XpressDeployed, run in
        /// the background with false as their first argument, and with no continuation watching for
        /// failures.
        /// </summary>
        private void OnCheckForUpdatesTimerExpired()
        {
            if (configuration.XpressDeployed)
            {
                return;
            }

            Task.Factory.StartNew(() =>
            {
                checkForUpdateService.CheckForApplicationUpdates(false, devicePluginService);
                checkForUpdateService.CheckForDeviceFirmwareUpdates(false, devicePluginService, devicePluginMergeService);
            });
        }

        #endregion

        #endregion
    }
}
