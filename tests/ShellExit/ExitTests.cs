/*
 * Tests the exit path of DomainService with test doubles in place of its collaborators. SendExit
 * builds a fresh service on the caller's work queue and starts a thread that plays the UI thread:
 * it installs LoopContext, sends the exit request through the mediator and runs posted work until
 * RecordingParts signals that the program has left. RecordingParts records every call that reaches
 * the softphone stop, the environment and error reporting, under a lock. The tests compare that
 * record: an orderly stop ends in ExitApplication on the loop thread, while a stop that blocks or
 * throws ends in a critical error followed by FastFail. IdleServices satisfies the remaining
 * constructor dependencies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model.CheckForUpdateService;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.Configuration.ConfigurationModels;
using Shell.Domain.Model.DevicePluginMergeService;
using Shell.Domain.Model.DevicePluginService;
using Shell.Domain.Model.DomainService;
using Shell.Domain.Model.Environment;
using Shell.Domain.Model.ErrorReportingService;
using Shell.Domain.Model.SoftphoneIntegrationService;
using Shell.Domain.Synchronization;
using Shell.Technical_Services.Messaging;
using Xunit;

namespace Tests.ShellExit
{
    /// <summary>
    /// The exit path from RequestExitApplicationMessageBag, sent as MainViewViewModel sends it on
    /// the UI thread, through a DomainService of the test's own (the shared model's work queue
    /// keeps running).
    /// </summary>
    public class ExitTests
    {
        /// <summary>
        /// Returns a snapshot of the recorded calls in order, once the loop thread has finished.
        /// </summary>
        private static List<string> SendExit(WorkQueue queue, Action<Action<string>> stopSoftphones)
        {
            var parts = new RecordingParts(stopSoftphones);
            var idle = new IdleServices();
            var mediator = new MediatorFacade();
            // IdleServices fills the update, merge-service and configuration roles and
            // RecordingParts the softphone, environment and error-reporting roles; one constructor
            // argument is passed as null.
            var service = new DomainService(queue, mediator, idle, parts, null, idle, idle, parts, parts);
            var context = new LoopContext();
            // The thread stands in for the UI thread: LoopContext is its synchronization context
            // and LoopThread lets ExitApplication record whether it ran here.
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(context);
                parts.LoopThread = Thread.CurrentThread;
                mediator.NotifyColleagues("RequestExitApplicationMessageBag", new RequestExitApplicationMessageBag());
                // Runs posted work on this thread until ExitApplication or FastFail sets Left, or
                // until 20 seconds pass with nothing posted.
                context.RunUntil(parts.Left);
            });
            try
            {
                thread.Start();
                // Join blocks until RunUntil returns, so every call made on the loop thread is
                // recorded before the snapshot.
                thread.Join();
            }
            finally
            {
                // Removes the service's mediator registration even when the thread or the
                // assertions fail.
                mediator.Unregister(service);
            }

            // Calls may also be written from work-queue threads, so the snapshot takes the same
            // lock Record uses.
            lock (parts.Calls)
            {
                return new List<string>(parts.Calls);
            }
        }

        [Fact]
        public void ExitStopsTheSoftphonePartsThenTheWorkQueueThenLeavesOnTheUiThread()
        {
            var queue = new WorkQueue();
            // The queue has to be running, or the stop work queued below would never run.
            queue.Start();

            // The softphone service only queues its stop work; stopping the queue lets it finish.
            var calls = SendExit(queue, record =>
            {
                record("softphones stop");
                queue.AddWork(() =>
                {
                    Thread.Sleep(300);
                    record("queued stop work");
                });
            });

            // Exact order: ExitApplication must come after the queued work and be recorded as
            // running on the loop thread.
            Assert.Equal(new[] { "softphones stop", "queued stop work", "ExitApplication on the UI thread" }, calls);
        }

        [Fact]
        public void AStopThatHangsEndsInFastFailAfterFifteenSeconds()
        {
            using (var hang = new ManualResetEventSlim())
            {
                try
                {
                    // Stop blocks on an event nobody sets during the call, and the queue is never
                    // started. The exit is expected to report a timeout and fail fast instead of
                    // reaching ExitApplication.
                    var calls = SendExit(new WorkQueue(), record => hang.Wait());

                    Assert.Equal(new[]
                    {
                        "critical error Timeout during shutdown",
                        "FastFail RalmeVex: The Direct state is damaged beyond repair (Timeout during shutdown)"
                    }, calls);
                }
                finally
                {
                    // Releases the still-blocked Stop call so its thread does not outlive the
                    // test.
                    hang.Set();
                }
            }
        }

        [Fact]
        public void AStopThatThrowsEndsInFastFail()
        {
            // The recorded message is not "stuck", so what reaches ReportError is another
            // exception carrying the text "Exception during Wait".
            var calls = SendExit(new WorkQueue(), record => { throw new InvalidOperationException("stuck"); });

            Assert.Equal(new[]
            {
                "critical error Exception during Wait",
                "FastFail RalmeVex: The Direct state is damaged beyond repair (Exception during Wait)"
            }, calls);
        }

        /// <summary>
        /// A UI thread's context: what is posted to it runs in order on the thread that runs it.
        /// </summary>
        private class LoopContext : SynchronizationContext
        {
            /// <summary>
            /// An unbounded queue that Post may fill from any thread while RunUntil takes from it
            /// on the loop thread.
            /// </summary>
            private readonly BlockingCollection<Action> posted = new BlockingCollection<Action>();

            /// <summary>
            /// Only Post is overridden; Send keeps the base behaviour of running the callback at
            /// once on the caller's thread.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => this.posted.Add(() => d(state));

            public void RunUntil(ManualResetEventSlim done)
            {
                Action work;
                // done is checked before each take, so work still queued when Left is set is never
                // run. TryTake returning false after 20 idle seconds also ends the loop, which
                // keeps a silent exit path from hanging the test.
                while (!done.IsSet && this.posted.TryTake(out work, TimeSpan.FromSeconds(20)))
                {
                    work();
                }
            }
        }

        /// <summary>
        /// The softphone parts, the environment and the error reporting, recording what reaches them.
        /// </summary>
        private class RecordingParts : ISoftphoneIntegrationService, IEnvironment, IErrorReportingService
        {
            /// <summary>
            /// The list is also the lock object for Record and for SendExit's snapshot.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Set by both ways of leaving, ExitApplication and FastFail, so RunUntil stops after
            /// either one.
            /// </summary>
            public readonly ManualResetEventSlim Left = new ManualResetEventSlim();
            /// <summary>
            /// Written by the loop thread before it sends the exit request, and read only by
            /// ExitApplication.
            /// </summary>
            public Thread LoopThread;
            private readonly Action<Action<string>> stop;

            public RecordingParts(Action<Action<string>> stop)
            {
                this.stop = stop;
            }

            private void Record(string call)
            {
                lock (this.Calls)
                {
                    this.Calls.Add(call);
                }
            }

            /// <summary>
            /// Each test decides what stopping does and gets Record so it can add its own entries
            /// to the same ordered list.
            /// </summary>
            public void Stop() => this.stop(this.Record);

            public void ExitApplication()
            {
                this.Record(Thread.CurrentThread == this.LoopThread ? "ExitApplication on the UI thread" : "ExitApplication on another thread");
                this.Left.Set();
            }

            public void FastFail(string message)
            {
                this.Record("FastFail " + message);
                this.Left.Set();
            }

            /// <summary>
            /// Only the message and whether the error is critical are recorded; the description is
            /// ignored.
            /// </summary>
            public void ReportError(Exception ex, string description, bool critical = true) => this.Record((critical ? "critical error " : "error ") + ex.Message);

            /// <summary>
            /// Empty accessors accept and drop subscriptions, so wiring the service up does not
            /// fail.
            /// </summary>
            public event SoftphoneIntegrationChangedHandler SoftphoneIntegrationChanged { add { } remove { } }
            /// <summary>
            /// Members outside the exit path throw NotSupportedException, so an unexpected call
            /// shows up as an exception rather than quietly returning a default.
            /// </summary>
            public IEnumerable<SoftphoneIntegrationDataModel> GetClonedIntegrationDataModels() => throw new NotSupportedException();
            public void Start() => throw new NotSupportedException();
            public void SoftphoneInFocus(Guid id) => throw new NotSupportedException();
            public void OpenLogFile() => throw new NotSupportedException();
            public void OpenCallManager(int productId) => throw new NotSupportedException();
            public void OpenFirmwareUpdater(string argument) => throw new NotSupportedException();
            public void OpenSoundControlPanel() => throw new NotSupportedException();
            public void OpenBrowser(string url) => throw new NotSupportedException();
        }

        /// <summary>
        /// The services DomainService subscribes to, which the exit path does not use.
        /// </summary>
        private class IdleServices : IDevicePluginMergeService, ICheckForUpdateService, IConfiguration
        {
            /// <summary>
            /// All events here drop their handlers, so none of these services ever raises anything
            /// at DomainService.
            /// </summary>
            public event global::Shell.Domain.Model.DevicePluginMergeService.DevicePluginHandler VirginDevicePluginAdded { add { } remove { } }
            public event global::Shell.Domain.Model.DevicePluginMergeService.DevicePluginHandler DevicePluginAdded { add { } remove { } }
            public event global::Shell.Domain.Model.DevicePluginMergeService.DevicePluginHandler DevicePluginRemoved { add { } remove { } }
            public event global::Shell.Domain.Model.DevicePluginMergeService.DevicePluginHandler DevicePluginUpdated { add { } remove { } }
            public event CheckForApplicationUpdatesHandler CheckForApplicationUpdatesComplete { add { } remove { } }
            public event CheckForDeviceFirmwareUpdatesHandler CheckForDeviceFirmwareUpdatesComplete { add { } remove { } }
            public event CheckForUpdatesTimerHandler CheckForUpdatesTimerExpired { add { } remove { } }
            public event ConfigurationChangedHandler ConfigurationChanged { add { } remove { } }
            public event CachedDeviceChangedHandler CachedDeviceAdded { add { } remove { } }
            public event CachedDeviceChangedHandler CachedDeviceDeleted { add { } remove { } }
            public event CachedDeviceChangedHandler CachedDeviceUpdated { add { } remove { } }
            public event DirectUpdateInfoChangedHandler DirectUpdateInfoChanged { add { } remove { } }

            /// <summary>
            /// As in RecordingParts, every member here throws if the exit path touches it.
            /// </summary>
            public IList<IDevicePluginAdapter> DevicePlugins => throw new NotSupportedException();
            public void Initialize() => throw new NotSupportedException();
            public string GetFreeDeviceSerialNumber(string productName) => throw new NotSupportedException();
            public void Start() => throw new NotSupportedException();
            public void Stop() => throw new NotSupportedException();
            public void CheckForApplicationUpdates(bool userInitiated, IDevicePluginService devicePluginService) => throw new NotSupportedException();
            public void CheckForDeviceFirmwareUpdates(bool userInitiated, IDevicePluginService devicePluginService, IDevicePluginMergeService devicePluginMergeService) => throw new NotSupportedException();
            public string ProductName => throw new NotSupportedException();
            public Version ProductVersion => throw new NotSupportedException();
            public bool Visible => throw new NotSupportedException();
            public bool XpressDeployed => throw new NotSupportedException();
            public bool ShowExceptions => throw new NotSupportedException();
            public bool EnableProductRegistrationForm => throw new NotSupportedException();
            public Guid PreferredSoftphoneId => throw new NotSupportedException();
            public bool EnableResetDevicePassword => throw new NotSupportedException();
            public bool AllSoftphoneIntegrations => throw new NotSupportedException();
            public TimeSpan UpdateCheckInterval => throw new NotSupportedException();
            public GeneralSettingsModel GeneralSettings => throw new NotSupportedException();
            public DirectUpdateInfoModel DirectUpdateInfo => throw new NotSupportedException();
            public void SaveGeneralSettings(GeneralSettingsModel model) => throw new NotSupportedException();
            public GeneralSettingsModel LoadGeneralSettings() => throw new NotSupportedException();
            public void SaveDirectUpdateInfo(DirectUpdateInfoModel updateInfo) => throw new NotSupportedException();
            public void AddCachedDevice(CachedDeviceModel model) => throw new NotSupportedException();
            public void UpdateCachedDevice(CachedDeviceModel model) => throw new NotSupportedException();
            public void DeleteCachedDevice(CachedDeviceModel model) => throw new NotSupportedException();
            public IList<CachedDeviceModel> GetAllCachedDeviceModels() => throw new NotSupportedException();
        }
    }
}
