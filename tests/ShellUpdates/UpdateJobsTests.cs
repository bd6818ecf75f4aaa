/*
 * Exercises the update jobs of the shared program model against a throwaway HTTP server on the
 * loopback address that the update-check settings already name. A test plugs or caches devices,
 * puts version files on the server and sends the user's requests over the program bus. It then
 * reads the bags the recorder saw, the values saved in Configuration, general settings and the
 * device cache, and the calls the program made on its recording environment. The checks run on the
 * program's work queue, so the helpers first wait for the server to log a request and then for a
 * no-op queued behind it. Dispose tears down the server and recorder and removes the cached device
 * that one test adds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FirmwareUpdateOtaFeatureInterface;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model;
using Shell.Domain.Model.Configuration.ConfigurationModels;
using Shell.Domain.Model.Configuration.Repository;
using Shell.Domain.Model.DevicePluginMergeService;
using Tests.DevicePlugins;
using Tests.Support;
using Xunit;

namespace Tests.ShellUpdates
{
    /// <summary>
    /// The Updates jobs through DomainService and CheckForUpdateService as ModelCollection joins
    /// them (the test run's ProgramModel), with the update-check settings pointing at an HTTP
    /// server that the test runs on 127.0.0.1, and the environment recording what the program
    /// opens.
    /// </summary>
    public class UpdateJobsTests : DevicePluginFixture, IDisposable
    {
        private const int Handset450 = 0x101B;

        private readonly ModelCollection model = ProgramModel.Model;
        /// <summary>
        /// xunit builds a new instance per test, so each test gets its own recorder and server,
        /// while model is the run-wide ProgramModel.
        /// </summary>
        private readonly BagRecorder recorder = new BagRecorder();
        private readonly UpdateServer server = new UpdateServer();

        public UpdateJobsTests()
        {
            RegisterPackScheme();
        }

        [Fact]
        public void A_users_check_stores_and_publishes_the_newer_application_and_firmware()
        {
            // A newly seen device sets off a check at once; the server has no files yet, so that
            // check finds nothing to offer.
            int id = this.PlugHandset("UP00000001");
            // Zero means waiting for the first application-file request this server has seen.
            this.WaitForApplicationCheck(0);
            this.server.Files["/versionInfo.xml"] = this.ApplicationVersionFile("99.0.0");
            this.server.Files["/firmwareinfo_Handset450.xml"] = this.FirmwareVersionFile("1.3.0");

            // Check returns the request count from before sending, so the wait is for a request
            // that only this check can make.
            this.WaitForApplicationCheck(this.Check());
            // The last published list reflects the latest check; index 0 holds the application's
            // own entry.
            var infos = this.recorder.All<UpdateProductUpdateInfosMessageBag>("UpdateProductUpdateInfosMessageBag").Last().ProductInfos;
            Assert.True(infos[0].IsApplicationUpdate && infos[0].IsUpdateAvailable);
            // The device's entry is matched by the data-model id that PlugHandset returned.
            Assert.True(infos.Single(i => i.Id == id).IsUpdateAvailable && infos.Single(i => i.Id == id).HasReleaseNote);
            Assert.Equal(new Version(99, 0, 0), this.model.Configuration.DirectUpdateInfo.LatestVersion);
            Assert.Equal(this.server.Url + "Setup.exe", ProgramModel.GeneralSettings.GetGeneralSetting("DirectDownloadUrl").Value);
            Assert.Equal("99.0.0", ProgramModel.GeneralSettings.GetGeneralSetting("DirectLatestVersion").Value);
            var cached = ProgramModel.CachedDevices.GetCachedDevice("UP00000001");
            Assert.True(cached.IsUpdateAvailable);
            Assert.Equal("1.3.0", cached.LatestFirmwareVersion);
            // The server logs path and query, so every target must end in a datehour query of
            // exactly ten digits.
            Assert.All(this.server.Requests, r => Assert.Matches(@"\?datehour=\d{10}$", r));
            Assert.Empty(this.recorder.All<ReportCheckForUpdatesErrorMessageBag>("ReportCheckForUpdatesErrorMessageBag"));

            // The device's release note is the one the firmware file names.
            ProgramModel.Send("RequestShowFirmwareReleaseNoteMessageBag", new RequestShowFirmwareReleaseNoteMessageBag { DeviceId = id });
            // The release-note URL comes from the firmware file, under the server's base URL.
            this.WaitForCall("OpenBrowser " + this.server.Url + "firmware-notes.html");
        }

        [Fact]
        public void A_firmware_file_missing_on_the_server_is_no_error_and_no_server_is_one()
        {
            // The application file is in place before plugging, so even the automatic check finds
            // version 1.0.0.
            this.server.Files["/versionInfo.xml"] = this.ApplicationVersionFile("1.0.0");
            int id = this.PlugHandset("UP00000002");

            // A newly seen device is checked at once; then the user's check.
            this.WaitForApplicationCheck(0);
            this.WaitForApplicationCheck(this.Check());
            Assert.False(this.model.Configuration.DirectUpdateInfo.IsUpdateAvailable);
            // Adapters are matched by hash code, the same number the data model uses as its id; a
            // 404 for the firmware file leaves the device with no update and raises no error bag.
            Assert.False(this.model.DevicePluginMergeService.DevicePlugins.ToList().Single(d => d.GetHashCode() == id).IsUpdateAvailable);
            Assert.Empty(this.recorder.All<ReportCheckForUpdatesErrorMessageBag>("ReportCheckForUpdatesErrorMessageBag"));

            // With the server gone, the user is told of both failed checks.
            this.server.Dispose();
            // Read before the failing check, so the last assert shows that a failed check still
            // advances LastCheckUtc.
            var lastCheck = this.model.Configuration.DirectUpdateInfo.LastCheckUtc;
            this.Check();
            // Each failed check reports its own error bag, told apart by title.
            var error = this.recorder.WaitFor<ReportCheckForUpdatesErrorMessageBag>("ReportCheckForUpdatesErrorMessageBag", e => e.Error.Title == "Unable to check for application update").Error;
            Assert.Equal("Failed to download version information. Try again later or check your Internet connection.", error.Description);
            this.recorder.WaitFor<ReportCheckForUpdatesErrorMessageBag>("ReportCheckForUpdatesErrorMessageBag", e => e.Error.Title == "Unable to check for new device firmware");
            Assert.True(this.model.Configuration.DirectUpdateInfo.LastCheckUtc > lastCheck);
        }

        [Fact]
        public void The_application_update_and_its_release_note_open_the_stored_urls()
        {
            // Stores the update info directly, so no server request is involved and both requests
            // must open the stored URLs.
            this.model.Configuration.SaveDirectUpdateInfo(new DirectUpdateInfoModel
            {
                IsUpdateAvailable = true,
                LatestVersion = new Version(99, 0, 0),
                DownloadUrl = new Uri(this.server.Url + "Setup.exe"),
                ReleaseNoteUrl = new Uri(this.server.Url + "notes.html"),
                LastCheckUtc = DateTime.UtcNow
            });
            ProgramModel.Send("RequestStartDirectUpdateProcedureMessageBag", new RequestStartDirectUpdateProcedureMessageBag());
            ProgramModel.Send("RequestShowDirectReleaseNoteMessageBag", new RequestShowDirectReleaseNoteMessageBag());
            // WaitForCall only checks that a call is present, so the two browser calls may come in
            // either order.
            this.WaitForCall("OpenBrowser " + this.server.Url + "Setup.exe");
            this.WaitForCall("OpenBrowser " + this.server.Url + "notes.html");

            // With no URL stored, each reports that the browser could not be started.
            this.model.Configuration.SaveDirectUpdateInfo(new DirectUpdateInfoModel { LastCheckUtc = DateTime.UtcNow });
            ProgramModel.Send("RequestStartDirectUpdateProcedureMessageBag", new RequestStartDirectUpdateProcedureMessageBag());
            ProgramModel.Send("RequestShowDirectReleaseNoteMessageBag", new RequestShowDirectReleaseNoteMessageBag());
            this.recorder.WaitFor<ReportStartDirectUpdateProcedureErrorMessageBag>("ReportStartDirectUpdateProcedureErrorMessageBag", e => e.Error.Title == "Unable to launch default web browser");
            this.recorder.WaitFor<ReportShowDirectReleaseNoteErrorMessageBag>("ReportShowDirectReleaseNoteErrorMessageBag", e => e.Error.Title == "Unable to launch default web browser");
        }

        [Fact]
        public void The_firmware_updater_is_launched_over_usb_or_bluetooth_or_the_user_is_told_to_connect_by_usb()
        {
            // Plugged over USB, the handset is updated through its device path.
            var device = this.Plug(Handset450, "UP00000003", HandsetValues());
            this.Launch(this.PlugHandset(device));
            this.WaitForCall("OpenFirmwareUpdater -usbDevicePath \"" + device.DevicePath + "\"");

            // No device part updates over the air: a headset connected through a dongle that
            // does stands in for one (with a device cache of its own, which nothing else reads).
            var headset = new DevicePluginAdapter("UP00000004", "Wireless headset", new global::Shell.Domain.Model.Configuration.Configuration(
                new global::Shell.Domain.Model.Configuration.ConfigurationManagerAccess(), new InMemoryGeneralSettingsAccess(), new InMemoryCachedDeviceAccess()));
            // With the OTA plug-in as its wireless context, the adapter is launched by serial
            // number, as the -sn call below shows.
            headset.AddContext(new OtaHeadset(), DevicePluginAdapter.ContextType.WirelessContext);
            // The list changes inside work on the program's queue, and OnWorkQueue returns only
            // after that work has run, so Launch below already finds the headset.
            this.OnWorkQueue(() => this.model.DevicePluginMergeService.DevicePlugins.Add(headset));
            try
            {
                // The headset's id is its adapter's hash code, as for devices the program adds
                // itself.
                this.Launch(headset.GetHashCode());
                this.WaitForCall("OpenFirmwareUpdater -sn \"UP00000004\"");
            }
            finally
            {
                // Removed in finally, so a failed assert does not leave a stray plug-in in the
                // shared model.
                this.OnWorkQueue(() => this.model.DevicePluginMergeService.DevicePlugins.Remove(headset));
            }

            // Known only from the device cache, a handset can be updated once it is on USB.
            ProgramModel.CachedDevices.Add(new CachedDevice("UP00000005", "Cached handset") { VendorId = 0x0B0E, ProductId = Handset450, FirmwareVersion = "1.0.0", SupportsFirmwareVersion = true });
            int offline = this.recorder.WaitFor<CreateOrUpdateDeviceDataModelMessageBag>("CreateOrUpdateDeviceDataModelMessageBag", b => b.DeviceDataModel.SerialNumber == "UP00000005").DeviceDataModel.Id;
            // Launches counted so far, so the final assert shows that the offline device started
            // no updater.
            int launches = this.Calls().Count(c => c.StartsWith("OpenFirmwareUpdater"));
            this.Launch(offline);
            var failed = this.recorder.WaitFor<ReportLaunchFwuFailedMessageBag>("ReportLaunchFwuFailedMessageBag", b => b.DeviceId == offline);
            Assert.True(failed.IsUsbUpdateSupported);
            Assert.EndsWith("HANDSET 450", failed.ProductName);
            // A no-op queued after the failure bag: any launch the request queued has run by the
            // time this returns.
            this.OnWorkQueue(() => { });
            Assert.Equal(launches, this.Calls().Count(c => c.StartsWith("OpenFirmwareUpdater")));
        }

        #region Helpers

        /// <summary>
        /// The installer and release-note URLs sit under the server's base URL ({1}), so the same
        /// test server serves them.
        /// </summary>
        private string ApplicationVersionFile(string version) => string.Format(
            "<versionInfo><productName>RalmeVex</productName><version>{0}</version><releaseDate>2026-01-15</releaseDate><installerUrl>{1}Setup.exe</installerUrl><releaseNotesUrl>{1}notes.html</releaseNotesUrl></versionInfo>",
            version, this.server.Url);

        /// <summary>
        /// The release-note URL here is the one the device's release-note request must open.
        /// </summary>
        private string FirmwareVersionFile(string version) => string.Format(
            "<firmwareVersionInfo><productName>HANDSET 450</productName><version>{0}</version><releaseDate>2026-01-15</releaseDate><downloadUrl>{1}handset450.dfu</downloadUrl><releaseNotesUrl>{1}firmware-notes.html</releaseNotesUrl></firmwareVersionInfo>",
            version, this.server.Url);

        private int PlugHandset(string serialNumber) => this.PlugHandset(this.Plug(Handset450, serialNumber, HandsetValues()));

        /// <summary>The device's id once the program knows its firmware version.</summary>
        private int PlugHandset(FenlarioHidDevice.SimulatedDevice device)
        {
            // The data model's id for this serial, which equals the hash code of the merge
            // service's adapter.
            int id = this.recorder.WaitFor<CreateOrUpdateDeviceDataModelMessageBag>("CreateOrUpdateDeviceDataModelMessageBag", b => b.DeviceDataModel.SerialNumber == device.SerialNumber).DeviceDataModel.Id;
            // Polls a copy of the adapter list until the adapter with that id reports a firmware
            // version.
            this.WaitUntil(() => this.model.DevicePluginMergeService.DevicePlugins.ToList().Any(d => d.GetHashCode() == id && d.FirmwareVersion != null));
            return id;
        }

        /// <summary>Sends the user's check; returns how often the application file was asked for before.</summary>
        private int Check()
        {
            // Counted before sending, so a caller can wait for a count greater than this.
            int before = this.server.Requests.Count(r => r.StartsWith("/versionInfo.xml"));
            ProgramModel.Send("RequestCheckForUpdatesMessageBag", new RequestCheckForUpdatesMessageBag());
            return before;
        }

        /// <summary>
        /// Waits until a check has asked for the application file, by when its firmware check is
        /// queued behind it, and then for the work queue to run both.
        /// </summary>
        private void WaitForApplicationCheck(int before)
        {
            // The count must rise strictly above before, e.g. before 1 needs a second request.
            this.WaitUntil(() => this.server.Requests.Count(r => r.StartsWith("/versionInfo.xml")) > before);
            // A no-op queued now runs after the check's firmware work that is already on the
            // queue.
            this.OnWorkQueue(() => { });
        }

        private void Launch(int id) => ProgramModel.Send("RequestLaunchAppMessageBag", new RequestLaunchAppMessageBag { Id = id, App = "Firmware Updater" });

        private void OnWorkQueue(Action action)
        {
            using (var done = new ManualResetEventSlim())
            {
                // The event is set only after the action, so a throwing action leaves it unset and
                // the assert fails after 15 seconds.
                this.model.WorkQueue.AddWork(() => { action(); done.Set(); });
                Assert.True(done.Wait(TimeSpan.FromSeconds(15)));
            }
        }

        private List<string> Calls()
        {
            // The environment's call list is locked while it is copied, so callers enumerate a
            // snapshot.
            lock (ProgramModel.Environment.Calls)
            {
                return ProgramModel.Environment.Calls.ToList();
            }
        }

        private void WaitForCall(string call) => this.WaitUntil(() => this.Calls().Contains(call));

        private void WaitUntil(Func<bool> condition)
        {
            // Polls every 20 ms and fails the assert after 15 seconds.
            for (var deadline = DateTime.UtcNow.AddSeconds(15); !condition(); Thread.Sleep(20))
            {
                Assert.True(DateTime.UtcNow < deadline, "Timed out");
            }
        }

        /// <summary>
        /// new hides the fixture's Dispose; because this class lists IDisposable itself, xunit's
        /// call through that interface lands here, and base.Dispose is called explicitly.
        /// </summary>
        public new void Dispose()
        {
            this.server.Dispose();
            this.recorder.Dispose();
            base.Dispose();
            // Deletes the entry that the firmware-updater test caches, so later tests on the
            // shared cache do not see it.
            ProgramModel.CachedDevices.DeleteCachedDevice("UP00000005");
        }

        /// <summary>
        /// An HTTP server at the address that the update-check settings name (127.0.0.1), that
        /// serves the files put in Files, answers 404 for others and logs each request's path and
        /// query. It stops on Dispose, or after a minute.
        /// </summary>
        private sealed class UpdateServer : IDisposable
        {
            public readonly ConcurrentDictionary<string, string> Files = new ConcurrentDictionary<string, string>();
            private readonly List<string> requests = new List<string>();
            private readonly TcpListener listener;
            private readonly Timer lifetime;

            public UpdateServer()
            {
                // One base URL serves both checks; the assert fails early if the application URL
                // is not versionInfo.xml under it.
                this.Url = ConfigurationManager.AppSettings["FirmwareUpdateCheckUrlPath"];
                Assert.Equal(this.Url + "versionInfo.xml", ConfigurationManager.AppSettings["ApplicationUpdateCheckUrl"]);
                this.listener = new TcpListener(IPAddress.Loopback, new Uri(this.Url).Port);
                this.listener.Start();
                // A background thread, so a server left running does not hold the test process
                // open.
                new Thread(this.Serve) { IsBackground = true }.Start();
                // One-shot: disposes the server a minute after start, and Timeout.Infinite turns
                // off repeats.
                this.lifetime = new Timer(_ => this.Dispose(), null, 60000, Timeout.Infinite);
            }

            public string Url { get; }

            public List<string> Requests
            {
                // Copied under the lock, since Serve appends from its own thread.
                get { lock (this.requests) { return this.requests.ToList(); } }
            }

            /// <summary>
            /// Answers one HTTP GET per connection (HTTP/1.1, "Connection: close").
            /// </summary>
            private void Serve()
            {
                // Stopping the listener makes AcceptTcpClient throw, and the filtered catch turns
                // that into the thread's exit; other exception types are not caught.
                try
                {
                    while (true)
                    {
                        using (var client = this.listener.AcceptTcpClient())
                        using (var stream = client.GetStream())
                        {
                            var reader = new StreamReader(stream, Encoding.ASCII);
                            // The second token of the request line is the target with its query,
                            // e.g. "/versionInfo.xml?datehour=...".
                            string target = reader.ReadLine().Split(' ')[1];
                            // Skips headers up to the blank line; a null at end of stream also
                            // ends the loop.
                            while (!string.IsNullOrEmpty(reader.ReadLine()))
                            {
                            }

                            lock (this.requests)
                            {
                                // Logged with its query, which the first test checks.
                                this.requests.Add(target);
                            }

                            string file;
                            // Looked up without the query, so any datehour value finds the same
                            // file.
                            bool found = this.Files.TryGetValue(target.Split('?')[0], out file);
                            // A missing file gives an empty body under status 404.
                            var body = Encoding.UTF8.GetBytes(file ?? "");
                            // Content-Length counts the bytes of the UTF-8 body, not its
                            // characters.
                            var head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0}\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n", found ? "200 OK" : "404 Not Found", body.Length));
                            stream.Write(head, 0, head.Length);
                            stream.Write(body, 0, body.Length);
                        }
                    }
                }
                catch (Exception exception) when (exception is SocketException || exception is IOException || exception is ObjectDisposedException || exception is InvalidOperationException)
                {
                }
            }

            public void Dispose()
            {
                this.lifetime?.Dispose();
                // Stopping the listener ends the pending accept in Serve.
                this.listener.Stop();
            }
        }

        /// <summary>A headset connected through a dongle that is updated over the air.</summary>
        private sealed class OtaHeadset : IDevicePlugin, IFirmwareUpdateOtaFeature
        {
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
            public event ChangedHandler<Exception, bool> ExceptionFromWorkerThread { add { } remove { } }
            /// <summary>
            /// A child-device identifier rather than a USB one, with no USB support and an active
            /// Bluetooth link below.
            /// </summary>
            public DeviceIdentifier Id { get; } = new ChildDeviceIdentifier { ChildDeviceSerialNumber = "UP00000004" };
            public string ProductName => "Wireless headset";
            public bool HasAudioName => false;
            public string AudioName => null;
            public Uri ThumbnailImageUri => null;
            public Uri FullSizeImageUri => null;
            public bool SupportsFirmwareVersion => true;
            public Version FirmwareVersion => new Version(1, 0, 0);
            public bool SupportsSerialNumber => true;
            public string SerialNumber => "UP00000004";
            public bool SupportsSoftphoneIntegration => false;
            public bool SupportsUsbConnection => false;
            public bool IsUsbConnected => false;
            public bool SupportsBluetoothConnection => true;
            public bool IsBluetoothConnected => true;
            public IDevicePluginSettings Settings => null;
            public bool IsBusy => false;
            public List<int> ProtectedParameterIds { set { } }
            public List<SoftphoneInfo> AvailableSoftphones { set { } }
            public Guid SoftphoneInFocus => Guid.Empty;
            public bool SupportsResetSettingsToDefaultValues => false;
            public bool SupportsFirmwareUpdateOtaCheckUrl => false;
            public Uri FirmwareUpdateOtaCheckUrl => null;
            public void UpdateSettingsFromDevice() { }
            public void SetSetting(Guid id, IBaseSettingValue newValue) { }
            public void ApplySettings() { }
            public bool HasUnsavedChanges() => false;
            public void Invoke(Guid id) { }
            public void ResetSettingsToDefaultValues() { }
            public void ResetDevicePassword() { }
            public void Dispose() { }
        }

        #endregion
    }
}
