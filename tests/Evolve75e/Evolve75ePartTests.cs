/*
 * Composes the device-family factory part through MEF from the part assembly in the base directory
 * and checks it against identifiers and simulated headsets. Hid, Child and Plug build the HID,
 * child and simulated-device inputs. Create makes plug-ins and records them. Dispose disposes
 * those plug-ins and then unplugs every path that Plug registered. The tests cover which
 * identifiers the factory accepts, reading identity and settings, and writing changes as GN
 * protocol Put packets or HID feature reports. They also cover the dongle address used by child
 * instances, the preferred softphone, protection, and a failing asynchronous apply.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ApplySettingsAsyncFeatureInterface;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FenlarioHidDevice;
using GnProtocol;
using UsbHidDevice;
using Xunit;

namespace Tests.Evolve75e
{
    /// <summary>
    /// The Evolve75e_Part factory composed through MEF from its assembly as the program composes it, on
    /// simulated headsets (unplugged, and their plug-ins disposed, after each test).
    /// </summary>
    public class Evolve75ePartTests : IDisposable
    {
        /// <summary>
        /// Built once on first use and shared by every test of the class; Single throws unless
        /// exactly one exported part has this Id.
        /// </summary>
        private static readonly Lazy<IDeviceFamilyFactoryPart> factory = new Lazy<IDeviceFamilyFactoryPart>(() =>
            new CompositionContainer(new AssemblyCatalog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evolve75e_Part.dll")))
                .GetExportedValues<IDeviceFamilyFactoryPart>()
                .Single(p => p.Id == new Guid("3B275192-34A8-47A3-9351-B312FBB0FD1B")));

        /// <summary>
        /// Filled by Plug and Create so that Dispose can clean up after each test; xUnit creates a
        /// new instance of the class for every test.
        /// </summary>
        private readonly List<string> devicePaths = new List<string>();
        private readonly List<IDevicePlugin> plugins = new List<IDevicePlugin>();

        /// <summary>
        /// Each call makes a new 12-character serial, "75E" and nine hex digits, so a test that
        /// compares serials keeps the one identifier it passed to Create.
        /// </summary>
        private static UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx Hid(int vendorId, int productId, string devicePath = null) =>
            new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx { VendorId = vendorId, ProductId = productId, DevicePath = devicePath, SerialNumber = "75E" + Guid.NewGuid().ToString("N").Substring(0, 9), ProductName = "Simulated 75e" };

        /// <summary>
        /// Parent vendor 0x0B0E and product 0x2470 match the dongle that Plug(0x2470, …) simulates;
        /// the dongle's path ties the child identifier to that device.
        /// </summary>
        private static ChildDeviceIdentifierEx.ChildDeviceIdentifierEx Child(int? majorType, int? subType, string dongleDevicePath = null) =>
            new ChildDeviceIdentifierEx.ChildDeviceIdentifierEx { ChildDeviceMajorType = majorType, ChildDeviceSubType = subType, ChildDeviceName = "Simulated 75e", ChildDeviceSerialNumber = "CHILD" + Guid.NewGuid().ToString("N").Substring(0, 7), ParentDeviceVendorId = 0x0B0E, ParentDeviceProductId = 0x2470, ParentDeviceUsbDevicePath = dongleDevicePath };

        /// <summary>
        /// A simulated headset (or dongle) answering at the given GN protocol address, with audio
        /// name, firmware 2.5.7, busylight on, tone "Treble" and, over HID, Lync compliance.
        /// </summary>
        private Evolve75eSimulation Plug(int productId, byte gnpAddress, out string devicePath)
        {
            // The product id goes in as four lower-case hex digits, e.g. 0x246D gives "pid_246d",
            // and a new GUID keeps paths unique. The path is registered before the device is
            // plugged, so Dispose unplugs it.
            devicePath = @"\\?\hid#vid_0b0e&pid_" + productId.ToString("x4") + "#" + Guid.NewGuid().ToString("N");
            this.devicePaths.Add(devicePath);
            var simulation = new Evolve75eSimulation(gnpAddress);
            simulation.Values[0x01] = Encoding.ASCII.GetBytes("Fenlario 75e Headset");
            // Three bytes that the plug-in reports as firmware Version 2.5.7.
            simulation.Values[0x03] = new byte[] { 2, 5, 7 };
            simulation.Values[0x10] = new byte[] { 1 };
            simulation.Values[0x13] = new byte[] { 2 };
            simulation.FeatureReports[0x05] = new byte[] { 1 };
            simulation.Attach(SimulatedDevices.Plug(devicePath, 0x0B0E, productId, "Simulated", "1.0.0", "SIM0000001"));
            return simulation;
        }

        private IDevicePlugin Create(DeviceIdentifier id)
        {
            // CreateInstance returns null for some identifiers; a null result is passed back
            // without being tracked.
            var plugin = factory.Value.CreateInstance(id);
            if (plugin != null)
            {
                this.plugins.Add(plugin);
            }
            return plugin;
        }

        /// <summary>
        /// Returns null when the plug-in has no setting of that name, which the child test relies
        /// on; SingleOrDefault throws if two settings share the name.
        /// </summary>
        private static Setting Find(IDevicePlugin plugin, string name) =>
            plugin.Settings.SettingsGroups.SelectMany(g => g.Settings).SingleOrDefault(s => s.Name == name);

        /// <summary>
        /// Keeps only Put packets, which the tests count to see exactly what ApplySettings wrote.
        /// </summary>
        private static List<GnpPacket> Puts(string devicePath) =>
            SimulatedDevices.Find(devicePath).ReceivedGnpPackets.Where(p => p.Type == GnpPacket.PacketType.Put).ToList();

        public void Dispose()
        {
            // Plug-ins are disposed before their devices are unplugged.
            this.plugins.ForEach(p => p.Dispose());
            this.devicePaths.ForEach(SimulatedDevices.Unplug);
        }

        [Fact]
        public void FactoryAcceptsTheThreeProductIdsOfflineRecordsAndTheChildTypeOnly()
        {
            var f = factory.Value;
            // Accepted are HID identifiers with vendor 0x0B0E and products 0x246C, 0x246D or
            // 0x246E, and a plain USB identifier. Offline records are accepted by vendor and
            // product or by major type 0x1 with subtype 0x3e, and so is a child of that type.
            Assert.All(new[] { 0x246C, 0x246D, 0x246E }, pid => Assert.True(f.CanCreateInstance(Hid(0x0B0E, pid))));
            Assert.True(f.CanCreateInstance(new UsbDeviceIdentifier { VendorId = 0x0B0E, ProductId = 0x246C }));
            Assert.True(f.CanCreateInstance(new OfflineDeviceIdentifier { VendorId = 0x0B0E, ProductId = 0x246E }));
            Assert.True(f.CanCreateInstance(new OfflineDeviceIdentifier { MajorType = 0x1, SubType = 0x3e }));
            Assert.True(f.CanCreateInstance(Child(0x1, 0x3e)));

            // Rejected are another vendor and another product, and an offline record whose product
            // and subtype both differ. Also rejected are a subtype without a major type and a
            // child without a subtype or with major type 0x2.
            Assert.False(f.CanCreateInstance(Hid(0x1234, 0x246D)));
            Assert.False(f.CanCreateInstance(Hid(0x0B0E, 0x246F)));
            Assert.False(f.CanCreateInstance(new OfflineDeviceIdentifier { VendorId = 0x0B0E, ProductId = 0x1234, MajorType = 0x1, SubType = 0x3f }));
            Assert.False(f.CanCreateInstance(new OfflineDeviceIdentifier { SubType = 0x3e }));
            Assert.False(f.CanCreateInstance(Child(0x1, null)));
            Assert.False(f.CanCreateInstance(Child(0x2, 0x3e)));

            // Accepted, but only the Ex identifier makes an instance.
            Assert.True(f.CanCreateInstance(new ChildDeviceIdentifier { ChildDeviceMajorType = 0x1, ChildDeviceSubType = 0x3e }));
            Assert.Null(f.CreateInstance(new ChildDeviceIdentifier { ChildDeviceMajorType = 0x1, ChildDeviceSubType = 0x3e }));
            // An unknown product gives null from CreateInstance instead of an exception.
            Assert.Null(f.CreateInstance(Hid(0x0B0E, 0x1234)));
        }

        [Fact]
        public void HidInstanceReadsItsIdentityAndSettingsAndAppliesAChangeThroughGnpAndHid()
        {
            string path;
            var simulation = Plug(0x246D, 1, out path);
            var id = Hid(0x0B0E, 0x246D, path);

            // This test reads identity and settings right after Create, without calling
            // UpdateSettingsFromDevice.
            var plugin = Create(id);

            Assert.Equal("Fenlario 75e Headset", plugin.AudioName);
            Assert.Equal(new Version(2, 5, 7), plugin.FirmwareVersion);
            Assert.Equal(id.SerialNumber, plugin.SerialNumber);
            Assert.True(plugin.IsUsbConnected);
            Assert.True(((BoolSettingValue)Find(plugin, "Busylight").Value).Value);
            Assert.Equal("Treble", ((ListSettingValue)Find(plugin, "Tone setting").Value).Value);
            Assert.Equal("Yes", ((StaticTextSettingValue)Find(plugin, "Optimized for Microsoft Lync").Value).Text);

            plugin.SetSetting(Find(plugin, "Busylight").Id, new BoolSettingValue(false));
            plugin.SetSetting(Find(plugin, "Fenlario call control").Id, new BoolSettingValue(true));
            Assert.True(plugin.HasUnsavedChanges());
            Assert.Empty(Puts(path));
            // Nothing reaches the device before this call. The busylight change then goes as one
            // Put to address 1, whose data is the parameter followed by its new value, {0x10, 0}.
            // The call-control setting is written as HID feature report 0x06 with value 1 and adds
            // no Put.
            plugin.ApplySettings();

            var put = Assert.Single(Puts(path));
            Assert.Equal(new byte[] { 0x10, 0 }, put.Data);
            Assert.Equal(1, put.DestinationAddress);
            Assert.Equal(new byte[] { 0 }, simulation.Values[0x10]);
            Assert.Equal(new byte[] { 1 }, simulation.FeatureReports[0x06]);
            Assert.False(plugin.HasUnsavedChanges());
        }

        [Fact]
        public void ChildInstanceTalksToTheHeadsetOverTheDonglesGnpAddress()
        {
            string donglePath;
            // The dongle answers at address 4; every GN protocol packet the dongle receives from
            // the child instance is addressed there.
            var simulation = Plug(0x2470, 4, out donglePath);

            var plugin = Create(Child(0x1, 0x3e, donglePath));

            Assert.True(plugin.IsBluetoothConnected);
            Assert.Equal(new Version(2, 5, 7), plugin.FirmwareVersion);
            // The compliance setting is absent for the child instance, so Find returns null.
            Assert.Null(Find(plugin, "Optimized for Microsoft Lync"));
            Assert.All(SimulatedDevices.Find(donglePath).ReceivedGnpPackets, p => Assert.Equal(4, p.DestinationAddress));

            // Worked: "Bass" is written as 1, giving the single Put {0x13, 1}, while "Treble" was
            // read from the stored 2.
            plugin.SetSetting(Find(plugin, "Tone setting").Id, new ListSettingValue(new List<string> { "Normal", "Bass", "Treble" }, "Bass"));
            plugin.ApplySettings();

            Assert.Equal(new byte[] { 0x13, 1 }, Assert.Single(Puts(donglePath)).Data);
            Assert.Equal(new byte[] { 1 }, simulation.Values[0x13]);
        }

        [Fact]
        public void OfflineAndUpdateModeInstancesHaveNoLiveSettings()
        {
            // Neither instance opens a device. One is an offline record carrying a serial and
            // firmware version. The other is a USB identifier for product 0x246E, which reports
            // firmware update mode. Both have no settings groups and nothing unsaved.
            var offline = Create(new OfflineDeviceIdentifier { MajorType = 0x1, SubType = 0x3e, SerialNumber = "OFF75E0001", FirmwareVersion = new Version(1, 2, 3), SupportsFirmwareVersion = true });
            var updateMode = Create(new UsbDeviceIdentifier { VendorId = 0x0B0E, ProductId = 0x246E });

            Assert.Equal("OFF75E0001", offline.SerialNumber);
            Assert.True(offline.SupportsBluetoothConnection);
            Assert.True(((FirmwareUpdateFeatureInterface.IFirmwareUpdateFeature)updateMode).IsInFirmwareUpdateMode);
            Assert.All(new[] { offline, updateMode }, plugin =>
            {
                Assert.False(plugin.Settings.SupportsSettingsForCurrentFirmwareVersion);
                Assert.Empty(plugin.Settings.SettingsGroups);
                Assert.False(plugin.HasUnsavedChanges());
            });
        }

        [Fact]
        public void PreferredSoftphoneIsWrittenAsItsIdAndFoundAgainByItsStoredGuid()
        {
            string path;
            var simulation = Plug(0x246C, 1, out path);
            var id = Hid(0x0B0E, 0x246C, path);
            // Both softphones use the same GnpPreferredSoftphoneId 7, so the byte at 0x25 alone
            // cannot tell which one was chosen.
            var softphones = new List<SoftphoneInfo>
            {
                new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Phone A", GnpPreferredSoftphoneId = 7 },
                new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Phone B", GnpPreferredSoftphoneId = 7 }
            };
            var plugin = Create(id);
            // Assigned after Create; before any choice is applied the setting shows "Standard
            // softphone".
            plugin.AvailableSoftphones = softphones;
            Assert.Equal("Standard softphone", ((ListSettingValue)Find(plugin, "Preferred softphone").Value).Value);

            var value = (ListSettingValue)Find(plugin, "Preferred softphone").Value;
            plugin.SetSetting(Find(plugin, "Preferred softphone").Id, new ListSettingValue(value.Values.ToList(), "Phone B"));
            plugin.ApplySettings();

            // Choosing "Phone B" writes 7 to parameter 0x25 and makes Phone B's Guid the softphone
            // in focus.
            Assert.Equal(new byte[] { 7 }, simulation.Values[0x25]);
            Assert.Equal(softphones[1].Id, plugin.SoftphoneInFocus);

            // Both softphones share the id; the stored GUID tells them apart.
            var again = Create(id);
            again.AvailableSoftphones = softphones;
            Assert.Equal("Phone B", ((ListSettingValue)Find(again, "Preferred softphone").Value).Value);
            Assert.Equal(softphones[1].Id, again.SoftphoneInFocus);
        }

        [Fact]
        public void ProtectedSettingsAreDisabledAndAFailedAsyncApplyKeepsTheChangePending()
        {
            string path;
            Plug(0x246D, 1, out path);
            var plugin = Create(Hid(0x0B0E, 0x246D, path));

            // After listing 0x10 and reading again, the busylight setting is protected and
            // disabled, while voice guidance stays editable.
            plugin.ProtectedParameterIds = new List<int> { 0x10 };
            plugin.UpdateSettingsFromDevice();
            Assert.True(Find(plugin, "Busylight").IsProtected);
            Assert.False(Find(plugin, "Busylight").Enabled);
            Assert.True(Find(plugin, "Voice guidance").Enabled);

            plugin.SetSetting(Find(plugin, "Voice guidance").Id, new BoolSettingValue(false));
            // From here every GN protocol request to the device throws IOException, so the
            // asynchronous apply fails.
            SimulatedDevices.Find(path).GnpHandler = request => throw new IOException("Device not answering");
            var async = (IApplySettingsAsyncFeature)plugin;
            var done = new ManualResetEventSlim();
            // Subscribed before BeginApplySettings so the final progress event cannot be missed;
            // the end is taken as ProgressInPercentage reaching 100, which the failed apply also
            // reports.
            plugin.PropertyChanged += (s, e) => { if (e.PropertyName == "ProgressInPercentage" && async.ProgressInPercentage == 100) done.Set(); };
            async.BeginApplySettings();

            // The event must come within 5 seconds; the failure is exposed through Exception
            // rather than thrown, and the change stays pending.
            Assert.True(done.Wait(5000));
            Assert.NotNull(async.Exception);
            Assert.True(plugin.HasUnsavedChanges());
        }
    }
}
