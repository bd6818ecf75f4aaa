using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using ChildDeviceScannerInterface;
using FenlarioHidDevice;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Model;
using Shell.Domain.Model.Configuration.Repository;
using Shell.Domain.Model.DomainService;
using Shell.Domain.Model.MEFParts;
using Shell.Domain.Types.DeviceSettings;
using Shell.Technical_Services.Messaging;
using Tests.DevicePlugins;
using Xunit;
using ContextType = Shell.Domain.Model.DevicePluginMergeService.DevicePluginAdapter.ContextType;
using ShellEnvironment = Shell.Domain.Model.Environment.Environment;

namespace Tests.ShellDevices
{
    /// <summary>
    /// The device jobs through the program's services as ModelCollection joins them, over the two
    /// real device parts and the USB scanner stand-in, with the device cache and the general
    /// settings in memory in place of the database.
    /// </summary>
    public class DeviceJobsTests : DevicePluginFixture, IDisposable
    {
        private const int Handset450 = 0x101B;
        private const int Biz2400II = 9296;
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

        private readonly MemoryCachedDevices cache = new MemoryCachedDevices();
        private readonly Colleague colleague = new Colleague();
        private readonly string partsFolder = Path.Combine(Path.GetTempPath(), "ShellDevices-" + Guid.NewGuid().ToString("N"));
        private readonly global::UsbDeviceScanner.UsbDeviceScanner usbScanner = new global::UsbDeviceScanner.UsbDeviceScanner();
        private ModelCollection model;

