/*
 * Defines settings kept in HID feature reports instead of GN protocol packets. HidSetting reads
 * and writes one whole report by its id. The two subclasses fix report ids 0x05 and 0x06.
 * SettingsEvolve75e creates them only when a HID device is present.
 */
using System;
using DevicePluginInterface.Settings;
using Evolve75e_Part.Settings.SettingsProtection;
using UsbHidDeviceInterface;

namespace Evolve75e_Part.Settings.HidSettings
{
    /// <summary>
    /// A setting kept in a HID feature report of the headset: the report's data is the raw value.
    /// The report id is also the parameter id that settings protection uses.
    /// </summary>
    public abstract class HidSetting : DeviceSetting
    {
        private readonly IUsbHidDevice usbHidDevice;
        /// <summary>
        /// Used as the feature report id and, through the base constructor, as the protection
        /// parameter id. That is the same id space as the GN setting numbers.
        /// </summary>
        private readonly byte reportId;

        protected HidSetting(IUsbHidDevice usbHidDevice, ISettingsProtectionHelper protectionHelper, byte reportId, Guid id, string name, string helpText, IBaseSettingValue initialValue)
            : base(protectionHelper, reportId, id, name, helpText, initialValue)
        {
            this.usbHidDevice = usbHidDevice;
            this.reportId = reportId;
        }

        protected override byte[] ReadRawValue()
        {
            // The report data becomes the raw value as returned. Unlike GnpSetting, no leading
            // setting number is removed here.
            return this.usbHidDevice.GetFeatureReport(this.reportId);
        }

        protected override void WriteRawValue(byte[] value)
        {
            // The raw value is sent as the whole report, so it must be the complete report data.
            this.usbHidDevice.SetFeatureReport(this.reportId, value);
        }
    }
}

namespace Evolve75e_Part.Settings.HidSettings.LyncCompliant
{
    public interface ILyncCompliantSetting : IDeviceSetting
    {
    }

    /// <summary>
    /// Read only: the report holds 1 for a device optimized for Microsoft Lync.
    /// </summary>
    public class LyncCompliantSetting : HidSetting, ILyncCompliantSetting
    {
        public LyncCompliantSetting(IUsbHidDevice usbHidDevice, ISettingsProtectionHelper protectionHelper)
            : base(usbHidDevice, protectionHelper, 0x05, new Guid("A1C4C98F-320F-463D-8243-39AC5DC6A58C"),
                   "Optimized for Microsoft Lync",
                   "Shows if your device is optimized for Microsoft Lync.",
                   new StaticTextSettingValue("No"))
        {
        }

        protected override IBaseSettingValue Decode(byte[] raw)
        {
            // Example: raw [1] gives "Yes". Raw [0], raw [2] or an empty report gives "No".
            return new StaticTextSettingValue(raw.Length > 0 && raw[0] == 1 ? "Yes" : "No");
        }
    }
}

namespace Evolve75e_Part.Settings.HidSettings.ProprietaryTelephony
{
    public interface IProprietaryTelephonySetting : IDeviceSetting
    {
    }

    public class ProprietaryTelephonySetting : HidSetting, IProprietaryTelephonySetting
    {
        /// <summary>
        /// Report 0x06 holds a flag that is off by default. Unlike report 0x05, it uses the base
        /// decoding.
        /// </summary>
        public ProprietaryTelephonySetting(IUsbHidDevice usbHidDevice, ISettingsProtectionHelper protectionHelper)
            : base(usbHidDevice, protectionHelper, 0x06, new Guid("28A628D7-29E9-40DA-A171-E822EF9E9EBA"),
                   "Fenlario call control",
                   "When enabled, call control uses the Fenlario telephony interface instead of the standard USB telephony interface. Enable this only for softphones that need it.",
                   new BoolSettingValue(false))
        {
        }
    }
}
