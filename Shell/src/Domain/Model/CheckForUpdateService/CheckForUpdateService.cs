/*
 * Schedules and runs checks for application and firmware updates. A System.Threading.Timer, armed
 * by Start or by a configuration change, only raises CheckForUpdatesTimerExpired; it does not
 * download anything itself. The two check methods each queue a closure on the work queue. The
 * closure downloads version info through CheckForUpdate, saves application results to
 * configuration or writes firmware results onto each device adapter, and reports errors through
 * the mediator only for user-initiated checks. pollTimer and stopped are shared between Start and
 * Stop, the ConfigurationChanged handler and the timer's thread-pool callback.
 */
using System;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.Configuration.ConfigurationModels;
using Shell.Domain.Model.DevicePluginMergeService;
using Shell.Domain.Model.DevicePluginService;
using Shell.Domain.Synchronization;
using Shell.Domain.Types;
using Shell.Technical_Services.Messaging;
using Logger = Microsoft.Practices.EnterpriseLibrary.Logging.Logger;
using System.Configuration;
using System.Collections.Generic;

namespace Shell.Domain.Model.CheckForUpdateService
{
    [ExcludeFromCodeCoverage]
    public class CheckForUpdateService : ICheckForUpdateService
    {
        #region Constructors

        /// <summary>
        /// stopped starts out false, so a configuration change that enables auto-check can arm the
        /// timer even before Start is called.
        /// </summary>
        public CheckForUpdateService(IWorkQueue workQueue, IConfiguration configuration, IMediatorFacade mediatorFacade)
        {
            this.workQueue = workQueue;
            this.configuration = configuration;
            this.mediatorFacade = mediatorFacade;

            configuration.ConfigurationChanged += OnConfigurationChanged;
        }

        #endregion

        #region Methods

        /// <summary>
        /// When auto-check is disabled, no timer is created here, but OnConfigurationChanged arms
        /// one later if the setting is turned on.
        /// </summary>
        public void Start()
        {
            stopped = false;

            if (configuration.GeneralSettings.AutoCheckForUpdates)
            {
                StartTimer();
            }
            else
            {
                Logger.Write("CheckForUpdateService: Check for update is disabled");
            }
        }

        public void Stop()
        {
            // Set before the timer is stopped, so that later configuration changes return early
            // and cannot re-arm it.
            stopped = true;
            StopTimer();
        }

        /// <summary>
        /// Returns at once, because the check runs later on the work queue. Whatever path it takes,
        /// the closure ends by raising CheckForApplicationUpdatesComplete with userInitiated.
        /// </summary>
        public void CheckForApplicationUpdates(bool userInitiated, IDevicePluginService devicePluginService)
        {
            Action action = () =>
            {
                try
                {
                    string url = ConfigurationManager.AppSettings.Get("ApplicationUpdateCheckUrl");
                    // The version of the assembly that contains this class is taken as the
                    // installed application version.
                    Version currentVersion = Assembly.GetExecutingAssembly().GetName().Version;
                    DateTime currentCheckTime = DateTime.UtcNow;

                    ApplicationVersionInfo versionInfo = CheckForUpdate.DownloadApplicationVersionInfo(url);
                    // On a failed download, the previously stored update info is saved again with
                    // only LastCheckUtc refreshed. A failed check therefore still pushes the next
                    // scheduled check back when StartTimer computes its due time.
                    if (!String.IsNullOrEmpty(versionInfo.ErrorMessage))
                    {
                        Logger.Write("DownloadApplicationVersionInfo error: " + versionInfo.ErrorMessage);

                        if (userInitiated)
                        {
                            // Show error in ServicesControl error message bar
                            ReportCheckForUpdatesErrorMessageBag msgBag = new ReportCheckForUpdatesErrorMessageBag()
                            {
                                Error = new ErrorItem()
                                {
                                    Critical = true,
                                    DateTime = DateTime.Now,
                                    Title = "Unable to check for application update",
                                    Description = versionInfo.ErrorMessage,
                                    Exception = null
                                }
                            };
                            mediatorFacade.NotifyColleagues("ReportCheckForUpdatesErrorMessageBag", msgBag);
                        }

                        // If LatestVersion was not found on server use last info from configuration
                        DirectUpdateInfoModel infoModel = new DirectUpdateInfoModel()
                        {
                            IsUpdateAvailable = configuration.DirectUpdateInfo.IsUpdateAvailable,
                            LatestVersion = configuration.DirectUpdateInfo.LatestVersion,
                            DownloadUrl = configuration.DirectUpdateInfo.DownloadUrl,
                            ReleaseNoteUrl = configuration.DirectUpdateInfo.ReleaseNoteUrl,
                            LastCheckUtc = currentCheckTime
                        };
                        configuration.SaveDirectUpdateInfo(infoModel);

                        return; // from action
                    }

                    // Check if new Direct version available
                    if (CheckForUpdate.IsNewApplicationVersionAvailable(currentVersion, versionInfo))
                    {
                        Logger.Write(String.Format("CheckForUpdateService: New Direct version {0} is available", versionInfo.LatestVersion));

                        DirectUpdateInfoModel updateInfo = new DirectUpdateInfoModel()
                        {
                            IsUpdateAvailable = true,
                            LatestVersion = versionInfo.LatestVersion,
                            DownloadUrl = versionInfo.InstallerUrl,
                            ReleaseNoteUrl = versionInfo.ReleaseNotesUrl,
                            LastCheckUtc = currentCheckTime
                        };

                        configuration.SaveDirectUpdateInfo(updateInfo);
                    }
                    else
                    {
                        DirectUpdateInfoModel updateInfo = new DirectUpdateInfoModel()
                        {
                            IsUpdateAvailable = false, // Reset Direct update info
                            LatestVersion = null,
                            DownloadUrl = null,
                            ReleaseNoteUrl = null,
                            LastCheckUtc = currentCheckTime
                        };
                        configuration.SaveDirectUpdateInfo(updateInfo);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write("CheckForApplicationUpdates exception: " + ex);

                    if (userInitiated)
                    {
                        // Show error in ServicesControl error message bar
                        ReportCheckForUpdatesErrorMessageBag msgBag = new ReportCheckForUpdatesErrorMessageBag()
                        {
                            Error = new ErrorItem()
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "Unable to check for updates",
                                Description = "It was not possible to check for application updates. Please check your Internet connection.",
                                Exception = ex
                            }
                        };
                        mediatorFacade.NotifyColleagues("ReportCheckForUpdatesErrorMessageBag", msgBag);
                    }
                }
                finally
                {
                    // Notify listeners that the check is complete
                    if (CheckForApplicationUpdatesComplete != null)
                    {
                        CheckForApplicationUpdatesComplete(userInitiated);
                    }
                }
            };

            workQueue.AddWork(action);
        }

