using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ChildDeviceScannerInterface;
using DevicePluginInterface;
using FenlarioHidDevice;
using FenlarioTelephonyApi;
using Microsoft.Win32;
using Shell.Domain.Model.Configuration;
using Shell.Domain.Model.DevicePluginService;
using Shell.Domain.Model.ErrorReportingService;
using Shell.Domain.Model.MEFParts;
using Shell.Domain.Model.SoftphoneIntegrationService;
using Shell.Domain.Synchronization;
using Shell.Technical_Services.Messaging;
using SkypeApiStandIn;
using Tests.Support;
using Xunit;

namespace Tests.ShellSoftphone
{
    /// <summary>
    /// The program's softphone integration service over the Skype integration part that MEFParts
    /// finds in the test folder, the Skype client's stand-in, and a simulated headset plugged into
    /// the USB scanner's stand-in. The service is built here, not taken from the shared model,
    /// so that it can be stopped.
    /// </summary>
    [Collection("Softphone")]
    public class SoftphoneIntegrationServiceTests
    {
        private const string HeadsetName = "Fenlario Headset S1";

        [Fact]
        public void TheServiceStartsSkypeHandsTheHeadsetOnAndCarriesCallsAndPresenceUntilStop()
        {
            // Skype is installed, and its client runs with the headset as its audio device.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Skype\Phone", "SkypePath", @"C:\Program Files\Skype\Phone\Skype.exe");
            var client = new SkypeClient("Headset Microphone (" + HeadsetName + ")", "Headset Earphone (" + HeadsetName + ")");
            var queue = new WorkQueue();
            var scanner = new UsbDeviceScanner.UsbDeviceScanner();
            var configuration = new Configuration(new ConfigurationManagerAccess(), new InMemoryGeneralSettingsAccess(), new InMemoryCachedDeviceAccess());
            var errors = new RecordingErrorReporting();
            var parts = new MEFParts(AppDomain.CurrentDomain.BaseDirectory);
            var service = new SoftphoneIntegrationService(parts, queue, new MediatorFacade(), scanner, errors, new NoDevicePluginService(), configuration);
            SoftphoneIntegrationDataModel skype = null;
            service.SoftphoneIntegrationChanged += () => skype = service.GetClonedIntegrationDataModels().Single(model => model.SoftphoneName == "Skype");
            var device = new SimulatedDevice { DevicePath = @"\\?\hid#vid_0b0e&pid_a0f1&mi_03#shellsoftphone", VendorId = 0x0B0E, ProductId = 0xA0F1, ProductName = HeadsetName, FirmwareVersion = "1.2.3", SerialNumber = "SHELLSP0001" };
            var headset = TelephonyStates.Of(device);
            try
            {
                scanner.Start();
                service.Start();
                queue.Start();
                Wait(() => skype != null && skype.State.Connected, "Skype connected");
                Assert.True(skype.SupportsAudioOutputDevice);

                // The headset is plugged in: the service hands it to Skype, which takes it as its
                // call control device.
                SimulatedDevices.Plug(device);
                Wait(() => skype.CallControlDevice == HeadsetName, "call control device");

                client.IncomingCall(71, "alice.smith", "Alice Smith");
                Wait(() => headset.Ringer && headset.CallerId == "Alice Smith", "ringing with caller id");
                headset.PressButton(ButtonId.OffHook, true);
                Wait(() => client.CallStatus(71) == "INPROGRESS" && headset.OffHook && !headset.Ringer, "answered");
                headset.PressButton(ButtonId.OffHook, false);
                Wait(() => client.CallStatus(71) == null && !headset.OffHook, "ended");

                // Presence is switched on in the settings: busy on another line sets DND.
                Wait(() => client.Commands.Contains("GET USERSTATUS"), "user status read");
                var settings = configuration.GeneralSettings;
                settings.EnablePresence = true;
                configuration.SaveGeneralSettings(settings);
                headset.ReportState(StateId.Ringer, true);
                Wait(() => client.UserStatus == "DND", "DND while busy");
                Thread.Sleep(1000); // the driver reads Skype's USERSTATUS DND reply
                headset.ReportState(StateId.Ringer, false);
                Wait(() => client.UserStatus == "ONLINE", "online when idle");

                headset.ReportState(StateId.Ringer, true);
                Wait(() => client.UserStatus == "DND", "DND while busy again");
                Thread.Sleep(1000); // the driver reads Skype's USERSTATUS DND reply

                // Stop runs on the queue: the window closes and the DND that presence set goes.
                service.Stop();
                queue.Stop();
                Wait(() => client.UserStatus == "ONLINE", "presence reset");

                // The part is stopped and its window closed: a call that Skype rings now is not
                // asked after and does not reach the headset.
                Assert.False(parts.SoftphoneIntegrationParts.Single(part => part.SoftphoneName == "Skype").IsStarted);
                client.IncomingCall(72, "bob", "Bob");
                Thread.Sleep(300);
                Assert.DoesNotContain("GET CALL 72 PARTNER_DISPNAME", client.Commands);
                Assert.False(headset.Ringer || headset.IsLocked);
                Assert.Empty(errors.Reported);
            }
            finally
            {
                queue.Stop();
                new MediatorFacade().Unregister(service);
                scanner.Dispose();
                headset.ReportState(StateId.Ringer, false);
                SimulatedDevices.Unplug(device.DevicePath);
                client.Dispose();
            }
        }

        private static void Wait(Func<bool> condition, string what)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(20);
            Assert.True(condition(), "Timed out waiting for " + what);
        }

        private class RecordingErrorReporting : IErrorReportingService
        {
            public readonly List<string> Reported = new List<string>();

            public void ReportError(Exception ex, string description, bool critical = true) => this.Reported.Add(description + ": " + ex);
        }

        private class NoDevicePluginService : IDevicePluginService
        {
            public IEnumerable<IDevicePlugin> UsbDevicePlugins => new IDevicePlugin[0];
            public IEnumerable<IDevicePlugin> OfflineDevicePlugins => new IDevicePlugin[0];
            public IEnumerable<IDevicePlugin> WirelessDevicePlugins => new IDevicePlugin[0];

            public event DevicePluginHandler UsbDevicePluginAdded { add { } remove { } }
            public event DevicePluginHandler UsbDevicePluginRemoved { add { } remove { } }
            public event DevicePluginHandler OfflineDevicePluginAdded { add { } remove { } }
            public event DevicePluginHandler OfflineDevicePluginRemoved { add { } remove { } }
            public event DevicePluginHandler WirelessDevicePluginAdded { add { } remove { } }
            public event DevicePluginHandler WirelessDevicePluginRemoved { add { } remove { } }

            public void AddBluetoothDevice(ChildDeviceInfo deviceInfo, bool queue = true) { }
            public void RemoveBluetoothDevice(ChildDeviceInfo deviceInfo, bool queue = true) { }
            public void Initialize() { }
            public void SoftphoneIntegrationAddedOrUpdated() { }
        }
    }
}
