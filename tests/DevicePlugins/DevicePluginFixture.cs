/*
 * Gives device plug-in tests their shared setup: the two device family factory parts, loaded once
 * per test run through MEF, and helpers that plug simulated HID devices, build identifiers and
 * encode device values as hex. Each device path from DevicePath and each plug-in made through
 * Create is recorded on the test's instance. Dispose first disposes those plug-ins and then
 * unplugs the paths. A test plugs a device, then creates a plug-in from an identifier holding its
 * path, and uses WaitFor for changes the plug-ins handle on worker tasks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FenlarioHidDevice;
using Xunit;

namespace Tests.DevicePlugins
{
    /// <summary>
    /// The two device family parts composed through MEF from their assemblies as the program
    /// composes them, and the simulated devices and plug-ins a test makes (unplugged and disposed
    /// after it).
    /// </summary>
    public abstract class DevicePluginFixture : IDisposable
    {
        public static readonly Guid Biz2400IIFactoryId = new Guid("3507A73B-E0D4-4103-953F-18013F53416F");
        public static readonly Guid Handset450FactoryId = new Guid("1A3C09B2-DBB5-4777-BCBB-0A72CAC831A5");

        /// <summary>
        /// This is static and lazy, so the catalogs are composed on first use and the same part
        /// instances serve every test in the run.
        /// </summary>
        private static readonly Lazy<List<IDeviceFamilyFactoryPart>> parts = new Lazy<List<IDeviceFamilyFactoryPart>>(() =>
        {
            var catalog = new AggregateCatalog(
                new AssemblyCatalog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BIZ2400_II_Part.dll")),
                new AssemblyCatalog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HANDSET450_Part.dll")));
            return new CompositionContainer(catalog).GetExportedValues<IDeviceFamilyFactoryPart>().ToList();
        });

        private readonly List<string> devicePaths = new List<string>();
        private readonly List<IDevicePlugin> plugins = new List<IDevicePlugin>();

        protected static IList<IDeviceFamilyFactoryPart> Parts => parts.Value;

        /// <summary>
        /// Single throws when no part, or more than one part, carries the id.
        /// </summary>
        protected static IDeviceFamilyFactoryPart Factory(Guid id) => Parts.Single(p => p.Id == id);

        protected static UsbHidDeviceIdentifier Hid(int productId, string devicePath = null, string serialNumber = null) =>
            new UsbHidDeviceIdentifier { VendorId = 0x0B0E, ProductId = productId, DevicePath = devicePath, SerialNumber = serialNumber };

        /// <summary>
        /// The defaults are the serial and firmware that the offline tests expect back. A null
        /// product id makes a record that the BIZ 2400 II factory refuses.
        /// </summary>
        protected static OfflineDeviceIdentifier Offline(int? productId, string serialNumber = "OFF1234567890", string firmware = "3.4.5") =>
            new OfflineDeviceIdentifier { VendorId = 0x0B0E, ProductId = productId, SerialNumber = serialNumber, FirmwareVersion = new Version(firmware) };

        protected SimulatedDevice Plug(int productId, string serialNumber, Dictionary<int, string> values)
        {
            // The path comes from DevicePath, so it is recorded for unplugging before the device
            // is plugged in.
            return SimulatedDevices.Plug(this.DevicePath(productId), 0x0B0E, productId, "Simulated", "1.2.3", serialNumber, values);
        }

        /// <summary>A new HID device path, whose device is unplugged after the test.</summary>
        protected string DevicePath(int productId)
        {
            // A fresh GUID keeps each path unique across tests. The product id is written as four
            // lowercase hex digits, so 2412 gives pid_096c.
            string path = @"\\?\hid#vid_0b0e&pid_" + productId.ToString("x4") + "#" + Guid.NewGuid().ToString("N");
            this.devicePaths.Add(path);
            return path;
        }

        protected IDevicePlugin Create(Guid factoryId, DeviceIdentifier id)
        {
            var plugin = Factory(factoryId).CreateInstance(id);
            // A factory may return null; only non-null plug-ins are kept for disposal.
            if (plugin != null)
            {
                this.plugins.Add(plugin);
            }

            return plugin;
        }

        /// <summary>A docked HANDSET 450 with a full battery, no password and the standard softphone.</summary>
        protected static Dictionary<int, string> HandsetValues() => new Dictionary<int, string>
        {
            { 4, "Handset audio" }, { 10004, "True" }, { 3513, "True" }, { 5050, "SKU-1" }, { 5046, "1" },
            { 3500, "0401" }, { 5059, "03FF0308" }, { 5000, "80" }, { 5001, "False" }, { 5002, "False" },
            { 5016, new string('0', 32) }, { 5009, "1" }, { 5061, "True" }, { 5051, "20" },
            { 10005, "508d6cfd-d51d-4c0a-95cb-93f5d849e425" }, { 5057, "255" }, { 5055, "False" }, { 5006, "True" },
            { 4006, "False" }, { 5028, "True" }, { 5048, "0" }, { 3804, "2.0.1" }, { 3802, "1.0.0" }, { 3511, "HS12345678" },
            { 3711, ErrorCodes(0) }, { 3715, ErrorCodes(2, 0xFF, -1) },
        };

        /// <summary>
        /// Writes two uppercase hex digits per byte, in order: bytes 0x0A and 0xFF give "0AFF".
        /// </summary>
        protected static string Hex(params byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("X2")));

        /// <summary>
        /// Error code buffers are built the same way: ErrorCodes writes the count and five slots as
        /// Int32s in the machine's byte order, padding missing slots with zeros, and throws if more
        /// than five codes are given.
        /// </summary>
        protected static string Text(string text) => Hex(Encoding.UTF8.GetBytes(text));

        /// <summary>An error code buffer: a count and five code slots, each an Int32.</summary>
        protected static string ErrorCodes(int count, params int[] codes) =>
            Hex(new[] { count }.Concat(codes).Concat(Enumerable.Repeat(0, 5 - codes.Length)).SelectMany(BitConverter.GetBytes).ToArray());

        /// <summary>
        /// Searches every settings group; Single throws if no setting, or more than one, has the
        /// name.
        /// </summary>
        protected static Setting Find(IDevicePlugin plugin, string name) =>
            plugin.Settings.SettingsGroups.SelectMany(g => g.Settings).Single(s => s.Name == name);

        /// <summary>
        /// Runs the trigger and waits for the plug-in to announce the property (the plug-ins
        /// handle device events on worker tasks).
        /// </summary>
        protected static void WaitFor(INotifyPropertyChanged source, string propertyName, Action trigger)
        {
            using (var raised = new ManualResetEventSlim())
            {
                // The handler checks the name because other properties may be announced while the
                // test waits.
                PropertyChangedEventHandler handler = (s, e) => { if (e.PropertyName == propertyName) raised.Set(); };
                // The handler is subscribed before the trigger runs, so an announcement raised
                // during the trigger or right after it is not missed.
                source.PropertyChanged += handler;
                try
                {
                    trigger();
                    Assert.True(raised.Wait(5000), propertyName + " was not raised");
                }
                finally
                {
                    // The handler is removed even when the assertion fails, so it cannot set the
                    // event after the event is disposed.
                    source.PropertyChanged -= handler;
                }
            }
        }

        /// <summary>WPF registers the pack scheme at start-up; without WPF a test does it.</summary>
        protected static void RegisterPackScheme()
        {
            // Register throws for a scheme that is already known, so every call after the first
            // must skip it.
            if (!UriParser.IsKnownScheme("pack"))
            {
                // Port -1 gives the scheme no default port.
                UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
            }
        }

        /// <summary>Whether the part's WPF resources hold the image at a pack URI.</summary>
        protected static bool HasImage(IDevicePlugin plugin, Uri packUri)
        {
            var assembly = plugin.GetType().Assembly;
            // The key is the URI's text after ";component/" (11 characters), lowercased to match
            // the .g.resources keys. For example, ".../Asm;component/Images/A.png" gives
            // "images/a.png".
            string key = packUri.OriginalString.Substring(packUri.OriginalString.IndexOf(";component/") + 11).ToLowerInvariant();
            using (var stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".g.resources"))
            using (var reader = new System.Resources.ResourceReader(stream))
            {
                return reader.Cast<System.Collections.DictionaryEntry>().Any(e => (string)e.Key == key);
            }
        }

        public void Dispose()
        {
            // Plug-ins are disposed while their devices are still plugged in. Then every recorded
            // path is unplugged, including paths that were never plugged.
            this.plugins.ForEach(p => p.Dispose());
            this.devicePaths.ForEach(SimulatedDevices.Unplug);
        }
    }
}
