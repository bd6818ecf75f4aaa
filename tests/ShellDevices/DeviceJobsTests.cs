/*
 * Exercises device requests end to end. A Colleague registered with the mediator records the
 * device-model, delete, progress and error bags. Each test plugs a simulated device, waits for its
 * published model, sends requests with ProgramModel.Send, and checks the bags and the values the
 * simulated device holds. Settle and Clear drop earlier bags so later waits match only what
 * follows a request. DrainWorkQueue queues a marker on the model's work queue and waits for it,
 * relying on in-order execution; each test's temp XML path is deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using FenlarioHidDevice;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model;
using Shell.Domain.Model.Configuration.Repository;
using Shell.Domain.Model.DomainService;
using Shell.Domain.Types.DeviceSettings;
using Shell.Technical_Services.Messaging;
using Tests.DevicePlugins;
using Tests.Support;
using UsbHidDevice;
using Xunit;
using ContextType = Shell.Domain.Model.DevicePluginMergeService.DevicePluginAdapter.ContextType;

namespace Tests.ShellDevices
{
    /// <summary>
    /// The device jobs through the program's services as ModelCollection joins them (the test
    /// run's ProgramModel: the real device parts, the USB scanner stand-in, the device cache and
    /// the general settings in memory in place of the database). Each test has its own device.
    /// </summary>
    public class DeviceJobsTests : DevicePluginFixture, IDisposable
    {
        private const int Handset450 = 0x101B;
        private const int Biz2400II = 9296;
        /// <summary>
        /// Shared by every poll in this class, including the Colleague's waits and the queue
        /// drains.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        private readonly ModelCollection model = ProgramModel.Model;
        private readonly InMemoryCachedDeviceAccess cache = ProgramModel.CachedDevices;
        private readonly Colleague colleague = new Colleague();
        /// <summary>
        /// A fresh GUID per test instance keeps the saved settings files of different tests apart.
        /// </summary>
        private readonly string file = Path.Combine(Path.GetTempPath(), "ShellDevices-" + Guid.NewGuid().ToString("N") + ".xml");

        public DeviceJobsTests()
        {
            RegisterPackScheme();
        }

        [Fact]
        public void A_plugged_handset_is_published_with_its_identity_battery_and_settings()
        {
            this.Plug(Handset450, "DJ00000001", HandsetValues());

            // Published at once, then again with the settings read from the device.
            var model = this.colleague.WaitForModel(m => m.SerialNumber == "DJ00000001" && m.SettingsGroup.Count == 3 && ((ListSetting)Setting(m, "Tone setting")).Value == "Bass");
            Assert.EndsWith("HANDSET 450", model.Name);
            Assert.Equal("1.2.3", model.FirmwareVersion);
            Assert.True(model.IsUsbConnected);
            Assert.Equal(80, model.BatteryStatus.PercentageLevel);
            Assert.Equal(new[] { "Handset", "Softphone (PC)", "Product Information" }, model.SettingsGroup.Select(g => g.Name));

            // The device joins the device cache, which makes it known offline.
            Assert.Equal("1.2.3", this.cache.GetCachedDevice("DJ00000001").FirmwareVersion);
        }

        [Fact]
        public void Settings_are_read_changed_and_written_with_progress_up_to_closing_the_dialog()
        {
            var device = this.Plug(Handset450, "DJ00000002", HandsetValues());
            int id = this.WaitForDevice("DJ00000002").Id;
            // Settle clears what was published during start-up, so the read below is matched only
            // by models that follow it.
            this.Settle("DJ00000002");

            this.Send("RequestSettingReadMessageBag", new RequestSettingReadMessageBag { Id = id, ReportEndUserError = true });
            // The first model after the request shows every setting disabled while the read runs;
            // the next wait needs the tone setting enabled again.
            var reading = this.colleague.WaitForModel(m => m.Id == id);
            Assert.All(reading.SettingsGroup.SelectMany(g => g.Settings), s => Assert.False(s.Enabled));
            var read = this.colleague.WaitForModel(m => m.Id == id && Setting(m, "Tone setting").Enabled);

            var tone = (ListSetting)Setting(read, "Tone setting");
            // The value is changed on the local copy and sent as the new value for that setting
            // id.
            tone.Value = "Treble";
            this.Send(RequestSettingChangeMessageBag.MessageKey, new RequestSettingChangeMessageBag { Id = id, SettingId = tone.Id, Value = tone });
            this.colleague.WaitForModel(m => m.Id == id && m.HasUnsavedChanges);
            // Changing a setting only marks unsaved changes; the simulated device still holds its
            // earlier value.
            Assert.Equal("1", device.Values[5009]);

            this.Send("RequestSettingWriteMessageBag", new RequestSettingWriteMessageBag { Id = id });
            this.colleague.WaitFor<ReportApplyProgressMessageBag>(p => p.CloseDialog);
            Assert.Equal("2", device.Values[5009]);
            // Range(0, 21) times 5 gives the 21 steps 0, 5, …, 100. Skip(1) drops the first
            // non-closing progress bag, which this assertion leaves unchecked.
            Assert.Equal(Enumerable.Range(0, 21).Select(i => i * 5), this.colleague.Received<ReportApplyProgressMessageBag>().Where(p => !p.CloseDialog).Select(p => p.Progress).Skip(1));
            Assert.Empty(this.colleague.Received<ReportEndUserErrorMessageBag>());

            // With nothing left to apply, a write is an error.
            this.Send("RequestSettingWriteMessageBag", new RequestSettingWriteMessageBag { Id = id });
            Assert.Equal("Unable to apply changes", this.colleague.WaitFor<ReportEndUserErrorMessageBag>(e => e.Id == id).Error.Title);

            // A read that fails is an error, and the next model shows the settings enabled again.
            device.Values.Remove(5009);
            this.colleague.Clear();
            this.Send("RequestSettingReadMessageBag", new RequestSettingReadMessageBag { Id = id, ReportEndUserError = true });
            Assert.Equal("Unable to detect device settings", this.colleague.WaitFor<ReportEndUserErrorMessageBag>(e => e.Id == id).Error.Title);
            // An invoke on the tone setting makes the model publish again, and the wait needs the
            // setting enabled.
            this.Send(RequestSettingInvokeMessageBag.MessageKey, new RequestSettingInvokeMessageBag { Id = id, SettingId = tone.Id });
            this.colleague.WaitForModel(m => m.Id == id && Setting(m, "Tone setting").Enabled);
        }

        [Fact]
        public void An_Evolve_75e_apply_closes_the_progress_dialog_once()
        {
            // The simulated device is built and plugged directly rather than through the fixture's
            // Plug helper, with its own product id.
            var simulation = new Evolve75eSimulation(1);
            simulation.Values[0x10] = new byte[] { 1 };
            SimulatedDevices.Plug(simulation.Attach(new SimulatedDevice { DevicePath = this.DevicePath(0x246D), VendorId = 0x0B0E, ProductId = 0x246D, ProductName = "Simulated 75e", FirmwareVersion = "1.0.0", SerialNumber = "DJ00000075" }));
            var read = this.colleague.WaitForModel(m => m.SerialNumber == "DJ00000075" && m.SettingsGroup.SelectMany(g => g.Settings).Any(s => s.Name == "Busylight" && s.Enabled));
            // Settle clears start-up bags so the progress counts below cover only this apply.
            this.Settle("DJ00000075");
            var busylight = (BoolSetting)Setting(read, "Busylight");
            busylight.Value = false;
            this.Send(RequestSettingChangeMessageBag.MessageKey, new RequestSettingChangeMessageBag { Id = read.Id, SettingId = busylight.Id, Value = busylight });
            this.colleague.WaitForModel(m => m.Id == read.Id && m.HasUnsavedChanges);

            this.Send("RequestSettingWriteMessageBag", new RequestSettingWriteMessageBag { Id = read.Id });
            // The program opens the dialog; the plug-in's one 100 % closes it, and the quick
            // apply is padded once by 21 steps and a close.
            this.WaitUntil(() => this.colleague.Received<ReportApplyProgressMessageBag>().Count(p => p.CloseDialog) == 2);
            // Lets work still on the queue run before counting, so a late third close would be
            // seen.
            this.DrainWorkQueue();

            var progress = this.colleague.Received<ReportApplyProgressMessageBag>();
            Assert.Equal(2, progress.Count(p => p.CloseDialog));
            // Expects 22 values: the program's opening 0, then 0, 5, …, 100 from the padding.
            Assert.Equal(new[] { 0 }.Concat(Enumerable.Range(0, 21).Select(i => i * 5)), progress.Where(p => !p.CloseDialog).Select(p => p.Progress));
            // The write reaches the simulation's value, which was set to 1 before plugging.
            Assert.Equal(new byte[] { 0 }, simulation.Values[0x10]);
        }

        [Fact]
        public void An_invoke_reaches_the_plugin_and_a_reset_restores_the_defaults()
        {
            var device = this.Plug(Handset450, "DJ00000003", HandsetValues());
            var model = this.WaitForDevice("DJ00000003");
            this.Settle("DJ00000003");

            // The plug-in announces its settings after an invoke, and the model is published again.
            this.Send(RequestSettingInvokeMessageBag.MessageKey, new RequestSettingInvokeMessageBag { Id = model.Id, SettingId = Setting(model, "Tone setting").Id });
            // Any model for this Id after the invoke counts, since Settle cleared the earlier
            // ones.
            this.colleague.WaitForModel(m => m.Id == model.Id);

            this.Send("RequestSettingsResetMessageBag", new RequestSettingsResetMessageBag { Id = model.Id });
            // The reset is done once a progress bag closes the dialog; the values and the command
            // it wrote are then on the simulated device.
            this.colleague.WaitFor<ReportApplyProgressMessageBag>(p => p.CloseDialog);
            Assert.Equal("False", device.Values[10004]);
            Assert.Equal("1", device.Values[5048]);
            Assert.Contains(5029, device.ReceivedCommands);
            Assert.Empty(this.colleague.Received<ReportEndUserErrorMessageBag>());
        }

        [Fact]
        public void A_saved_settings_file_loads_back_and_an_incompatible_one_is_refused()
        {
            var device = this.Plug(Handset450, "DJ00000004", HandsetValues());
            int id = this.WaitForDevice("DJ00000004").Id;

            this.Send("RequestSaveSettingsConfigurationMessageBag", new RequestSaveSettingsConfigurationMessageBag { Id = id, FileName = this.file });
            // WaitForFile polls because the send does not wait for the save; it returns once the
            // file parses.
            var saved = this.WaitForFile();
            // The setting element is found by its description attribute; Single fails if there is
            // none or more than one.
            var toneEntry = saved.Descendants("setting").Single(s => (string)s.Attribute("description") == "Tone setting");
            Assert.Equal("Bass", (string)toneEntry.Attribute("value"));

            toneEntry.SetAttributeValue("value", "Treble");
            saved.Save(this.file);
            this.colleague.Clear();
            this.Send("RequestLoadSettingsConfigurationMessageBag", new RequestLoadSettingsConfigurationMessageBag { Id = id, FileName = this.file });
            var loaded = this.colleague.WaitForModel(m => m.Id == id && ((ListSetting)Setting(m, "Tone setting")).Value == "Treble");
            // A loaded value counts as an unsaved change and is not yet written to the device.
            Assert.True(loaded.HasUnsavedChanges);

            toneEntry.SetAttributeValue("value", "Loud");
            saved.Save(this.file);
            this.Send("RequestLoadSettingsConfigurationMessageBag", new RequestLoadSettingsConfigurationMessageBag { Id = id, FileName = this.file });
            Assert.Equal("No compatible settings in file", this.colleague.WaitFor<ReportEndUserErrorMessageBag>(e => e.Id == id).Error.Title);
            // Neither load wrote to the device: its value is still the one it had when plugged.
            Assert.Equal("1", device.Values[5009]);
        }

        [Fact]
        public void An_unplugged_device_stays_offline_until_it_is_removed()
        {
            var device = this.Plug(Handset450, "DJ00000005", HandsetValues());
            int id = this.WaitForDevice("DJ00000005").Id;
            this.Settle("DJ00000005");

            SimulatedDevices.Unplug(device.DevicePath);
            // Unplugging keeps the model with the same Id, now offline.
            var offline = this.colleague.WaitForModel(m => m.Id == id && m.IsOffline);
            Assert.Equal("DJ00000005", offline.SerialNumber);

            // Plugged in again, it is the same device.
            this.colleague.Clear();
            SimulatedDevices.Plug(device);
            // Plugging the same device again republishes the same Id.
            this.colleague.WaitForModel(m => m.Id == id && m.IsUsbConnected);
            this.Settle("DJ00000005");
            SimulatedDevices.Unplug(device.DevicePath);
            this.colleague.WaitForModel(m => m.Id == id && m.IsOffline);

            // Deleting an offline device publishes a delete bag and removes it from the cache and
            // from the merge service's plugins.
            this.Send("RequestDeviceDataModelDeleteMessageBag", new RequestDeviceDataModelDeleteMessageBag { Id = id });
            this.colleague.WaitFor<DeleteDeviceDataModelMessageBag>(d => d.Id == id);
            Assert.Null(this.cache.GetCachedDevice("DJ00000005"));
            // ToList takes a snapshot before the search; the model Id is compared with each
            // plugin's hash code.
            Assert.DoesNotContain(this.model.DevicePluginMergeService.DevicePlugins.ToList(), d => d.GetHashCode() == id);
        }

        [Fact]
        public void Removing_all_offline_devices_keeps_the_connected_ones()
        {
            // A device known only from the cache, added before anything is plugged, is published
            // offline with the cached firmware version.
            this.cache.Add(new CachedDevice("DJ00000096", "Cached handset") { VendorId = 0x0B0E, ProductId = Handset450, FirmwareVersion = "1.0.0", SupportsFirmwareVersion = true });
            this.Plug(Handset450, "DJ00000006", HandsetValues());
            // WaitForDevice accepts this model because it is offline, though it has no settings
            // groups.
            var offline = this.WaitForDevice("DJ00000096");
            Assert.True(offline.IsOffline);
            Assert.Equal("1.0.0", offline.FirmwareVersion);
            this.WaitForDevice("DJ00000006");

            this.Send("RequestRemoveAllOfflineDevicesMessageBag", new RequestRemoveAllOfflineDevicesMessageBag());
            // Only the offline device is deleted; the plugged one stays in the cache and in the
            // plugin list.
            this.colleague.WaitFor<DeleteDeviceDataModelMessageBag>(d => d.Id == offline.Id);
            Assert.Null(this.cache.GetCachedDevice("DJ00000096"));
            Assert.NotNull(this.cache.GetCachedDevice("DJ00000006"));
            Assert.Contains(this.model.DevicePluginMergeService.DevicePlugins.ToList(), d => d.SerialNumber == "DJ00000006");
        }

        [Fact]
        public void The_communication_link_toggles_on_the_handset()
        {
            var device = this.Plug(Handset450, "DJ00000007", HandsetValues());
            var model = this.WaitForDevice("DJ00000007");
            Assert.True(model.SupportsCommunicationLink);
            // The handset supports the link and starts with it off.
            Assert.False(model.CommunicationLink);

            this.Send("RequestSetCommunicationlinkMessageBag", new RequestSetCommunicationlinkMessageBag { Id = model.Id, Communicationlink = true });
            // The value appears only after the request is handled, so the test polls for its key.
            this.WaitUntil(() => device.Values.ContainsKey(109));
            Assert.Equal("True", device.Values[109]);
        }

        [Fact]
        public void A_password_reset_clears_the_password_of_a_base()
        {
            // The base starts with 32 'F' characters under one value, and the reset must replace
            // them with 32 zeros.
            var device = this.Plug(Biz2400II, "DJ0000000008", new Dictionary<int, string> { { 4, "Base audio" }, { 5016, new string('F', 32) }, { 5099, Text("Phone A") + "00" } });
            var model = this.WaitForDevice("DJ0000000008");

            this.Send("RequestResetPasswordMessageBag", new RequestResetPasswordMessageBag { Id = model.Id });
            this.WaitUntil(() => device.Values[5016] == new string('0', 32));
        }

        #region Helpers

        private static IBaseSetting Setting(DeviceDataModel model, string name)
        {
            // Single throws if the model has no setting of that name or more than one, failing the
            // test.
            return model.SettingsGroup.SelectMany(g => g.Settings).Single(s => s.Name == name);
        }

        private DeviceDataModel WaitForDevice(string serialNumber)
        {
            // A model counts once it has settings groups or is offline, which covers devices known
            // only from the cache.
            return this.colleague.WaitForModel(m => m.SerialNumber == serialNumber && (m.SettingsGroup.Count > 0 || m.IsOffline));
        }

        /// <summary>
        /// Waits until the device cache has given the device its offline context and the work
        /// that followed is done, then forgets what was published so far.
        /// </summary>
        private void Settle(string serialNumber)
        {
            // ToList copies the plugin list before it is searched on the test thread.
            this.WaitUntil(() => this.model.DevicePluginMergeService.DevicePlugins.ToList().Any(d => d.SerialNumber == serialNumber && d.HasContext(ContextType.OfflineContext)));
            // A second drain also waits for work that the first drained items queued in turn,
            // since such work lands behind the first marker.
            for (int i = 0; i < 2; i++)
            {
                this.DrainWorkQueue();
            }

            this.colleague.Clear();
        }

        /// <summary>Waits until the work queued so far is done.</summary>
        private void DrainWorkQueue()
        {
            using (var done = new ManualResetEventSlim())
            {
                // The marker runs after everything queued before it, because the queue runs items
                // in order on one thread.
                this.model.WorkQueue.AddWork(done.Set);
                // Fails the test if the marker has not run within Timeout.
                Assert.True(done.Wait(Timeout));
            }
        }

        private void Send<T>(string key, T bag)
        {
            ProgramModel.Send(key, bag);
        }

        private XDocument WaitForFile()
        {
            XDocument document = null;
            this.WaitUntil(() =>
            {
                try
                {
                    // The file may not exist yet or may be partly written. IOException covers a
                    // missing or locked file and XmlException a partial one; both mean poll again.
                    document = XDocument.Load(this.file);
                    return true;
                }
                catch (Exception exception) when (exception is IOException || exception is System.Xml.XmlException)
                {
                    return false;
                }
            });
            // Set by the last, successful load inside the condition.
            return document;
        }

        private void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.Now + Timeout;
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "Timed out");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Because the class lists IDisposable again, the interface maps here. The colleague
        /// unregisters first so no bags arrive during cleanup, and File.Delete does not throw when
        /// a test never saved the file.
        /// </summary>
        public new void Dispose()
        {
            this.colleague.Dispose();
            base.Dispose();
            File.Delete(this.file);
        }

        /// <summary>
        /// Receives what the domain publishes about devices, as the view models do.
        /// </summary>
        private class Colleague : IDisposable
        {
            /// <summary>
            /// Registering this instance connects the private sink methods below to the mediator by
            /// their message keys.
            /// </summary>
            private readonly IMediatorFacade mediatorFacade = new MediatorFacade();
            /// <summary>
            /// Every access takes the lock, so the sinks' adds and the test thread's reads and
            /// clears do not interleave.
            /// </summary>
            private readonly List<object> bags = new List<object>();

            public Colleague()
            {
                this.mediatorFacade.Register(this);
            }

            public DeviceDataModel WaitForModel(Func<DeviceDataModel, bool> match)
            {
                return this.WaitFor<CreateOrUpdateDeviceDataModelMessageBag>(bag => match(bag.DeviceDataModel)).DeviceDataModel;
            }

            public T WaitFor<T>(Func<T, bool> match)
            {
                // Each pass checks a fresh snapshot and returns the first match in arrival order;
                // after Timeout it fails with the bag type's name.
                var deadline = DateTime.Now + Timeout;
                while (true)
                {
                    var found = this.Received<T>().FirstOrDefault(match);
                    if (found != null)
                    {
                        return found;
                    }

                    Assert.True(DateTime.Now < deadline, "No matching " + typeof(T).Name);
                    Thread.Sleep(20);
                }
            }

            public IList<T> Received<T>()
            {
                lock (this.bags)
                {
                    // Returns a copy so callers can enumerate it outside the lock.
                    return this.bags.OfType<T>().ToList();
                }
            }

            public void Clear()
            {
                lock (this.bags)
                {
                    this.bags.Clear();
                }
            }

            public void Dispose()
            {
                // Stops delivery to this object so a later test's bags are not recorded here.
                this.mediatorFacade.Unregister(this);
            }

            private void Add(object bag)
            {
                lock (this.bags)
                {
                    this.bags.Add(bag);
                }
            }

            [MediatorMessageSink("CreateOrUpdateDeviceDataModelMessageBag")]
            private void OnModel(CreateOrUpdateDeviceDataModelMessageBag bag) => this.Add(bag);

            [MediatorMessageSink("DeleteDeviceDataModelMessageBag")]
            private void OnDelete(DeleteDeviceDataModelMessageBag bag) => this.Add(bag);

            [MediatorMessageSink("ReportApplyProgressMessageBag")]
            private void OnProgress(ReportApplyProgressMessageBag bag) => this.Add(bag);

            [MediatorMessageSink("ReportEndUserErrorMessageBag")]
            private void OnError(ReportEndUserErrorMessageBag bag) => this.Add(bag);
        }

        #endregion
    }
}
