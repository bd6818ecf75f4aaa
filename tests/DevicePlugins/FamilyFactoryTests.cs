/*
 * Checks which device identifiers each family factory accepts, and what the resulting plug-in
 * instances report for offline records, update-mode identifiers and simulated HID devices. The
 * fixture disposes every instance made through Create after each test. Calls made directly to a
 * factory's CreateInstance are not tracked.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface;
using DiagnosticsDataFeatureInterface;
using FirmwareUpdateFeatureInterface;
using BatteryStatusFeatureInterface;
using Xunit;

namespace Tests.DevicePlugins
{
    public class FamilyFactoryTests : DevicePluginFixture
    {
        [Fact]
        public void Biz2400II_factory_accepts_its_usb_products_and_offline_records_of_9296_to_9299()
        {
            var factory = Factory(Biz2400IIFactoryId);
            // All six ids pass as HID identifiers, including 9296 to 9299.
            foreach (int productId in new[] { 2410, 2412, 9296, 9297, 9298, 9299 })
            {
                Assert.True(factory.CanCreateInstance(Hid(productId)), productId.ToString());
            }

            // A plain USB identifier of 2412 passes as well, while a foreign vendor or the
            // handset's product id is refused.
            Assert.True(factory.CanCreateInstance(new UsbDeviceIdentifier { VendorId = 0x0B0E, ProductId = 2412 }));
            Assert.False(factory.CanCreateInstance(new UsbHidDeviceIdentifier { VendorId = 0x1234, ProductId = 2410 }));
            Assert.False(factory.CanCreateInstance(Hid(0x101B)));
            Assert.True(factory.CanCreateInstance(Offline(9298)));
            // An offline record of 9298 is accepted, but not a record of 2410 or one with no
            // product id.
            Assert.False(factory.CanCreateInstance(Offline(2410)));
            Assert.False(factory.CanCreateInstance(Offline(null)));
            Assert.False(factory.CanCreateInstance(new ChildDeviceIdentifier { ChildDeviceMajorType = 1, ChildDeviceSubType = 0x3e }));
            // A refused identifier makes CreateInstance return null rather than throw.
            Assert.Null(factory.CreateInstance(Offline(2410)));
        }

        [Fact]
        public void Handset450_factory_accepts_normal_and_update_mode_but_offline_records_of_normal_mode_only()
        {
            var factory = Factory(Handset450FactoryId);
            Assert.True(factory.CanCreateInstance(Hid(0x101B)));
            // Both 0x101B (normal) and 0x101A (update mode) pass as HID identifiers.
            Assert.True(factory.CanCreateInstance(Hid(0x101A)));
            Assert.False(factory.CanCreateInstance(new UsbHidDeviceIdentifier { VendorId = 0x1234, ProductId = 0x101B }));
            Assert.False(factory.CanCreateInstance(Hid(2410)));
            Assert.True(factory.CanCreateInstance(Offline(0x101B)));
            // Offline records are refused for the update-mode product, and also for a record whose
            // vendor id is not set.
            Assert.False(factory.CanCreateInstance(Offline(0x101A)));
            Assert.False(factory.CanCreateInstance(new OfflineDeviceIdentifier { ProductId = 0x101B }));

            // A plain USB identifier passes the check, but only HID and offline ones have a constructor.
            var usb = new UsbDeviceIdentifier { VendorId = 0x0B0E, ProductId = 0x101A };
            Assert.True(factory.CanCreateInstance(usb));
            Assert.Null(factory.CreateInstance(usb));
        }

        [Fact]
        public void Offline_instances_carry_the_stored_identity_and_no_live_settings()
        {
            var biz = Create(Biz2400IIFactoryId, Offline(9298));
            // The serial and firmware version are the Offline defaults, taken from the record
            // rather than from a device.
            Assert.Equal("OFF1234567890", biz.SerialNumber);
            Assert.Equal(new Version(3, 4, 5), biz.FirmwareVersion);
            Assert.Equal("https://firmware.example/firmwareinfo_BIZ2400_II_duo.xml", ((IFirmwareUpdateFeature)biz).FirmwareUpdateCheckUrl.ToString());
            // The family has settings, but none apply without a device: there are no groups and no
            // support for the current firmware.
            Assert.True(biz.Settings.HasSettings);
            Assert.False(biz.Settings.SupportsSettingsForCurrentFirmwareVersion);
            Assert.Empty(biz.Settings.SettingsGroups);

            var handset = Create(Handset450FactoryId, Offline(0x101B));
            Assert.Equal("OFF1234567890", handset.SerialNumber);
            Assert.False(handset.HasAudioName);
            Assert.Null(((IBatteryStatusFeature)handset).BatteryStatus);
            Assert.Empty(handset.Settings.SettingsGroups);
        }

        [Fact]
        public void Update_mode_instances_open_no_device()
        {
            // A plain USB identifier of 2410 gives an update-mode instance. Its firmware update is
            // ready to start, and its diagnostics are only blank lines.
            var biz = Create(Biz2400IIFactoryId, new UsbDeviceIdentifier { VendorId = 0x0B0E, ProductId = 2410 });
            Assert.True(((IFirmwareUpdateFeature)biz).IsInFirmwareUpdateMode);
            Assert.True(((IFirmwareUpdateFeature)biz).CanStartFirmwareUpdate);
            Assert.Equal(new[] { "", "" }, ((IDiagnosticsDataFeature)biz).DiagnosticsData);

            // The handset's update-mode serial comes from the identifier, dummy serials refused.
            var handset = Create(Handset450FactoryId, Hid(0x101A, "no device", "0123456789AB"));
            Assert.True(((IFirmwareUpdateFeature)handset).IsInFirmwareUpdateMode);
            // The serial "0123456789AB" keeps its first ten characters; creation succeeds even
            // though the path names no device.
            Assert.Equal("0123456789", handset.SerialNumber);
            // A serial of one repeated character counts as a dummy, so the instance reports no
            // serial support.
            Assert.False(Create(Handset450FactoryId, Hid(0x101A, "no device", "1111111111")).SupportsSerialNumber);
        }

        [Fact]
        public void Hid_instances_read_firmware_serial_and_audio_name_from_the_device()
        {
            var biz = Create(Biz2400IIFactoryId, Hid(2410, Plug(2410, "123456789012XY", new Dictionary<int, string> { { 4, "BIZ audio" } }).DevicePath));
            Assert.False(((IFirmwareUpdateFeature)biz).IsInFirmwareUpdateMode);
            Assert.Equal(new Version(1, 2, 3), biz.FirmwareVersion);
            // The BIZ keeps the first twelve characters, so "123456789012XY" gives "123456789012".
            // The firmware version is the simulated device's 1.2.3.
            Assert.Equal("123456789012", biz.SerialNumber);
            Assert.Equal("BIZ audio", biz.AudioName);

            // A dummy serial (one repeated character) is refused; an unreadable audio name gives the
            // product name.
            var dummy = Create(Biz2400IIFactoryId, Hid(2412, Plug(2412, "AAAAAAAAAAAA", null).DevicePath));
            Assert.False(dummy.SupportsSerialNumber);
            Assert.Null(dummy.SerialNumber);
            // The dummy device was plugged with no values, so its audio name falls back to the
            // product name.
            Assert.Equal(dummy.ProductName, dummy.AudioName);

            var handset = Create(Handset450FactoryId, Hid(0x101B, Plug(0x101B, "0123456789AB", HandsetValues()).DevicePath));
            Assert.Equal(new Version(1, 2, 3), handset.FirmwareVersion);
            Assert.Equal("0123456789", handset.SerialNumber);
            Assert.Equal("Handset audio", handset.AudioName);
            Assert.False(Create(Handset450FactoryId, Hid(0x101B, Plug(0x101B, "9999999999", HandsetValues()).DevicePath)).SupportsSerialNumber);

            // A HID identifier whose path names no device makes creation throw exactly Exception.
            // This call bypasses Create, so nothing is tracked.
            Assert.Throws<Exception>(() => Factory(Biz2400IIFactoryId).CreateInstance(Hid(2410, "no device")));
        }

        [Fact]
        public void Image_uris_name_images_in_the_parts()
        {
            // The scheme is registered before the plug-ins are created, because their image
            // properties are pack URIs.
            RegisterPackScheme();
            foreach (var plugin in new[] { Create(Biz2400IIFactoryId, Offline(9296)), Create(Biz2400IIFactoryId, Offline(9299)), Create(Handset450FactoryId, Offline(0x101B)) })
            {
                // Both images of each instance must be resources of the plug-in's own assembly.
                Assert.True(HasImage(plugin, plugin.ThumbnailImageUri), plugin.ThumbnailImageUri.ToString());
                Assert.True(HasImage(plugin, plugin.FullSizeImageUri), plugin.FullSizeImageUri.ToString());
            }

            // Product 9296 gets a thumbnail named Mono_80x80, and 9299 a full-size image named
            // Duo_380x380.
            Assert.Contains("Mono_80x80", Create(Biz2400IIFactoryId, Offline(9296)).ThumbnailImageUri.OriginalString);
            Assert.Contains("Duo_380x380", Create(Biz2400IIFactoryId, Offline(9299)).FullSizeImageUri.OriginalString);
        }
    }
}
