/*
 * Checks that switching a bool setting off in its view model turns off the same setting in the
 * plugged device's plug-in adapter. The adapter's value is polled for up to ten seconds.
 */
using System;
using System.Linq;
using System.Threading;
using DevicePluginInterface.Settings;
using Shell.Application.ViewModel.Settings;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services.Messaging;
using Tests.DevicePlugins;
using Tests.Support;
using Xunit;

namespace Tests.ShellViews
{
    /// <summary>
    /// A settings item's view model sends its change on the mediator, where DomainService hands it
    /// to the device's plug-in.
    /// </summary>
    public class SettingsViewModelTests : DevicePluginFixture
    {
        [Fact]
        public void ABoolChangeReachesTheDevicesPlugin()
        {
            using (var recorder = new BagRecorder())
            {
                var model = ProgramModel.Model;
                this.Plug(0x101B, "VM10000001", HandsetValues());
                // The id comes from the bag sent for this serial number, so waiting for that bag
                // also makes sure the device exists before its adapter is looked up.
                var deviceId = recorder.WaitFor<CreateOrUpdateDeviceDataModelMessageBag>("CreateOrUpdateDeviceDataModelMessageBag", b => b.DeviceDataModel.SerialNumber == "VM10000001").DeviceDataModel.Id;
                // Single throws unless exactly one adapter's hash code equals that id.
                var adapter = model.DevicePluginMergeService.DevicePlugins.Single(p => p.GetHashCode() == deviceId);
                // The setting is looked up again on each call, so the loop below always reads the
                // adapter's current value.
                Func<Setting> muteReminder = () => adapter.Settings.SettingsGroups.SelectMany(g => g.Settings).Single(s => s.Name == "Mute reminder tone");
                Assert.True(((BoolSettingValue)muteReminder().Value).Value);

                var viewModel = new BoolViewModel(new MediatorFacade(), deviceId, muteReminder().Id, "Mute reminder tone", true, "", true, false, false);
                viewModel.Value = false;

                for (var deadline = DateTime.UtcNow.AddSeconds(10); ((BoolSettingValue)muteReminder().Value).Value; Thread.Sleep(50))
                {
                    Assert.True(DateTime.UtcNow < deadline, "the change did not reach the plug-in");
                }
            }
        }
    }
}