        public DeviceJobsTests()
        {
            RegisterPackScheme();

            // Only the two device parts, not the softphone part beside the tests.
            Directory.CreateDirectory(this.partsFolder);
            foreach (string part in new[] { "BIZ2400_II_Part.dll", "HANDSET450_Part.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, part), Path.Combine(this.partsFolder, part));
            }
        }

        [Fact]
        public void A_plugged_handset_is_published_with_its_identity_battery_and_settings()
        {
            this.Start(Handset450, "0123456789AB");
            var model = this.colleague.WaitForModel(m => m.SerialNumber == "0123456789AB" && m.SettingsGroup.Count == 3);

            Assert.EndsWith("HANDSET 450", model.Name);
            Assert.Equal("1.2.3", model.FirmwareVersion);
            Assert.True(model.IsUsbConnected);
            Assert.Equal(80, model.BatteryStatus.PercentageLevel);
            Assert.Equal(new[] { "Handset", "Softphone (PC)", "Product Information" }, model.SettingsGroup.Select(g => g.Name));
            Assert.Equal("Bass", ((ListSetting)Setting(model, "Tone setting")).Value);

            // The device joins the device cache, which makes it known offline.
            Assert.Equal("1.2.3", this.cache.GetCachedDevice("0123456789AB").FirmwareVersion);
        }

        [Fact]
        public void Settings_are_read_changed_and_written_with_progress_up_to_closing_the_dialog()
        {
            var device = this.Start(Handset450, "0123456789AB");
            int id = this.WaitForDevice("0123456789AB").Id;
            this.Settle();

            this.Send("RequestSettingReadMessageBag", new RequestSettingReadMessageBag { Id = id, ReportEndUserError = true });
            var reading = this.colleague.WaitForModel(m => m.Id == id);
            Assert.All(reading.SettingsGroup.SelectMany(g => g.Settings), s => Assert.False(s.Enabled));
            var read = this.colleague.WaitForModel(m => m.Id == id && Setting(m, "Tone setting").Enabled);

            var tone = (ListSetting)Setting(read, "Tone setting");
            tone.Value = "Treble";
            this.Send(RequestSettingChangeMessageBag.MessageKey, new RequestSettingChangeMessageBag { Id = id, SettingId = tone.Id, Value = tone });
            this.colleague.WaitForModel(m => m.Id == id && m.HasUnsavedChanges);
            Assert.Equal("1", device.Values[5009]);

            this.Send("RequestSettingWriteMessageBag", new RequestSettingWriteMessageBag { Id = id });
            this.colleague.WaitFor<ReportApplyProgressMessageBag>(p => p.CloseDialog);
            Assert.Equal("2", device.Values[5009]);
            Assert.Equal(Enumerable.Range(0, 21).Select(i => i * 5), this.colleague.Received<ReportApplyProgressMessageBag>().Where(p => !p.CloseDialog).Select(p => p.Progress).Skip(1));
            Assert.Empty(this.colleague.Received<ReportEndUserErrorMessageBag>());

            // With nothing left to apply, a write is an error.
            this.Send("RequestSettingWriteMessageBag", new RequestSettingWriteMessageBag { Id = id });
            Assert.Equal("Unable to apply changes", this.colleague.WaitFor<ReportEndUserErrorMessageBag>(e => e.Id == id).Error.Title);
        }

        [Fact]
        public void An_invoke_reaches_the_plugin_and_a_reset_restores_the_defaults()
        {
            var device = this.Start(Handset450, "0123456789AB");
            var model = this.WaitForDevice("0123456789AB");
            this.Settle();

            // The plug-in announces its settings after an invoke, and the model is published again.
            this.Send(RequestSettingInvokeMessageBag.MessageKey, new RequestSettingInvokeMessageBag { Id = model.Id, SettingId = Setting(model, "Tone setting").Id });
            this.colleague.WaitForModel(m => m.Id == model.Id);

            this.Send("RequestSettingsResetMessageBag", new RequestSettingsResetMessageBag { Id = model.Id });
            this.colleague.WaitFor<ReportApplyProgressMessageBag>(p => p.CloseDialog);
            Assert.Equal("False", device.Values[10004]);
            Assert.Equal("1", device.Values[5048]);
            Assert.Contains(5029, device.ReceivedCommands);
            Assert.Empty(this.colleague.Received<ReportEndUserErrorMessageBag>());
        }

        [Fact]
        public void A_saved_settings_file_loads_back_and_an_incompatible_one_is_refused()
        {
            var device = this.Start(Handset450, "0123456789AB");
            int id = this.WaitForDevice("0123456789AB").Id;
            string file = Path.Combine(this.partsFolder, "settings.xml");

            this.Send("RequestSaveSettingsConfigurationMessageBag", new RequestSaveSettingsConfigurationMessageBag { Id = id, FileName = file });
            var saved = this.WaitForFile(file);
            var toneEntry = saved.Descendants("setting").Single(s => (string)s.Attribute("description") == "Tone setting");
            Assert.Equal("Bass", (string)toneEntry.Attribute("value"));

            toneEntry.SetAttributeValue("value", "Treble");
            saved.Save(file);
            this.colleague.Clear();
            this.Send("RequestLoadSettingsConfigurationMessageBag", new RequestLoadSettingsConfigurationMessageBag { Id = id, FileName = file });
            var loaded = this.colleague.WaitForModel(m => m.Id == id && ((ListSetting)Setting(m, "Tone setting")).Value == "Treble");
            Assert.True(loaded.HasUnsavedChanges);

            toneEntry.SetAttributeValue("value", "Loud");
            saved.Save(file);
            this.Send("RequestLoadSettingsConfigurationMessageBag", new RequestLoadSettingsConfigurationMessageBag { Id = id, FileName = file });
            Assert.Equal("No compatible settings in file", this.colleague.WaitFor<ReportEndUserErrorMessageBag>(e => e.Id == id).Error.Title);
            Assert.Equal("1", device.Values[5009]);
        }

        [Fact]
        public void An_unplugged_device_stays_offline_until_it_is_removed()
        {
            var device = this.Start(Handset450, "0123456789AB");
            int id = this.WaitForDevice("0123456789AB").Id;
            this.Settle();

            SimulatedDevices.Unplug(device.DevicePath);
            var offline = this.colleague.WaitForModel(m => m.Id == id && m.IsOffline);
            Assert.Equal("0123456789AB", offline.SerialNumber);

            // Plugged in again, it is the same device.
            this.colleague.Clear();
            SimulatedDevices.Plug(device);
            this.colleague.WaitForModel(m => m.Id == id && m.IsUsbConnected);
            this.Settle();
            SimulatedDevices.Unplug(device.DevicePath);
            this.colleague.WaitForModel(m => m.Id == id && m.IsOffline);

            this.Send("RequestDeviceDataModelDeleteMessageBag", new RequestDeviceDataModelDeleteMessageBag { Id = id });
            this.colleague.WaitFor<DeleteDeviceDataModelMessageBag>(d => d.Id == id);
            Assert.Null(this.cache.GetCachedDevice("0123456789AB"));
            Assert.Empty(this.model.DevicePluginMergeService.DevicePlugins);
        }

        [Fact]
        public void Removing_all_offline_devices_keeps_the_connected_ones()
        {
            this.cache.Add(new CachedDevice("9876543210", "Cached handset") { VendorId = 0x0B0E, ProductId = Handset450, FirmwareVersion = "1.0.0", SupportsFirmwareVersion = true });
            this.Start(Handset450, "0123456789AB");
            var offline = this.WaitForDevice("9876543210");
            Assert.True(offline.IsOffline);
            Assert.Equal("1.0.0", offline.FirmwareVersion);
            this.WaitForDevice("0123456789AB");

            this.Send("RequestRemoveAllOfflineDevicesMessageBag", new RequestRemoveAllOfflineDevicesMessageBag());
            this.colleague.WaitFor<DeleteDeviceDataModelMessageBag>(d => d.Id == offline.Id);
            Assert.Equal(new[] { "0123456789AB" }, this.cache.GetAll().Select(d => d.SerialNumber));
            Assert.Equal(new[] { "0123456789AB" }, this.model.DevicePluginMergeService.DevicePlugins.Select(d => d.SerialNumber));
        }

        [Fact]
        public void The_communication_link_toggles_on_the_handset()
        {
            var device = this.Start(Handset450, "0123456789AB");
            var model = this.WaitForDevice("0123456789AB");
            Assert.True(model.SupportsCommunicationLink);
            Assert.False(model.CommunicationLink);

            this.Send("RequestSetCommunicationlinkMessageBag", new RequestSetCommunicationlinkMessageBag { Id = model.Id, Communicationlink = true });
            this.WaitUntil(() => device.Values.ContainsKey(109));
            Assert.Equal("True", device.Values[109]);
        }

        [Fact]
        public void A_password_reset_clears_the_password_of_a_base()
        {
            var device = this.Start(Biz2400II, "123456789012", new Dictionary<int, string> { { 4, "Base audio" }, { 5016, new string('F', 32) }, { 5099, Text("Phone A") + "00" } });
            var model = this.WaitForDevice("123456789012");

            this.Send("RequestResetPasswordMessageBag", new RequestResetPasswordMessageBag { Id = model.Id });
            this.WaitUntil(() => device.Values[5016] == new string('0', 32));
        }

        #region Helpers

        private static IBaseSetting Setting(DeviceDataModel model, string name)
        {
            return model.SettingsGroup.SelectMany(g => g.Settings).Single(s => s.Name == name);
        }

        private SimulatedDevice Start(int productId, string serialNumber, Dictionary<int, string> values = null)
        {
            this.model = new ModelCollection(new MemoryGeneralSettings(), this.cache, new ShellEnvironment(), new MEFParts(this.partsFolder), this.usbScanner, new NoChildDevices());
            return this.Plug(productId, serialNumber, values ?? HandsetValues());
        }

        private DeviceDataModel WaitForDevice(string serialNumber)
        {
            return this.colleague.WaitForModel(m => m.SerialNumber == serialNumber && m.SettingsGroup.Count > 0 || m.SerialNumber == serialNumber && m.IsOffline);
        }

        /// <summary>
        /// Waits until the device cache has given every device its offline context and the work
        /// that followed is done, then forgets what was published so far.
        /// </summary>
        private void Settle()
        {
            this.WaitUntil(() => this.model.DevicePluginMergeService.DevicePlugins.ToList().All(d => d.HasContext(ContextType.OfflineContext)));
            for (int i = 0; i < 2; i++)
            {
                using (var done = new ManualResetEventSlim())
                {
                    this.model.WorkQueue.AddWork(done.Set);
                    Assert.True(done.Wait(Timeout));
                }
            }

            this.colleague.Clear();
        }

        private void Send<T>(string key, T bag)
        {
            this.model.MediatorFacade.NotifyColleagues(key, bag);
        }

        private XDocument WaitForFile(string file)
        {
            this.WaitUntil(() => File.Exists(file));
            XDocument document = null;
            this.WaitUntil(() =>
            {
                try
                {
                    document = XDocument.Load(file);
                    return true;
                }
                catch (IOException)
                {
                    return false;
                }
            });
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

        public new void Dispose()
        {
            if (this.model != null)
            {
                this.usbScanner.Dispose();
                this.model.CheckForUpdateService.Stop();
                this.model.WorkQueue.Stop();
                foreach (object colleague in new object[] { this.model.DomainService, this.model.NpsService, this.model.ErrorReportingService, this.model.SoftphoneIntegrationService, this.model.CheckForUpdateService, this.model.BleDongleFeature })
                {
                    this.model.MediatorFacade.Unregister(colleague);
                }
            }

            this.colleague.Dispose();
            base.Dispose();
            Directory.Delete(this.partsFolder, true);
        }

        /// <summary>
        /// Receives what the domain publishes about devices, as the view models do.
        /// </summary>
        private class Colleague : IDisposable
        {
            private readonly IMediatorFacade mediatorFacade = new MediatorFacade();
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

        private class NoChildDevices : IChildDeviceScanner
        {
            public event ChildDevicesChangedHandler ChildDeviceConnected { add { } remove { } }

            public event ChildDevicesChangedHandler ChildDeviceDisconnected { add { } remove { } }

            public IEnumerable<ChildDeviceInfo> ConnectedChildDevices => new ChildDeviceInfo[0];
        }

        #endregion
    }

    /// <summary>
    /// The general settings store, in memory.
    /// </summary>
    internal class MemoryGeneralSettings : IGeneralSettingsAccess
    {
        private readonly Dictionary<string, GeneralSetting> settings = new Dictionary<string, GeneralSetting>();

        public GeneralSetting[] GetAll() => this.settings.Values.ToArray();

        public void Add(GeneralSetting setting) => this.settings[setting.Name] = setting;

        public void Delete(GeneralSetting setting) => this.settings.Remove(setting.Name);

        public void Update(GeneralSetting setting) => this.settings[setting.Name] = setting;

        public GeneralSetting GetGeneralSetting(string name) => this.settings.TryGetValue(name, out var setting) ? setting : null;
    }

    /// <summary>
    /// The device cache, in memory, with the events of the database's access class.
    /// </summary>
    internal class MemoryCachedDevices : ICachedDeviceAccess
    {
        private readonly List<CachedDevice> devices = new List<CachedDevice>();

        public event DeviceRepositoryChangedHandler DeviceAdded;

        public event DeviceRepositoryChangedHandler DeviceDeleted;

        public event DeviceRepositoryChangedHandler DeviceUpdated;

        public CachedDevice[] GetAll()
        {
            lock (this.devices)
            {
                return this.devices.ToArray();
            }
        }

        public void Add(CachedDevice device)
        {
            lock (this.devices)
            {
                if (this.devices.Any(d => d.SerialNumber == device.SerialNumber))
                {
                    return;
                }

                this.devices.Add(device);
            }

            this.DeviceAdded?.Invoke(device);
        }

        public void Delete(CachedDevice device) => this.DeleteCachedDevice(device.SerialNumber);

        public void Update(CachedDevice device)
        {
            if (this.GetAll().Contains(device))
            {
                this.DeviceUpdated?.Invoke(device);
            }
        }

        public CachedDevice GetCachedDevice(string serialNumber) => this.GetAll().FirstOrDefault(d => d.SerialNumber == serialNumber);

        public void DeleteCachedDevice(string serialNumber)
        {
            var device = this.GetCachedDevice(serialNumber);
            if (device != null)
            {
                lock (this.devices)
                {
                    this.devices.Remove(device);
                }

                this.DeviceDeleted?.Invoke(device);
            }
        }
    }
}
