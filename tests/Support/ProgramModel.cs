/*
 * Builds the program's domain model lazily the first time Model is read, wired to shared in-memory
 * settings and device stores and to an environment that records calls instead of acting on them.
 * Tests talk to the model through the mediator. Send pushes a bag under a key, and a BagRecorder,
 * registered while it lives, collects the bags sent back so a test can wait on them. Because the
 * stores, the environment and the model are static, every test in the run shares them and sees
 * what earlier tests left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Shell.Domain.Model;
using Shell.Domain.Model.Environment;
using Shell.Domain.Model.MEFParts;
using Shell.Technical_Services.Messaging;
using Xunit;

namespace Tests.Support
{
    /// <summary>
    /// The program's domain graph, built once per test run as ModelCollection builds it at
    /// start-up, over the part assemblies in the test folder, the scanners' stand-ins, in-memory
    /// stores in place of the database and an environment that records what leaves the program.
    /// </summary>
    public static class ProgramModel
    {
        public static readonly InMemoryGeneralSettingsAccess GeneralSettings = new InMemoryGeneralSettingsAccess();

        public static readonly InMemoryCachedDeviceAccess CachedDevices = new InMemoryCachedDeviceAccess();

        public static readonly RecordingEnvironment Environment = new RecordingEnvironment();

        /// <summary>
        /// Lazy runs this set-up once, on the first read of Model, and by default makes other
        /// threads reading it at the same time wait for that one result.
        /// </summary>
        private static readonly Lazy<ModelCollection> model = new Lazy<ModelCollection>(() =>
        {
            // WPF registers the pack scheme at start-up; the plug-ins' image URIs need it.
            if (!UriParser.IsKnownScheme("pack"))
            {
                UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
            }

            // No Skype client is installed on this machine: a value left by the softphone tests goes.
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Skype\Phone", true))
            {
                // The key is opened writable and is null when absent. Passing false makes
                // DeleteValue skip a missing value instead of throwing.
                key?.DeleteValue("SkypePath", false);
            }

            // The test run ends by unloading its application domain, which waits for the
            // domain's threads: the work queue's thread ends as the program's does, by Stop.
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => model.Value.WorkQueue.Stop();

            // The unload handler above reads model.Value only when the domain unloads, after this
            // factory has returned, so it does not re-enter the Lazy while it is still being
            // built.
            return new ModelCollection(
            GeneralSettings, CachedDevices, Environment, new MEFParts(AppDomain.CurrentDomain.BaseDirectory),
            new UsbDeviceScanner.UsbDeviceScanner(), new ChildDeviceScanner.ChildDeviceScanner());
        });

        public static ModelCollection Model => model.Value;

        /// <summary>
        /// Creates a MediatorFacade for each call and passes the key and bag straight to
        /// NotifyColleagues; nothing is kept between sends.
        /// </summary>
        public static void Send<T>(string key, T bag) => new MediatorFacade().NotifyColleagues(key, bag);
    }

    public class RecordingEnvironment : IEnvironment
    {
        /// <summary>
        /// Each call is stored as its name followed, where the method takes an argument, by a space
        /// and that argument. For example, OpenCallManager with product id 5 records
        /// "OpenCallManager 5".
        /// </summary>
        public readonly List<string> Calls = new List<string>();

        private void Record(string call)
        {
            lock (this.Calls)
            {
                this.Calls.Add(call);
            }
        }

        public void ExitApplication() => this.Record("ExitApplication");

        public void FastFail(string message) => this.Record("FastFail " + message);

        public void OpenLogFile() => this.Record("OpenLogFile");

        public void OpenCallManager(int productId) => this.Record("OpenCallManager " + productId);

        public void OpenFirmwareUpdater(string argument) => this.Record("OpenFirmwareUpdater " + argument);

        public void OpenSoundControlPanel() => this.Record("OpenSoundControlPanel");

        public void OpenBrowser(string url) => this.Record("OpenBrowser " + url);
    }

    /// <summary>
    /// A mediator colleague that keeps the bags sent under the keys it has sinks for.
    /// </summary>
    public class BagRecorder : IDisposable
    {
        /// <summary>
        /// Key and bag pairs in arrival order. The same list is the monitor that WaitFor sleeps on
        /// and Add pulses.
        /// </summary>
        private readonly List<KeyValuePair<string, object>> bags = new List<KeyValuePair<string, object>>();

        public BagRecorder()
        {
            // Registering in the constructor means bags sent before a recorder exists are never
            // seen. Dispose unregisters it.
            new MediatorFacade().Register(this);
        }

        [MediatorMessageSink("CreateOrUpdateDeviceDataModelMessageBag")]
        private void CreateOrUpdateDeviceDataModel(object bag) => this.Add("CreateOrUpdateDeviceDataModelMessageBag", bag);

        [MediatorMessageSink("DeleteDeviceDataModelMessageBag")]
        private void DeleteDeviceDataModel(object bag) => this.Add("DeleteDeviceDataModelMessageBag", bag);

        [MediatorMessageSink("ReportErrorsMessageBag")]
        private void ReportErrors(object bag) => this.Add("ReportErrorsMessageBag", bag);

        [MediatorMessageSink("ReportDiagnosticReportErrorMessageBag")]
        private void ReportDiagnosticReportError(object bag) => this.Add("ReportDiagnosticReportErrorMessageBag", bag);

        [MediatorMessageSink("UpdateProductUpdateInfosMessageBag")]
        private void UpdateProductUpdateInfos(object bag) => this.Add("UpdateProductUpdateInfosMessageBag", bag);

        [MediatorMessageSink("ReportCheckForUpdatesErrorMessageBag")]
        private void ReportCheckForUpdatesError(object bag) => this.Add("ReportCheckForUpdatesErrorMessageBag", bag);

        [MediatorMessageSink("ReportLaunchFwuFailedMessageBag")]
        private void ReportLaunchFwuFailed(object bag) => this.Add("ReportLaunchFwuFailedMessageBag", bag);

        [MediatorMessageSink("UpdateBleDongleInfoMessageBag")]
        private void UpdateBleDongleInfo(object bag) => this.Add("UpdateBleDongleInfoMessageBag", bag);

        [MediatorMessageSink("BluetoothDeviceScannerDeviceSearchResultMessageBag")]
        private void BluetoothDeviceScannerDeviceSearchResult(object bag) => this.Add("BluetoothDeviceScannerDeviceSearchResultMessageBag", bag);

        [MediatorMessageSink("ReportEndUserErrorMessageBag")]
        private void ReportEndUserError(object bag) => this.Add("ReportEndUserErrorMessageBag", bag);

        [MediatorMessageSink("ReportStartDirectUpdateProcedureErrorMessageBag")]
        private void ReportStartDirectUpdateProcedureError(object bag) => this.Add("ReportStartDirectUpdateProcedureErrorMessageBag", bag);

        [MediatorMessageSink("ReportShowDirectReleaseNoteErrorMessageBag")]
        private void ReportShowDirectReleaseNoteError(object bag) => this.Add("ReportShowDirectReleaseNoteErrorMessageBag", bag);

        [MediatorMessageSink("UpdateConfigurationMessageBag")]
        private void UpdateConfiguration(object bag) => this.Add("UpdateConfigurationMessageBag", bag);

        [MediatorMessageSink("UpdateNpsProductInfoMessageBag")]
        private void UpdateNpsProductInfo(object bag) => this.Add("UpdateNpsProductInfoMessageBag", bag);

        private void Add(string key, object bag)
        {
            lock (this.bags)
            {
                this.bags.Add(new KeyValuePair<string, object>(key, bag));
                // Wakes every waiting WaitFor call so each can rescan for its key and condition.
                Monitor.PulseAll(this.bags);
            }
        }

        public List<T> All<T>(string key)
        {
            lock (this.bags)
            {
                // Casts each bag to T, so asking for the wrong type throws InvalidCastException on
                // the first such bag.
                return this.bags.Where(b => b.Key == key).Select(b => (T)b.Value).ToList();
            }
        }

        /// <summary>
        /// Waits up to ten seconds for a bag under the key that fits the condition.
        /// </summary>
        public T WaitFor<T>(string key, Func<T, bool> condition = null)
        {
            // The deadline is fixed at entry, so wake-ups for other keys don't extend the ten
            // seconds.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            lock (this.bags)
            {
                while (true)
                {
                    // Rescans all bags from the start, so a bag that arrived before the call still
                    // counts and the earliest match wins. With no condition, that is simply the
                    // first bag under the key.
                    foreach (var bag in this.bags.Where(b => b.Key == key))
                    {
                        if (condition == null || condition((T)bag.Value))
                        {
                            return (T)bag.Value;
                        }
                    }

                    var left = deadline - DateTime.UtcNow;
                    // Checked before waiting, since Monitor.Wait rejects a negative timeout. A
                    // zero or negative remainder fails the test with the key in its message.
                    Assert.True(left > TimeSpan.Zero, "No " + key + " arrived");
                    // Wait gives up the lock so Add can run, and returns on a pulse or when the
                    // time left runs out, after which the loop scans again.
                    Monitor.Wait(this.bags, left);
                }
            }
        }

        public void Dispose()
        {
            new MediatorFacade().Unregister(this);
        }
    }
}
