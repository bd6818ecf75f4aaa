/*
 * Keeps one data model per softphone integration plug-in, starts the plug-ins and forwards
 * telephony USB device arrivals and removals to them. Start and Stop queue their work on the
 * injected work queue. Property-change events from each plug-in are copied into the matching
 * model, found by Id under a lock on the model list, and then the SoftphoneIntegrationChanged
 * event is raised. Presence is enabled per plug-in from the configuration and from the count of
 * attached telephony devices. Mediator messages let other components read cloned models and push a
 * setting value to every plug-in that exposes settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.DevicePluginService;
using Shell.Domain.Model.ErrorReportingService;
using Shell.Domain.Model.MEFParts;
using Shell.Domain.Model.SoftphoneIntegrationService.Helpers;
using Shell.Domain.Synchronization;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services;
using Shell.Technical_Services.Messaging;
using SoftphoneAddRemoveExFeatureInterface;
using SoftphoneIntegrationPartInterface;
using SoftphoneSettingsInterface;
using SoftphoneSettingsInterface.Settings;
using UsbDeviceInfo;
using UsbDeviceScannerInterface;

namespace Shell.Domain.Model.SoftphoneIntegrationService
{
    /// <summary>
    /// Callers must call Start before plug-ins are started or devices are forwarded; the
    /// constructor only wires dependencies and subscriptions.
    /// </summary>
    public class SoftphoneIntegrationService : ISoftphoneIntegrationService
    {
        public SoftphoneIntegrationService(IMEFParts mefParts, IWorkQueue workQueue, IMediatorFacade mediatorFacade,
                                             IUsbDeviceScanner usbDeviceScanner, IErrorReportingService errorReportingService,
                                             IDevicePluginService devicePluginService, IConfiguration configuration)
        {
            this.mefParts = mefParts;
            this.workQueue = workQueue;
            this.mediatorFacade = mediatorFacade;
            this.deviceScanner = usbDeviceScanner;
            this.errorReportingService = errorReportingService;
            this.devicePluginService = devicePluginService;
            this.configuration = configuration;

            // Subscribed at construction, before Start, so configuration changes can arrive at any
            // time; OnConfigurationChanged only acts on plug-ins whose IsStarted is true, so an
            // early call changes nothing.
            this.configuration.ConfigurationChanged += OnConfigurationChanged;

            softphoneIntegrationModels = new List<SoftphoneIntegrationDataModel>();

            // Registering with the mediator is what lets the methods marked MediatorMessageSink
            // receive RequestSoftphoneSettingsMessageBag and UpdateSoftphoneSettingsMessageBag
            // messages.
            mediatorFacade.Register(this);
        }

        /// <summary>
        /// Undoes the mediator registration made in the constructor; a finalizer runs on the
        /// garbage collector's finalizer thread, not on the work queue.
        /// </summary>
        ~SoftphoneIntegrationService()
        {
            mediatorFacade.Unregister(this);
        }


        public event SoftphoneIntegrationChangedHandler SoftphoneIntegrationChanged;

        /// <summary>
        /// Queues the whole start-up as a single action, so none of these steps run on the caller's
        /// thread inside Start itself.
        /// </summary>
        public void Start()
        {
            Action action = () =>
                {
                    Logger.Write("Starting the Softphone Integration Service");

                    // The count is reset before the scanner events are subscribed, because the
                    // attached devices are replayed through DeviceAdded further on and each one
                    // counts again.
                    telephonyDeviceCount = 0;
                    deviceScanner.FenlarioUsbHidDeviceAdded += DeviceAdded;
                    deviceScanner.FenlarioUsbHidDeviceRemoved += DeviceRemoved;

                    foreach (var softphonePart in mefParts.SoftphoneIntegrationParts)
                    {
                        softphonePart.PropertyChanged += OnSoftphoneIntegrationPropertyChanged;
                        softphonePart.ExceptionFromWorkerThread += OnSoftphoneIntegrationPartOnExceptionFromWorkerThread;
                    }

                    // Runs after the plug-in event handlers are attached, so state changes a
                    // plug-in raises while starting already reach the models.
                    StartSoftphoneIntegrationsIfSoftphoneIsInstalled();
                };
            this.workQueue.AddWork(action);
        }


        /// <summary>
        /// Exceptions raised on a plug-in's own worker thread are logged and reported here, passing
        /// true as the third argument, as the start-up and configuration paths do.
        /// </summary>
        void OnSoftphoneIntegrationPartOnExceptionFromWorkerThread(ISoftphoneIntegrationPart sender, Exception exception)
        {
            Logger.Write(exception, "SoftphoneIntegrationService.OnSoftphoneIntegrationPartOnExceptionFromWorkerThread: Got an exception");
            this.errorReportingService.ReportError(exception, "SoftphoneIntegrationService.OnSoftphoneIntegrationPartOnExceptionFromWorkerThread exception", true);
        }

        /// <summary>
        /// Only stops plug-ins that report IsStarted, but detaches the handlers from every plug-in.
        /// The model list is left in place, so a later Start finds the existing models by Id and
        /// does not add them again.
        /// </summary>
        public void Stop()
        {
            Action action = () =>
                {
                    Logger.Write("Entering SoftphoneIntegrationService.Stop");

                    deviceScanner.FenlarioUsbHidDeviceAdded -= DeviceAdded;
                    deviceScanner.FenlarioUsbHidDeviceRemoved -= DeviceRemoved;

                    foreach (var softphonePart in mefParts.SoftphoneIntegrationParts)
                    {
                        // Each plug-in has its own try block, so a failure while stopping one
                        // plug-in is logged and the loop moves on to the remaining plug-ins.
                        try
                        {
                            if (softphonePart.IsStarted)
                            {
                                Logger.Write($"SoftphoneIntegrationService.Stop. Now stopping {softphonePart.SoftphoneName}");
                                softphonePart.Stop();
                                Logger.Write($"SoftphoneIntegrationService.Stop. {softphonePart.SoftphoneName} stopped");
                            }

                            softphonePart.PropertyChanged -= OnSoftphoneIntegrationPropertyChanged;
                            softphonePart.ExceptionFromWorkerThread -= OnSoftphoneIntegrationPartOnExceptionFromWorkerThread;
                        }
                        catch (Exception e)
                        { Logger.Write($"Got an exception in SoftphoneIntegrationService.Stop: {e.Message}"); }
                    }
                };
            this.workQueue.AddWork(action);
        }


        /// <summary>
        /// Runs on the caller's thread, unlike Start and Stop. The focus id goes only to installed
        /// plug-ins, but every model gets it, including models created through
        /// AllSoftphoneIntegrations for plug-ins that are not installed.
        /// </summary>
        public void SoftphoneInFocus(Guid id)
        {
            Logger.Write("Softphone in focus = " + id);

            foreach (var softphonePart in this.mefParts.SoftphoneIntegrationParts)
            {
                if (softphonePart.IsSoftphoneInstalled)
                {
                    softphonePart.SoftphoneInFocus = id;
                }
            }

            // The model list is also changed from plug-in PropertyChanged events, so every read
            // and write of it takes this lock.
            lock (softphoneIntegrationModels)
            {
                foreach (var softphoneIntegrationModel in softphoneIntegrationModels)
                {
                    softphoneIntegrationModel.SoftphoneInFocus = id;
                }
            }


            NotifyListenersAboutChange();
        }

        /// <summary>
        /// Sends each plug-in property change to the handler that copies that value into the model.
        /// The case strings must match the property names exactly; any other property name is
        /// ignored.
        /// </summary>
        void OnSoftphoneIntegrationPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "IsAudioOutputDeviceSupported":
                    OnIsAudioOutputDeviceSupportedChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "IsAudioInputDeviceSupported":
                    OnIsAudioInputDeviceSupportedChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "AudioOutputDevice":
                    OnAudioOutputDeviceChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "AudioInputDevice":
                    OnAudioInputDeviceChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "CallControlDevice":
                    OnCallControlDeviceChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "IsCallControlDeviceSupported":
                    OnIsCallControlDeviceSupportedChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "CurrentIntegrationState":
                    OnStateChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "IsSoftphoneInstalled":
                    OnIsInstalledChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "SoftphoneName":
                    OnSoftphoneNameChanged(sender as ISoftphoneIntegrationPart);
                    break;
                case "Settings":
                    OnSettingsChanged(sender as ISoftphoneIntegrationPart);
                    break;
            }
        }

        /// <summary>
        /// Builds the copies while holding the lock, so the list cannot change during the loop.
        /// Callers get separate objects they can keep without holding the lock.
        /// </summary>
        public IEnumerable<SoftphoneIntegrationDataModel> GetClonedIntegrationDataModels()
        {
            List<SoftphoneIntegrationDataModel> clonedModels = new List<SoftphoneIntegrationDataModel>();

            lock (this.softphoneIntegrationModels)
            {
                foreach (var softphoneIntegrationModel in this.softphoneIntegrationModels)
                {
                    clonedModels.Add(softphoneIntegrationModel.DeepClone());
                }
            }
            return clonedModels;
        }


        /// <summary>
        /// Pushes the EnablePresence setting to every started plug-in. A Lync plug-in follows the
        /// setting directly. Any other plug-in gets presence only while fewer than two telephony
        /// devices are attached. For example, with EnablePresence on and telephonyDeviceCount 2, a
        /// non-Lync plug-in is set to false and a Lync plug-in to true.
        /// </summary>
        private void OnConfigurationChanged()
        {
            try
            {
                foreach (var softphonePart in this.mefParts.SoftphoneIntegrationParts)
                {
                    if (softphonePart.IsStarted)
                    {
                        bool presenceEnabled = configuration.GeneralSettings.EnablePresence;
                        softphonePart.SetPresenceEnabled = softphonePart.IsLyncSoftphone ? presenceEnabled : presenceEnabled && telephonyDeviceCount < 2;
                        // The log shows the configuration value, which can differ from the value
                        // applied to a non-Lync plug-in.
                        Logger.Write($"SetPresence for {softphonePart.SoftphoneName}: {(presenceEnabled ? "On" : "Off")}");
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Write(exception, "Got an exception in SoftphoneIntegrationService.OnConfigurationChanged");
                errorReportingService.ReportError(exception, "Exception in SoftphoneIntegrationService.OnConfigurationChanged", true);
            }
        }

        /// <summary>
        /// Listeners get no arguments; they are expected to call GetClonedIntegrationDataModels to
        /// read the new state.
        /// </summary>
        void NotifyListenersAboutChange()
        {
            if (SoftphoneIntegrationChanged != null)
                SoftphoneIntegrationChanged();
        }

        /// <summary>
        /// Reacts only when a plug-in becomes installed: it is started, listeners are told and the
        /// device plugin service is notified. A change to not installed leaves the model and the
        /// plug-in as they are.
        /// </summary>
        void OnIsInstalledChanged(ISoftphoneIntegrationPart spIntegrationPart)
        {
            if (spIntegrationPart.IsSoftphoneInstalled)
            {
                StartSoftphoneIntegrationPart(spIntegrationPart);
                NotifyListenersAboutChange();
                devicePluginService.SoftphoneIntegrationAddedOrUpdated();
            }
        }

        /// <summary>
        /// Replaces the model's state with the plug-in's converted current state and records
        /// usage-tracking entries on connection changes.
        /// </summary>
        void OnStateChanged(ISoftphoneIntegrationPart spIntegrationPart)
        {
            Logger.Write("Updating softphone integration state for " + spIntegrationPart.Name);
            lock (softphoneIntegrationModels)
            {
                var foundModel =
                    softphoneIntegrationModels.FirstOrDefault(softphoneIntegrationModel => spIntegrationPart.Id == softphoneIntegrationModel.Id);

                if (foundModel != null)
                { 
                    // Read before the state is replaced, so the connected flags from before and
                    // after can be compared further on.
                    bool oldState = foundModel.State.Connected; 

                    foundModel.State = SoftphoneIntegrationStateHelper.ConvertState(spIntegrationPart.CurrentIntegrationState);
                    Logger.Write(string.Format("SoftphoneIntegration State: {0} - ({1}). Information: {2}", 
                        foundModel.SoftphoneName, foundModel.State.Connected ? "Connected" : "Not connected", foundModel.State.Information));


                    // A tracking entry is written only on a change from not connected to
                    // connected, not on every state update.
                    if (oldState == false && foundModel.State.Connected == true)
                        Logger.Write(string.Format("[Track:Softphone Integration.{0}]", foundModel.SoftphoneName), "RI");


                    // Counts the connected models only when this model's connected flag changed,
                    // and logs the count when it is above zero and differs from the last count
                    // logged. For example, with one model already connected and a second one
                    // connecting, the count is 2, differs from the tracked 1, and 2 is logged. A
                    // drop to zero is never logged and leaves the tracked value unchanged.
                    if (oldState != foundModel.State.Connected)
                    {
                        int softphoneIntegrationCount = this.softphoneIntegrationModels.Count(model => model.State.Connected);
                        if (softphoneIntegrationCount > 0 && softphoneIntegrationCount != lastSoftphoneIntegrationCountNumberTracked)
                        {
                            Logger.Write($"[TrackValue:Softphone Integration.NewCount,{softphoneIntegrationCount}]", "RI");
                            lastSoftphoneIntegrationCountNumberTracked = softphoneIntegrationCount;
                        }
                    }
                }
            }

            // Raised outside the lock, and even when no model matched the plug-in's Id.
            NotifyListenersAboutChange();
        }

        /// <summary>
        /// Besides the model update, the device plugin service is told an integration was updated,
        /// as is done for settings changes but not for device changes.
        /// </summary>
        void OnSoftphoneNameChanged(ISoftphoneIntegrationPart spIntegrationPart)
        {
            Logger.Write("Updating softphone integration softphone name for " + spIntegrationPart.Name);
            lock (softphoneIntegrationModels)
            {
                var foundModel =
                    softphoneIntegrationModels.FirstOrDefault(softphoneIntegrationModel => spIntegrationPart.Id == softphoneIntegrationModel.Id);

                if (foundModel != null)
                {
                    foundModel.SoftphoneName = spIntegrationPart.SoftphoneName;
                }
            }
            devicePluginService.SoftphoneIntegrationAddedOrUpdated();
            NotifyListenersAboutChange();
        }

        /// <summary>
        /// Only plug-ins that also implement ISoftphoneSettings have their setting groups
        /// refreshed. For any other plug-in the model is left unchanged, but the device plugin
        /// service and listeners are still notified.
        /// </summary>
        void OnSettingsChanged(ISoftphoneIntegrationPart spIntegrationPart)
        {
            Logger.Write("Updating settings name for " + spIntegrationPart.Name);
            lock (softphoneIntegrationModels)
            {
                var foundModel =
                    softphoneIntegrationModels.FirstOrDefault(softphoneIntegrationModel => spIntegrationPart.Id == softphoneIntegrationModel.Id);

                if (foundModel != null)
                {
                    var softphoneSettings = spIntegrationPart as ISoftphoneSettings;
                    if (softphoneSettings != null)
                    {
                        foundModel.SoftphoneSettingGroups = softphoneSettings?.ToSoftphoneSettingGroups();
                    }
                }
            }
            devicePluginService.SoftphoneIntegrationAddedOrUpdated();
            NotifyListenersAboutChange();
        }

        /// <summary>
        /// This handler and the five that follow use the same pattern: find the model by the
        /// plug-in's Id under the lock, copy one property and notify listeners. A plug-in with no
        /// model is ignored apart from the notification.
        /// </summary>
        void OnCallControlDeviceChanged(ISoftphoneIntegrationPart spIntegrationPart)
        {
            Logger.Write("Call Control Device changed for softphone integration " + spIntegrationPart.Name);
            lock (softphoneIntegrationModels)
            {
                var foundModel =
                    softphoneIntegrationModels.FirstOrDefault(softphoneIntegrationModel => spIntegrationPart.Id == softphoneIntegrationModel.Id);

                if (foundModel != null)
                {
                    foundModel.CallControlDevice = spIntegrationPart.CallControlDevice;
                }
            }
            NotifyListenersAboutChange();
        }

        void OnAudioInputDeviceChanged(ISoftphoneIntegrationPart spIntegrationPart)
        {
            Logger.Write("Audio input device changed for softphone integration " + spIntegrationPart.Name);
            lock (softphoneIntegrationModels)
            {
                var foundModel =
                    softphoneIntegrationModels.FirstOrDefault(softphoneIntegrationModel => spIntegrationPart.Id == softphoneIntegrationModel.Id);

                if (foundModel != null)
                {
                    foundModel.AudioInputDevice = spIntegrationPart.AudioInputDevice;
                }
            }
            NotifyListenersAboutChange();
        }

        void OnAudioOutputDeviceChanged(ISoftphoneIntegrationPart spIntegrationPart)
        {
            Logger.Write("Audio output device changed for softphone integration " + spIntegrationPart.Name);
            lock (softphoneIntegrationModels)
            {
                var foundModel =
                    softphoneIntegrationModels.FirstOrDefault(softphoneIntegrationModel => spIntegrationPart.Id == softphoneIntegrationModel.Id);

                if (foundModel != null)
                {
                    foundModel.AudioOutputDevice = spIntegrationPart.AudioOutputDevice;
                }
            }
            NotifyListenersAboutChange();
        }

        void OnIsCallControlDeviceSupportedChanged(ISoftphoneIntegrationPart spIntegrationPart)
        {
            Logger.Write("IsCallControlDeviceSupported changed for softphone integration " + spIntegrationPart.Name);
            lock (softphoneIntegrationModels)
            {
                var foundModel =
                    softphoneIntegrationModels.FirstOrDefault(softphoneIntegrationModel => spIntegrationPart.Id == softphoneIntegrationModel.Id);

                if (foundModel != null)
                {
                    foundModel.SupportsCallControlDevice = spIntegrationPart.IsCallControlDeviceSupported;
                }
            }
            NotifyListenersAboutChange();
        }

        void OnIsAudioInputDeviceSupportedChanged(ISoftphoneIntegrationPart spIntegrationPart)
        {
            Logger.Write("IsAudioInputDeviceSupported changed for softphone integration " + spIntegrationPart.Name);
            lock (softphoneIntegrationModels)
            {
                var foundModel =
                    softphoneIntegrationModels.FirstOrDefault(softphoneIntegrationModel => spIntegrationPart.Id == softphoneIntegrationModel.Id);

                if (foundModel != null)
                {
                    foundModel.SupportsAudioInputDevice = spIntegrationPart.IsAudioInputDeviceSupported;
                }
            }
            NotifyListenersAboutChange();
        }

        void OnIsAudioOutputDeviceSupportedChanged(ISoftphoneIntegrationPart spIntegrationPart)
        {
            Logger.Write("IsAudioOutputDeviceSupported changed for softphone integration " + spIntegrationPart.Name);
            lock (softphoneIntegrationModels)
            {
                var foundModel =
                    softphoneIntegrationModels.FirstOrDefault(softphoneIntegrationModel => spIntegrationPart.Id == softphoneIntegrationModel.Id);

                if (foundModel != null)
                {
                    foundModel.SupportsAudioOutputDevice = spIntegrationPart.IsAudioOutputDeviceSupported;
                }
            }
            NotifyListenersAboutChange();
        }

        /// <summary>
        /// Called from Start's queued action. It starts each plug-in that qualifies and then
        /// replays every telephony device already attached, because devices connected before the
        /// scanner events were subscribed would otherwise never reach the plug-ins.
        /// </summary>
        void StartSoftphoneIntegrationsIfSoftphoneIsInstalled()
        {
            try
            {
                foreach (var softphoneIntegration in mefParts.SoftphoneIntegrationParts)
                {
                    StartSoftphoneIntegrationPart(softphoneIntegration);
                }

                foreach (var deviceInfo in deviceScanner.AttachedFenlarioHidDevices)
                {
                    DeviceAdded(deviceInfo);
                }

                // Listeners are notified once at the end of start-up, in addition to any
                // notifications the plug-ins trigger while starting.
                NotifyListenersAboutChange();
            }
            catch (Exception exception)
            {
                Logger.Write(exception, "Got an exception in SoftphoneIntegrationService.StartSoftphoneIntegrationsIfSoftphoneIsInstalled");
                errorReportingService.ReportError(exception, "Exception in SoftphoneIntegrationService.StartSoftphoneIntegrationsIfSoftphoneIsInstalled", true);
            }
        }

        /// <summary>
        /// A plug-in is skipped only when it is not installed and AllSoftphoneIntegrations is
        /// false. With AllSoftphoneIntegrations true, plug-ins for softphones that are not
        /// installed are also modelled and started.
        /// </summary>
        void StartSoftphoneIntegrationPart(ISoftphoneIntegrationPart softphoneIntegrationPart)
        {
            if (configuration.AllSoftphoneIntegrations == false
                && softphoneIntegrationPart.IsSoftphoneInstalled == false)
            {
                return;
            }

            lock (softphoneIntegrationModels)
            {
                var alreadyExists =
                    softphoneIntegrationModels.FirstOrDefault(softphoneIntegrationModel => (softphoneIntegrationPart.Id == softphoneIntegrationModel.Id));

                // At most one model exists per plug-in Id. If it already exists, no model is
                // added, but the plug-in is still started again below.
                if (alreadyExists == null)
                {
                    var softphoneSettings = softphoneIntegrationPart as ISoftphoneSettings;

                    var softphoneIntegrationModel = new SoftphoneIntegrationDataModel()
                    {
                        Name = softphoneIntegrationPart.Name,
                        SoftphoneName = softphoneIntegrationPart.SoftphoneName,
                        Id = softphoneIntegrationPart.Id,
                        State = SoftphoneIntegrationStateHelper.ConvertState(softphoneIntegrationPart.CurrentIntegrationState),
                        SupportsCallControlDevice = softphoneIntegrationPart.IsCallControlDeviceSupported,
                        CallControlDevice = softphoneIntegrationPart.CallControlDevice,
                        SupportsAudioInputDevice = softphoneIntegrationPart.IsAudioInputDeviceSupported,
                        AudioInputDevice = softphoneIntegrationPart.AudioInputDevice,
                        SupportsAudioOutputDevice = softphoneIntegrationPart.IsAudioOutputDeviceSupported,
                        AudioOutputDevice = softphoneIntegrationPart.AudioOutputDevice,
                        SoftphoneSettingGroups = softphoneSettings?.ToSoftphoneSettingGroups()
                    };

                    softphoneIntegrationModels.Add(softphoneIntegrationModel);
                }
            }

            Logger.Write($"Starting {softphoneIntegrationPart.SoftphoneName} softphone integration");
            softphoneIntegrationPart.Start();
            // Presence is set from the configuration alone here, without the device-count rule.
            // The rule is applied on the next OnConfigurationChanged call, which each replayed
            // device in DeviceAdded triggers.
            softphoneIntegrationPart.SetPresenceEnabled = configuration.GeneralSettings.EnablePresence;
        }

        /// <summary>
        /// The helper returns null for devices that are not telephony devices; those are ignored
        /// and do not change the count.
        /// </summary>
        void DeviceAdded(UsbHidDeviceInfo deviceinfo)
        {
            var telephonyDeviceUsbPaths = DeviceUsbPathHelper.TelephonyDeviceUsbPaths(deviceinfo);
            if (telephonyDeviceUsbPaths == null) return;

            telephonyDeviceCount++;
            // Re-evaluates presence with the new count, so attaching a second telephony device
            // turns presence off for non-Lync plug-ins.
            OnConfigurationChanged();

            foreach (var softphonePart in mefParts.SoftphoneIntegrationParts)
            {
                // Devices are forwarded only to installed plug-ins, even when
                // AllSoftphoneIntegrations has started others.
                if (softphonePart.IsSoftphoneInstalled)
                {
                    Logger.Write($"{softphonePart.SoftphoneName} softphone integration: Adding device {deviceinfo.Name}");
                    try
                    {
                        // Plug-ins that implement ISoftphoneAddRemoveExFeatureInterface receive
                        // the full device info; all others receive only the telephony USB paths
                        // worked out above.
                        var addRemoveExFeature = softphonePart as ISoftphoneAddRemoveExFeatureInterface;
                        if (addRemoveExFeature != null)
                        {
                            addRemoveExFeature.DeviceAdded(deviceinfo);
                        }
                        else
                        {
                            softphonePart.DeviceAdded(telephonyDeviceUsbPaths);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Write($"SoftphoneIntegrationService.DeviceAdded. Unable to add device. Exception = {e.Message}");
                        this.errorReportingService.ReportError(e, "Exception in SoftphoneIntegrationService.DeviceAdded", false);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors DeviceAdded. The count is kept from going below zero, which could otherwise
        /// happen for a removal whose arrival was not counted, such as one from before Start reset
        /// the count.
        /// </summary>
        void DeviceRemoved(UsbHidDeviceInfo deviceinfo)
        {
            var telephonyDeviceUsbPaths = DeviceUsbPathHelper.TelephonyDeviceUsbPaths(deviceinfo);
            if (telephonyDeviceUsbPaths == null) return;

            if (telephonyDeviceCount > 0)
                telephonyDeviceCount--;
            // With the lower count, presence can turn back on for non-Lync plug-ins once fewer
            // than two telephony devices remain.
            OnConfigurationChanged();

            foreach (var softphonePart in mefParts.SoftphoneIntegrationParts)
            {
                if (softphonePart.IsSoftphoneInstalled)
                {
                    Logger.Write($"{softphonePart.SoftphoneName} softphone integration: Removing device {deviceinfo.Name}");
                    try
                    {
                        var addRemoveExFeature = softphonePart as ISoftphoneAddRemoveExFeatureInterface;
                        if (addRemoveExFeature != null)
                        {
                            addRemoveExFeature.DeviceRemoved(deviceinfo);
                        }
                        else
                        {
                            softphonePart.DeviceRemoved(telephonyDeviceUsbPaths);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Write($"SoftphoneIntegrationService.DeviceRemoved. Unable to remove device. Exception = {e.Message}");
                        this.errorReportingService.ReportError(e, "Exception in SoftphoneIntegrationService.DeviceRemoved", false);
                    }
                }
            }
        }

        /// <summary>
        /// Answers a settings request by broadcasting cloned models through the mediator; the
        /// request bag's contents are not used.
        /// </summary>
        [MediatorMessageSink(nameof(RequestSoftphoneSettingsMessageBag))]
        private void RequestSoftphoneSettings(RequestSoftphoneSettingsMessageBag bag)
        {
            mediatorFacade.NotifyColleagues<ReportSoftphoneSettingsMessageBag>(nameof(ReportSoftphoneSettingsMessageBag), CreateReportSoftphoneSettingsMessageBag());

        }

        private ReportSoftphoneSettingsMessageBag CreateReportSoftphoneSettingsMessageBag()
        {
            return new ReportSoftphoneSettingsMessageBag()
            {
                SoftphoneIntegrationModels = GetClonedIntegrationDataModels()
            };
        }


        /// <summary>
        /// The new value is read once from the bag and then applied to each plug-in that exposes
        /// settings.
        /// </summary>
        [MediatorMessageSink(nameof(UpdateSoftphoneSettingsMessageBag))]
        private void UpdateSoftphoneSettings(UpdateSoftphoneSettingsMessageBag bag)
        {
            var value = bag.SoftphoneSetting.GetValue();

            foreach (var integration in this.mefParts.SoftphoneIntegrationParts)
            {
                var settings = integration as ISoftphoneSettings;
                if (settings != null)
                {
                    // The query yields a setting group once for each setting in it whose Id
                    // matches, so ChangeSetting runs once per match. A plug-in with no matching
                    // setting is not called, and an Id found twice in one plug-in leads to two
                    // identical calls.
                    foreach (var settingGroup in settings.Settings.SelectMany(settingGroup => settingGroup.Settings.Where(setting => setting.Id == bag.SoftphoneSetting.Id), (settingGroup, setting) => settingGroup))
                    {
                        settings.ChangeSetting(bag.SoftphoneSetting.Id, value);
                    }
                }
            }
        }

        /// <summary>
        /// Holds the shared models and is also the lock object for all access to them.
        /// </summary>
        private IList<SoftphoneIntegrationDataModel> softphoneIntegrationModels;
        private IUsbDeviceScanner deviceScanner;
        private IMEFParts mefParts;
        private IErrorReportingService errorReportingService;
        private IDevicePluginService devicePluginService;
        private IConfiguration configuration;
        /// <summary>
        /// Number of attached telephony devices, raised by DeviceAdded and lowered by
        /// DeviceRemoved; it feeds the presence rule in OnConfigurationChanged.
        /// </summary>
        private int telephonyDeviceCount;
        private readonly IWorkQueue workQueue;
        private IMediatorFacade mediatorFacade;
        /// <summary>
        /// Starts at -1 so that the first positive connected count in OnStateChanged always differs
        /// from it and is logged.
        /// </summary>
        private int lastSoftphoneIntegrationCountNumberTracked = -1;
    }
}
