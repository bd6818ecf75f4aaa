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
        private static IDevicePlugin WaitForPlugin(Action<DevicePluginHandler> subscribe, Action<DevicePluginHandler> unsubscribe, string serialNumber, Action trigger)
        {
            IDevicePlugin found = null;
            using (var added = new ManualResetEventSlim())
            {
                DevicePluginHandler handler = plugin =>
                {
                    if (plugin.SerialNumber == serialNumber)
                    {
                        found = plugin;
                        added.Set();
                    }
                };
                subscribe(handler);
                try
                {
                    trigger();
                    Assert.True(added.Wait(10000), "no plug-in for " + serialNumber);
                }
                finally
                {
                    unsubscribe(handler);
                }
            }

            return found;
        }

        [Fact]
        public void AHandset450PluggedInIsCreatedByItsFactory()
        {
            var service = ProgramModel.Model.DevicePluginService;

            var plugin = WaitForPlugin(h => service.UsbDevicePluginAdded += h, h => service.UsbDevicePluginAdded -= h, "HS10000001",
                () => this.Plug(0x101B, "HS10000001", HandsetValues()));

            Assert.Equal("HANDSET450_Part", plugin.GetType().Assembly.GetName().Name);
            Assert.Contains(plugin, service.UsbDevicePlugins);
        }

        [Fact]
        public void ACachedDeviceBecomesAnOfflinePlugin()
        {
            var service = ProgramModel.Model.DevicePluginService;

            var plugin = WaitForPlugin(h => service.OfflineDevicePluginAdded += h, h => service.OfflineDevicePluginAdded -= h, "OF10000002",
                () => ProgramModel.CachedDevices.Add(new CachedDevice("OF10000002", "HANDSET 450") { VendorId = 0x0B0E, ProductId = 0x101B, FirmwareVersion = "1.2.3" }));

            Assert.IsType<OfflineDeviceIdentifier>(plugin.Id);
            Assert.Equal("HANDSET450_Part", plugin.GetType().Assembly.GetName().Name);
        }

        [Fact]
        public void ADeviceNoFactoryAcceptsBecomesANonFactoryPlugin()
        {
            var service = ProgramModel.Model.DevicePluginService;

            var plugin = WaitForPlugin(h => service.UsbDevicePluginAdded += h, h => service.UsbDevicePluginAdded -= h, "UN10000003",
                () => this.Plug(0x7777, "UN10000003", new Dictionary<int, string>()));

            Assert.IsType<NonFactoryDevicePlugin>(plugin);
        }
    }
}
