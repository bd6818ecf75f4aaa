/*
 * Tests one BIZ 2400 II plug-in against a simulated HID device of product 2412. Each test plugs a
 * device with chosen values and opens the plug-in on its path. It then changes the device's values
 * and checks what the plug-in reports. The fixture disposes the plug-in and unplugs the device
 * after each test.
 */
using System.Collections.Generic;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DiagnosticsDataFeatureInterface;
using FenlarioHidDevice;
using Xunit;

namespace Tests.DevicePlugins
{
    public class Biz2400IITests : DevicePluginFixture
    {
        /// <summary>
        /// Set by Open, so a test can change the device's values after the plug-in is open.
        /// </summary>
        private SimulatedDevice device;

        private IDevicePlugin Open(Dictionary<int, string> values)
        {
            this.device = this.Plug(2412, "123456789012", values);
            return this.Create(Biz2400IIFactoryId, Hid(2412, this.device.DevicePath));
        }

        [Fact]
        public void Mobile_name_follows_the_device()
        {
            // The value is the name's UTF-8 bytes in hex followed by zero bytes; the shown name
            // leaves out the zero padding, whatever its length.
            var plugin = this.Open(new Dictionary<int, string> { { 5099, Text("Phone A") + "00" } });
            Assert.Equal("Phone A", ((StaticTextSettingValue)Find(plugin, "Paired mobile phone").Value).Text);

            // The setting is read only after the plug-in announces Settings, because the plug-in
            // handles the device change on a worker task.
            WaitFor(plugin, "Settings", () => this.device.SetValue(5099, Text("Phone B") + "000000"));
            Assert.Equal("Phone B", ((StaticTextSettingValue)Find(plugin, "Paired mobile phone").Value).Text);
        }

        [Fact]
        public void Password_reset_clears_the_password_of_an_open_device_only()
        {
            var plugin = this.Open(new Dictionary<int, string> { { 5016, new string('F', 32) } });
            plugin.ResetDevicePassword();
            Assert.Equal(new string('0', 32), this.device.Values[5016]);

            this.device.SetValue(5016, new string('F', 32));
            // Once the plug-in is disposed, the reset must leave the device's value as it is.
            plugin.Dispose();
            plugin.ResetDevicePassword();
            Assert.Equal(new string('F', 32), this.device.Values[5016]);
        }

        [Fact]
        public void Diagnostics_list_five_error_code_slots_and_the_total()
        {
            // The buffer holds a count of 7 and five slots 1, 2, 3, 4 and 255. The total line
            // shows the count field, not the number of slots, and 255 shows as 0x000000FF.
            var plugin = this.Open(new Dictionary<int, string> { { 3711, ErrorCodes(7, 1, 2, 3, 4, 255) } });
            Assert.Equal(
                new[] { "", "Headset error codes:", "--------------------", "1: 0x00000001", "2: 0x00000002", "3: 0x00000003", "4: 0x00000004", "5: 0x000000FF", "Total headset error codes: 7", "" },
                ((IDiagnosticsDataFeature)plugin).DiagnosticsData);

            // There is no waiting here: the diagnostics lines are expected to follow the new value
            // at once. A count of zero, with five zero slots, gives the short form.
            this.device.SetValue(3711, ErrorCodes(0));
            Assert.Equal(new[] { "", "No headset error codes", "" }, ((IDiagnosticsDataFeature)plugin).DiagnosticsData);
        }
    }
}
