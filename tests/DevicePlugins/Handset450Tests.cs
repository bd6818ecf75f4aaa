/*
 * Exercises a device plug-in created through the fixture's Create with Handset450FactoryId, on a
 * simulated HID device plugged with product id 0x101B and the values from HandsetValues. Each test
 * calls Open for a fresh device and plug-in. It then drives the plug-in through IDevicePlugin or
 * one of its feature interfaces. It checks the simulated device's Values, which are strings keyed
 * by parameter number, and its ReceivedCommands. When a test changes the device and expects the
 * plug-in to follow, WaitFor takes the property name and the action that changes the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BatteryStatusFeatureInterface;
using CommunicationLinkFeatureInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DiagnosticsDataFeatureInterface;
using DockableHeadsetFeatureInterface;
using FenlarioHidDevice;
using Xunit;

namespace Tests.DevicePlugins
{
    public class Handset450Tests : DevicePluginFixture
    {
        /// <summary>
        /// Assigned by Open; the tests read and change its Values by parameter number and inspect
        /// the command numbers in ReceivedCommands.
        /// </summary>
        private SimulatedDevice device;

        /// <summary>
        /// Plugs a new simulated device and creates the plug-in over its device path, so each test
        /// starts from the HandsetValues state; the device field is only usable after this call.
        /// </summary>
        private IDevicePlugin Open()
        {
            this.device = this.Plug(0x101B, "0123456789AB", HandsetValues());
            return this.Create(Handset450FactoryId, Hid(0x101B, this.device.DevicePath));
        }

        [Fact]
        public void Settings_are_read_from_the_device()
        {
            var plugin = this.Open();
            // The settings checked below are read here; every test that calls Find reads the
            // settings first.
            plugin.UpdateSettingsFromDevice();

            // The groups are expected in exactly this order, compared by name.
            Assert.Equal(new[] { "Handset", "Softphone (PC)", "Product Information" }, plugin.Settings.SettingsGroups.Select(g => g.Name));
            Assert.Equal("Bass", ((ListSettingValue)Find(plugin, "Tone setting").Value).Value);
            Assert.True(((BoolSettingValue)Find(plugin, "Mute reminder tone").Value).Value);
            Assert.True(((BoolSettingValue)Find(plugin, "PC wideband audio").Value).Value);
            Assert.False(((BoolSettingValue)Find(plugin, "PC audio").Value).Value);
            Assert.Equal("Standard softphone", ((ListSettingValue)Find(plugin, "Preferred softphone").Value).Value);
            Assert.Equal("1.2.3 (4 SP1)", ((StaticTextSettingValue)Find(plugin, "Firmware version").Value).Text);
            Assert.Equal("SKU-1", ((StaticTextSettingValue)Find(plugin, "Part number").Value).Text);
            // Settings just read from the device count as saved.
            Assert.False(plugin.HasUnsavedChanges());
        }

        [Fact]
        public void Changed_settings_are_written_when_applied()
        {
            var plugin = this.Open();
            plugin.UpdateSettingsFromDevice();
            var tone = Find(plugin, "Tone setting");
            // The new value reuses the setting's own list of choices and picks "Treble" from it.
            plugin.SetSetting(tone.Id, new ListSettingValue(((ListSettingValue)tone.Value).Values, "Treble"));
            plugin.SetSetting(Find(plugin, "Mute reminder tone").Id, new BoolSettingValue(false));

            // SetSetting changes only the plug-in's values, so the device still holds "1" at 5009
            // until ApplySettings runs.
            Assert.True(plugin.HasUnsavedChanges());
            Assert.Equal("Treble", ((ListSettingValue)Find(plugin, "Tone setting").Value).Value);
            Assert.Equal("1", this.device.Values[5009]);

            plugin.ApplySettings();
            // Worked trace: "Bass" was read from "1" at 5009 and "Treble" is written as "2"; the
            // mute reminder set to false is written as "0" at 5051.
            Assert.Equal("2", this.device.Values[5009]);
            Assert.Equal("0", this.device.Values[5051]);
            Assert.Equal("True", this.device.Values[5061]);
            Assert.False(plugin.HasUnsavedChanges());
            // Applying these settings writes parameter values only; no command number is sent.
            Assert.Empty(this.device.ReceivedCommands);
        }

        [Fact]
        public void Preferred_softphone_is_written_in_configuration_mode_when_the_device_allows_it()
        {
            var plugin = this.Open();
            // GnpPreferredSoftphoneId 3 is the number that ends up at parameter 5057 when this
            // softphone is applied.
            var softphone = new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Soft A", GnpPreferredSoftphoneId = 3 };
            // Set before the read so that the preferred-softphone choices include "Soft A".
            plugin.AvailableSoftphones = new List<SoftphoneInfo> { softphone };
            plugin.UpdateSettingsFromDevice();
            var preferred = Find(plugin, "Preferred softphone");
            // The choices are "Standard softphone", then each available softphone by name, then
            // "None (Audio only)".
            Assert.Equal(new[] { "Standard softphone", "Soft A", "None (Audio only)" }, ((ListSettingValue)preferred.Value).Values);
            plugin.SetSetting(preferred.Id, new ListSettingValue(((ListSettingValue)preferred.Value).Values, "Soft A"));

            // With 5028 at "False", ApplySettings throws a plain Exception (Assert.Throws matches
            // the exact type), 5057 keeps "255", the change stays pending and no command is sent.
            this.device.SetValue(5028, "False");
            Assert.Throws<Exception>(() => plugin.ApplySettings());
            Assert.Equal("255", this.device.Values[5057]);
            Assert.True(plugin.HasUnsavedChanges());
            Assert.Empty(this.device.ReceivedCommands);

            this.device.SetValue(5028, "True");
            // With 5028 at "True" the same pending change goes through: 5057 gets the softphone's
            // number 3, 10005 gets its Guid as text, SoftphoneInFocus becomes that Guid, and
            // command 5029 is received exactly once.
            plugin.ApplySettings();
            Assert.Equal("3", this.device.Values[5057]);
            Assert.Equal(softphone.Id.ToString(), this.device.Values[10005]);
            Assert.Equal(softphone.Id, plugin.SoftphoneInFocus);
            Assert.Equal(new[] { 5029 }, this.device.ReceivedCommands);
        }

        [Fact]
        public void Protected_parameters_and_a_password_lock_settings_until_the_password_is_reset()
        {
            var plugin = this.Open();
            // Listing parameter 5009 protects and disables the tone setting after the next read;
            // settings on other parameters, such as the handset ringtone, stay unprotected.
            plugin.ProtectedParameterIds = new List<int> { 5009 };
            plugin.UpdateSettingsFromDevice();
            Assert.True(Find(plugin, "Tone setting").IsProtected);
            Assert.False(Find(plugin, "Tone setting").Enabled);
            Assert.False(Find(plugin, "Ringtone in handset").IsProtected);

            // 5016 gets "31" followed by 30 zeros, 32 characters in all. After the read the
            // ringtone setting is protected although it is not listed in ProtectedParameterIds.
            // The preferred softphone stays unprotected, and reset to defaults is reported as
            // unsupported.
            this.device.SetValue(5016, "31" + new string('0', 30));
            plugin.UpdateSettingsFromDevice();
            Assert.True(Find(plugin, "Ringtone in handset").IsProtected);
            Assert.False(Find(plugin, "Preferred softphone").IsProtected);
            Assert.False(plugin.SupportsResetSettingsToDefaultValues);

            // ResetDevicePassword writes 32 zeros to 5016; the protection and reset flags change
            // only after the next UpdateSettingsFromDevice.
            plugin.ResetDevicePassword();
            Assert.Equal(new string('0', 32), this.device.Values[5016]);
            plugin.UpdateSettingsFromDevice();
            Assert.False(Find(plugin, "Ringtone in handset").IsProtected);
            Assert.True(plugin.SupportsResetSettingsToDefaultValues);
        }

        [Fact]
        public void Reset_to_defaults_applies_production_settings_when_the_device_allows_it()
        {
            var plugin = this.Open();
            // With 5028 at "False" the reset throws and leaves 5048 at "0" and 10004 at "True", so
            // nothing is half-applied.
            this.device.SetValue(5028, "False");
            Assert.Throws<Exception>(() => plugin.ResetSettingsToDefaultValues());
            Assert.Equal("0", this.device.Values[5048]);
            Assert.Equal("True", this.device.Values[10004]);

            this.device.SetValue(5028, "True");
            // With 5028 at "True" the reset writes "False" to 10004, Guid.Empty as text to 10005
            // and "1" to 5048, and sends command 5029 once.
            plugin.ResetSettingsToDefaultValues();
            Assert.Equal("False", this.device.Values[10004]);
            Assert.Equal(Guid.Empty.ToString(), this.device.Values[10005]);
            Assert.Equal("1", this.device.Values[5048]);
            Assert.Equal(new[] { 5029 }, this.device.ReceivedCommands);
        }

        [Fact]
        public void Battery_status_is_read_again_when_the_charge_source_changes()
        {
            var plugin = this.Open();
            // The plug-in returned by Open implements the feature interfaces itself, so a cast
            // gives the feature.
            var battery = (IBatteryStatusFeature)plugin;
            Assert.Equal(80, battery.BatteryStatus.PercentageLevel);

            // Changing 5000 and 5001 alone leaves the reported status at 80. It is read again only
            // when 5003 changes, which WaitFor awaits through the "BatteryStatus" property change.
            // Worked: after that re-read, level 15 gives PercentageLevel 15 with BatteryLow true.
            this.device.SetValue(5000, "15");
            this.device.SetValue(5001, "True");
            Assert.Equal(80, battery.BatteryStatus.PercentageLevel);
            WaitFor(plugin, "BatteryStatus", () => this.device.SetValue(5003, "1"));
            Assert.Equal(15, battery.BatteryStatus.PercentageLevel);
            Assert.True(battery.BatteryStatus.BatteryLow);
            Assert.False(battery.BatteryStatus.Charging);
        }

        [Fact]
        public void Docking_and_undocking_are_followed()
        {
            var plugin = this.Open();
            var dockable = (IDockableHeadsetFeature)plugin;
            // Undocking and docking come from two different parameters, 3999 and 4000, each set to
            // "True"; IsHeadsetDocked flips on each.
            Assert.True(dockable.IsHeadsetDocked);
            WaitFor(plugin, "IsHeadsetDocked", () => this.device.SetValue(3999, "True"));
            Assert.False(dockable.IsHeadsetDocked);
            WaitFor(plugin, "IsHeadsetDocked", () => this.device.SetValue(4000, "True"));
            Assert.True(dockable.IsHeadsetDocked);
        }

        [Fact]
        public void Communication_link_follows_the_device_and_cannot_be_opened_during_a_call()
        {
            var plugin = this.Open();
            var link = (ICommunicationLinkFeature)plugin;
            // Setting CommunicationLink writes "True" to 109, but the property stays false until
            // the device reports "True" at 251.
            Assert.True(link.ShowCommunicationLinkControl);

            link.CommunicationLink = true;
            Assert.Equal("True", this.device.Values[109]);
            Assert.False(link.CommunicationLink);
            WaitFor(plugin, "CommunicationLink", () => this.device.SetValue(251, "True"));
            Assert.True(link.CommunicationLink);

            // CanSetCommunicationLink traced over the steps. With 251 "True" and 210 "True" it is
            // true. With 251 "False" and 210 "True" it is false. With 251 "False" and 210 "False"
            // it is true again.
            WaitFor(plugin, "CanSetCommunicationLink", () => this.device.SetValue(210, "True"));
            Assert.True(link.CanSetCommunicationLink);
            WaitFor(plugin, "CommunicationLink", () => this.device.SetValue(251, "False"));
            Assert.False(link.CanSetCommunicationLink);
            WaitFor(plugin, "CanSetCommunicationLink", () => this.device.SetValue(210, "False"));
            Assert.True(link.CanSetCommunicationLink);
        }

        [Fact]
        public void Diagnostics_list_versions_and_error_codes()
        {
            var plugin = this.Open();
            // The diagnostics are these lines in this order. The total counts the non-zero USB
            // error codes, 0x000000FF and 0xFFFFFFFF, giving 2 of the 5 slots.
            Assert.Equal(
                new[]
                {
                    "Handset (GNP address 4) FW version: 2.0.1",
                    "USB controller (GNP address 2) FW version: 1.0.0",
                    "Handset serial number: HS12345678",
                    "",
                    "No base error codes",
                    "",
                    "USB processor error codes:",
                    "--------------------------",
                    "1: 0x000000FF",
                    "2: 0xFFFFFFFF",
                    "3: 0x00000000",
                    "4: 0x00000000",
                    "5: 0x00000000",
                    "Total error codes: 2",
                    "",
                    "Unavailable (handset not docked)",
                },
                ((IDiagnosticsDataFeature)plugin).DiagnosticsData);
        }
    }
}
