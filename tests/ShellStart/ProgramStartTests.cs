/*
 * Checks that devices reaching the shared program model become plug-ins of the right kind. A
 * plugged handset is built by its part assembly's factory, a cached device turns into an offline
 * plug-in, and a USB device that no factory accepts is wrapped as a non-factory plug-in. Each test
 * fires its device through WaitForPlugin, which then polls the service's plug-in list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DevicePluginInterface;
using Shell.Domain.Model.Configuration.Repository;
using Shell.Domain.Model.DevicePluginService;
using Shell.Domain.Model.DevicePluginService.Fabrication;
using Tests.DevicePlugins;
using Tests.Support;
using Xunit;

namespace Tests.ShellStart
{
    /// <summary>
    /// The start path: ModelCollection's services, MEFParts over the real part assemblies and the
    /// scanners' stand-ins turn devices into plug-ins.
    /// </summary>
    public class ProgramStartTests : DevicePluginFixture
    {
        /// <summary>
        /// Runs trigger first, then polls every 50 ms for up to 20 seconds; ToList copies the list
        /// before searching, and a timeout throws rather than returning null.
        /// </summary>
        private static IDevicePlugin WaitForPlugin(Func<IEnumerable<IDevicePlugin>> plugins, Func<IDevicePlugin, bool> condition, Action trigger)
        {
            trigger();
            for (var deadline = DateTime.UtcNow.AddSeconds(20); DateTime.UtcNow < deadline; Thread.Sleep(50))
            {
                var found = plugins().ToList().FirstOrDefault(condition);
                if (found != null)
                {
                    return found;
                }
            }

            throw new TimeoutException("no such plug-in");
        }

        [Fact]
        public void AHandset450PluggedInIsCreatedByItsFactory()
        {
            var service = ProgramModel.Model.DevicePluginService;

            var plugin = WaitForPlugin(() => service.UsbDevicePlugins, p => p.SerialNumber == "HS10000001",
                () => this.Plug(0x101B, "HS10000001", HandsetValues()));

            // The plug-in type's assembly name shows which part built it.
            Assert.Equal("HANDSET450_Part", plugin.GetType().Assembly.GetName().Name);
            Assert.Contains(plugin, service.UsbDevicePlugins);
        }

        [Fact]
        public void ACachedDeviceBecomesAnOfflinePlugin()
        {
            var service = ProgramModel.Model.DevicePluginService;

            var plugin = WaitForPlugin(() => service.OfflineDevicePlugins, p => p.SerialNumber == "OF10000002",
                () => ProgramModel.CachedDevices.Add(new CachedDevice("OF10000002", "HANDSET 450") { VendorId = 0x0B0E, ProductId = 0x101B, FirmwareVersion = "1.2.3" }));

            Assert.IsType<OfflineDeviceIdentifier>(plugin.Id);
            Assert.Equal("HANDSET450_Part", plugin.GetType().Assembly.GetName().Name);
        }

        [Fact]
        public void ADeviceNoFactoryAcceptsBecomesANonFactoryPlugin()
        {
            var service = ProgramModel.Model.DevicePluginService;

            // The condition casts each USB plug-in's Id, so it expects USB HID identifiers on that
            // list; 0x7777 is a product id that no factory takes.
            var plugin = WaitForPlugin(() => service.UsbDevicePlugins, p => ((UsbHidDeviceIdentifier)p.Id).ProductId == 0x7777,
                () => this.Plug(0x7777, "UN10000003", new Dictionary<int, string>()));

            Assert.IsType<NonFactoryDevicePlugin>(plugin);
        }
    }
}