        /// <summary>
        /// Returns at once. Each device adapter gets IsUpdateAvailable, LatestFirmwareVersion and a
        /// release-note URL, except for devices that are skipped, which keep their previous values.
        /// </summary>
        public void CheckForDeviceFirmwareUpdates(bool userInitiated, IDevicePluginService devicePluginService, IDevicePluginMergeService devicePluginMergeService)
        {
            Action action = () =>
            {
                try
                {
                    // Works on a copied list, so a change to DevicePlugins during the downloads
                    // does not break the enumeration.
                    foreach (IDevicePluginAdapter device in new List<IDevicePluginAdapter>(devicePluginMergeService.DevicePlugins))
                    {
                        Uri url = null;
                        // The plain check URL wins over the OTA one. A device with neither is
                        // skipped.
                        if (device.SupportsFirmwareUpdateCheckUrl)
                        {
                            url = device.FirmwareUpdateCheckUrl;
                        }
                        else if (device.SupportsFirmwareUpdateOtaCheckUrl)
                        {
                            url = device.FirmwareUpdateOtaCheckUrl;
                        }

                        if (url != null)
                        {
                            Version currentVersion = device.FirmwareVersion;
                            // A device whose installed version is unknown is skipped, because
                            // there is nothing to compare.
                            if (currentVersion == null)
                            {
                                continue;
                            }

                            // Replace path of check URL if configured
                            string urlPath = ConfigurationManager.AppSettings.Get("FirmwareUpdateCheckUrlPath");
                            if (!String.IsNullOrEmpty(urlPath))
                            {
                                url = new Uri(CheckForUpdate.ReplaceUrlPath(url.ToString(), urlPath));
                            }

                            Logger.Write("CheckForUpdateService: Downloading FW version info from " + url.ToString());
                            FirmwareVersionInfo versionInfo = CheckForUpdate.DownloadFirmwareVersionInfo(url.ToString());
                            // A failed descriptor skips only this device. After the first error
                            // shown to the user, userInitiated is cleared, so later devices show
                            // no more errors, and the completion event also receives the cleared
                            // value.
                            if (!String.IsNullOrEmpty(versionInfo.ErrorMessage))
                            {
                                Logger.Write("DownloadFirmwareVersionInfo error: " + versionInfo.ErrorMessage);

                                if (userInitiated)
                                {
                                    // Show error in ServicesControl error message bar. If main version info file not found no error is shown
                                    if (!versionInfo.FileNotFoundOnServer)
                                    {
                                        ReportCheckForUpdatesErrorMessageBag msgBag = new ReportCheckForUpdatesErrorMessageBag()
                                        {
                                            Error = new ErrorItem()
                                            {
                                                Critical = true,
                                                DateTime = DateTime.Now,
                                                Title = "Unable to check for new device firmware",
                                                Description = versionInfo.ErrorMessage,
                                                Exception = null
                                            }
                                        };
                                        mediatorFacade.NotifyColleagues("ReportCheckForUpdatesErrorMessageBag", msgBag);

                                        userInitiated = false; // Only show one error if applied to multiple devices
                                    }
                                }

                                continue; // with next device
                            }

                            // The wrapper has no component versions, so CompareTo falls back to
                            // the main versions alone, with build numbers padded. Example: server
                            // 1.4 against device 1.3.0 becomes 1.4.0 > 1.3.0, so an update is
                            // available.
                            FirmwareVersionInfo currentFwInfo = new FirmwareVersionInfo(currentVersion);
                            bool isUpdateAvailable = versionInfo.CompareTo(currentFwInfo) > 0;

                            if (isUpdateAvailable) // If new FW is available see if it should be announced to the user
                            {
                                // Logged before the minimum-version rule runs, so a version logged
                                // here may still end up not announced.
                                Logger.Write(String.Format("CheckForUpdateService: New FW version {0} is available for {1}", versionInfo.LatestVersion, device.ProductName));
                            }

                            // Check min version for announcement
                            if (versionInfo.MinFirmwareForAnnouncement != null)
                            {
                                Version minVersion = CheckForUpdate.AddBuildNumberIfMissing(versionInfo.MinFirmwareForAnnouncement);
                                if (CheckForUpdate.AddBuildNumberIfMissing(currentVersion).CompareTo(minVersion) < 0)
                                {
                                    isUpdateAvailable = false; // Current FW version does not allow announcement of this upgrade
                                }
                            }

                            // Allow device to do some policy check on the available FW update
                            device.IsUpdateAvailable = isUpdateAvailable;

                            // With no update to announce, the latest version shown is the
                            // installed one, and the release note is cleared.
                            device.LatestFirmwareVersion = isUpdateAvailable ? versionInfo.LatestVersion : currentVersion;
                            device.LatestFirmwareVersionReleaseNoteUrl = isUpdateAvailable ? versionInfo.ReleaseNotesUrl : null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // One exception ends the loop, so devices after the failing one are not
                    // checked in this run.
                    Logger.Write("CheckForDeviceFirmwareUpdates exception: " + ex);

                    if (userInitiated)
                    {
                        // Show error in ServicesControl error message bar
                        ReportCheckForUpdatesErrorMessageBag msgBag = new ReportCheckForUpdatesErrorMessageBag()
                        {
                            Error = new ErrorItem()
                            {
                                Critical = true,
                                DateTime = DateTime.Now,
                                Title = "Unable to check for updates",
                                Description = "It was not possible to check for application updates. Please check your Internet connection.",
                                Exception = ex
                            }
                        };
                        mediatorFacade.NotifyColleagues("ReportCheckForUpdatesErrorMessageBag", msgBag);
                    }
                }
                finally
                {
                    // Notify listeners that the check is complete
                    if (CheckForDeviceFirmwareUpdatesComplete != null)
                    {
                        CheckForDeviceFirmwareUpdatesComplete(userInitiated);
                    }
                }
            };

            workQueue.AddWork(action);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Example: last check at 10:00, a 24-hour interval and now 15:00 gives a first callback 19
        /// hours from now. A missing or overdue last check fires after INITIAL_CHECK_DELAY instead.
        /// In every case the timer then repeats at UpdateCheckInterval.
        /// </summary>
        private void StartTimer()
        {
            if (pollTimer != null)
            {
                StopTimer();
            }

            Logger.Write("CheckForUpdateService: Starting check-for-update timer");

            DateTime now = DateTime.UtcNow;
            DateTime? lastCheck = configuration.DirectUpdateInfo.LastCheckUtc;
            TimeSpan interval = configuration.UpdateCheckInterval;
        
            if (lastCheck == null)
            {
                // Force a new check shortly
                Logger.Write("CheckForUpdateService: No last check DateTime. Force a new check shortly.");
                pollTimer = new Timer(new TimerCallback(OnTimerCallback), null, INITIAL_CHECK_DELAY, interval);
                return;
            }

            DateTime when = (DateTime)lastCheck + interval;
            if (when > now)
            {
                TimeSpan delay = when - now;
                Logger.Write(String.Format("CheckForUpdateService: Last check = {0}. Next check = {1}", (DateTime)lastCheck, (now + delay)));
                pollTimer = new Timer(new TimerCallback(OnTimerCallback), null, delay, interval);
                return;
            }
            
            // Force a new check shortly
            Logger.Write(String.Format("CheckForUpdateService: Last check = {0}. Force a new check shortly.", (DateTime)lastCheck));
            pollTimer = new Timer(new TimerCallback(OnTimerCallback), null, INITIAL_CHECK_DELAY, interval);
        }

        /// <summary>
        /// Does nothing when no timer is armed. Afterwards pollTimer is null, which
        /// OnConfigurationChanged reads as "not running".
        /// </summary>
        private void StopTimer()
        {
            if (pollTimer != null)
            {
                Logger.Write("CheckForUpdateService: Stopping timer");

                // https://msdn.microsoft.com/en-us/library/kct5tthf(v=vs.110).aspx
                // "To stop the timer from running, pass the timer instance for the state object, 
                // specify Timeout.Infinite for the dueTime parameter, and specify 
                // Timeout.Infinite for the period parameter. This prevents the timer from being 
                // re-enabled after the callback thread terminates."

                // Cancel scheduled checks for updates
                pollTimer.Change(Timeout.Infinite, Timeout.Infinite);

                // Release timer resources
                pollTimer.Dispose();
                pollTimer = null;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. When the network is available and auto-check is enabled,
        /// it only raises CheckForUpdatesTimerExpired.
        /// </summary>
        private void OnTimerCallback(Object state)
        {
            Logger.Write("CheckForUpdateService: Timer callback called");

            if (!configuration.GeneralSettings.AutoCheckForUpdates)
            {
                // Silently return. We don't stop the timer because current architecture sends
                // too many ConfigurationChanged events that causes unnecessary stop/start of
                // the timer. (There is no timer stop/start method, only one Start/Stop method pair.) 
                return;
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                // Moves the next callback to NO_NETWORK_RETRY_DELAY from now and keeps the normal
                // interval after that.
                Logger.Write(String.Format("CheckForUpdateService: No network connection is available. Will retry in {0} hours.", NO_NETWORK_RETRY_DELAY.Hours));

                // Reschedule next timer callback. Stop or a configuration change may have
                // disposed and nulled the timer on another thread meanwhile.
                var timer = pollTimer;
                try
                {
                    timer?.Change(NO_NETWORK_RETRY_DELAY, configuration.UpdateCheckInterval);
                }
                catch (ObjectDisposedException)
                {
                }
                return;
            }

            if (CheckForUpdatesTimerExpired != null)
            {
                CheckForUpdatesTimerExpired();
            }
        }

        /// <summary>
        /// Acts only on transitions: enabled with no timer arms one, and disabled with a timer
        /// stops it. A change to the interval alone does not reschedule a running timer.
        /// </summary>
        private void OnConfigurationChanged()
        {
            // A stopped service leaves the timer off until Start.
            if (stopped)
            {
                return;
            }

            if ((pollTimer != null) && !configuration.GeneralSettings.AutoCheckForUpdates)
            {
                Logger.Write("CheckForUpdateService: Disable check-for-update");
                StopTimer();
            }
            else if ((pollTimer == null) && configuration.GeneralSettings.AutoCheckForUpdates)
            {
                Logger.Write("CheckForUpdateService: Enable check-for-update");
                StartTimer();
            }
        }
        #endregion

        #region Events

        /// <summary>
        /// Raised at the end of every application check, with the userInitiated value.
        /// </summary>
        public event CheckForApplicationUpdatesHandler CheckForApplicationUpdatesComplete;
        /// <summary>
        /// Raised at the end of every firmware check. Because the firmware loop may clear
        /// userInitiated after showing the first error, the value passed can be false.
        /// </summary>
        public event CheckForDeviceFirmwareUpdatesHandler CheckForDeviceFirmwareUpdatesComplete;
        /// <summary>
        /// Raised from the timer callback. Running an actual check is left to the event's
        /// subscribers.
        /// </summary>
        public event CheckForUpdatesTimerHandler CheckForUpdatesTimerExpired;

        #endregion

        #region Instance Variables
        /// <summary>
        /// Null whenever no schedule is active. Written by StartTimer and StopTimer, and read by
        /// the timer callback.
        /// </summary>
        private System.Threading.Timer pollTimer;
        /// <summary>
        /// Set by Stop and cleared by Start.
        /// </summary>
        private bool stopped;
        private readonly IConfiguration configuration;
        private readonly IWorkQueue workQueue;
        private IMediatorFacade mediatorFacade;
        /// <summary>
        /// Five minutes, used for a first run or an overdue check.
        /// </summary>
        private readonly TimeSpan INITIAL_CHECK_DELAY = new TimeSpan(0, 5, 0);
        /// <summary>
        /// Four hours, used when the timer finds no network.
        /// </summary>
        private readonly TimeSpan NO_NETWORK_RETRY_DELAY = new TimeSpan(4, 0, 0);
        #endregion

    }
}
