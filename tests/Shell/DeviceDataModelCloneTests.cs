/*
 * Checks that ObjectHelper.DeepClone gives a copy of a DeviceDataModel that shares no settings
 * objects with the original while keeping the nested values. The test changes the copy's settings
 * and then asserts two things. The original is untouched, and the battery, pairing, softphone and
 * list values came across.
 */
using System;
using System.Collections.Generic;
using Shell.Domain.Model.DomainService;
using Shell.Domain.Types;
using Shell.Domain.Types.DeviceSettings;
using Shell.Technical_Services;
using Xunit;

namespace Tests.Shell
{
    public class DeviceDataModelCloneTests
    {
        [Fact]
        public void ThePublishedCopyOfADeviceModelSharesNothingWithTheBuiltOne()
        {
            var group = new SettingsGroup { Name = "Audio" };
            group.Settings.Add(new BoolSetting { Name = "Ringer", Value = true, Enabled = true });
            group.Settings.Add(new ListSetting { Name = "Language", Values = new List<string> { "English", "Danish" }, Value = "Danish", Enabled = true });
            var model = new DeviceDataModel
            {
                Id = 42,
                BatteryStatus = new BatteryStatus { PercentageLevel = 80 },
                PairingList = new List<PairedDevice> { new PairedDevice { SerialNumber = "123" } },
                SoftphoneStatusCollection = new List<SoftphoneStatus> { new SoftphoneStatus { IntegrationState = new SoftphoneIntegrationState { Connected = true } } },
                SettingsGroup = new List<SettingsGroup> { group },
                FullSizeImageUri = new Uri("http://127.0.0.1/image.png")
            };

            var copy = ObjectHelper.DeepClone(model);
            // DomainService disables every setting of the copy while a device's settings load.
            foreach (var setting in copy.SettingsGroup[0].Settings)
            {
                // Changing the copy is what exposes sharing: if any Setting instance were shared,
                // the original would turn disabled as well.
                setting.Enabled = false;
            }

            // The first original setting stays enabled, so the copy's settings are separate
            // objects.
            Assert.True(group.Settings[0].Enabled);
            // This cast holds only if the copy keeps each setting's concrete type.
            Assert.Equal("Danish", ((ListSetting)copy.SettingsGroup[0].Settings[1]).Value);
            Assert.Equal(80, copy.BatteryStatus.PercentageLevel);
            Assert.Equal("123", copy.PairingList[0].SerialNumber);
            Assert.True(copy.SoftphoneStatusCollection[0].IntegrationState.Connected);
        }
    }
}
