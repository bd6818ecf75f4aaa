/*
 * Defines the product information settings, with GN setting numbers 0x01 to 0x06. Each starts as
 * empty static text until a value comes from the headset. The interfaces add no members, except
 * IFirmwareVersionSetting, whose Version property gives SettingsEvolve75e a typed firmware
 * version. Only FirmwareVersionSetting overrides Decode; it parses three bytes into that Version
 * and its display text. SettingsEvolve75e puts all six settings in its product information group
 * and reads the AudioNameSetting text for its AudioName property.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface.Settings;
using Evolve75e_Part.Settings.SettingsProtection;
using GnProtocol;

namespace Evolve75e_Part.Settings.GnpSettings.AudioName
{
    public interface IAudioNameSetting : IDeviceSetting
    {
    }

    public class AudioNameSetting : GnpSetting, IAudioNameSetting
    {
        /// <summary>
        /// Number 0x01. SettingsEvolve75e.AudioName casts this setting's value to
        /// StaticTextSettingValue, so the value type given here must not change.
        /// </summary>
        public AudioNameSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x01, new Guid("4BF7455E-F7C7-40E2-B157-EBF45757C403"),
                   "Windows audio device name",
                   "The headset name used in Windows applications. Make sure your softphone is using this headset name.",
                   new StaticTextSettingValue(string.Empty))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.BluetoothName
{
    public interface IBluetoothNameSetting : IDeviceSetting
    {
    }

    public class BluetoothNameSetting : GnpSetting, IBluetoothNameSetting
    {
        /// <summary>
        /// Number 0x02, shown as text with an empty default.
        /// </summary>
        public BluetoothNameSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x02, new Guid("1FFEB067-3C73-43CF-9721-789151DE2AA5"),
                   "Bluetooth name",
                   "The name other Bluetooth devices see when they search for the headset.",
                   new StaticTextSettingValue(string.Empty))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.FirmwareVersion
{
    public interface IFirmwareVersionSetting : IDeviceSetting
    {
        /// <summary>
        /// Null until the version has been read.
        /// </summary>
        Version Version { get; }
    }

    /// <summary>
    /// The headset sends its version as three bytes: major, minor and build.
    /// </summary>
    public class FirmwareVersionSetting : GnpSetting, IFirmwareVersionSetting
    {
        /// <summary>
        /// Number 0x03. The initial empty text is what appears before the first Decode, and Version
        /// stays null until then.
        /// </summary>
        public FirmwareVersionSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x03, new Guid("5202FC67-9628-4803-8722-F730D49387D4"),
                   "Firmware version",
                   "The current firmware version in this device.",
                   new StaticTextSettingValue(string.Empty))
        {
        }

        /// <summary>
        /// Set only in Decode, so it always matches the text that Decode last produced.
        /// </summary>
        public Version Version { get; private set; }

        /// <summary>
        /// Example: raw [2, 5, 17] gives Version 2.5.17 and the text "2.5.17", and bytes after the
        /// third are ignored. Raw [2, 5] or an empty array gives null and empty text, which also
        /// clears any version read earlier.
        /// </summary>
        protected override IBaseSettingValue Decode(byte[] raw)
        {
            // A short answer leaves the version unknown.
            this.Version = raw.Length >= 3 ? new Version(raw[0], raw[1], raw[2]) : null;
            // ToString(3) prints major, minor and build. Asking for four fields would throw,
            // because the three-number constructor leaves the revision unset.
            return new StaticTextSettingValue(this.Version != null ? this.Version.ToString(3) : string.Empty);
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.SkuId
{
    public interface ISkuIdSetting : IDeviceSetting
    {
    }

    public class SkuIdSetting : GnpSetting, ISkuIdSetting
    {
        /// <summary>
        /// Numbers 0x04 to 0x06 in this file all use the base decoding of their raw bytes into
        /// text.
        /// </summary>
        public SkuIdSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x04, new Guid("1B95D635-FABF-4A92-B382-609B4F696B78"),
                   "Part number",
                   "Stock keeping unit number.",
                   new StaticTextSettingValue(string.Empty))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.PairedMobilePhone
{
    public interface IPairedMobilePhoneSetting : IDeviceSetting
    {
    }

    public class PairedMobilePhoneSetting : GnpSetting, IPairedMobilePhoneSetting
    {
        public PairedMobilePhoneSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x05, new Guid("37005719-C5BC-49EF-BB56-BF96712D091F"),
                   "Paired mobile phone",
                   "The first mobile phone paired with the headset.",
                   new StaticTextSettingValue(string.Empty))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.PairedMobilePhone2
{
    public interface IPairedMobilePhone2Setting : IDeviceSetting
    {
    }

    public class PairedMobilePhone2Setting : GnpSetting, IPairedMobilePhone2Setting
    {
        /// <summary>
        /// Number 0x06 follows 0x05, used by the first paired phone. The two are separate settings,
        /// each read with its own packet.
        /// </summary>
        public PairedMobilePhone2Setting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x06, new Guid("1EDB2C56-35FD-477D-8C8E-52C6C3103430"),
                   "Second paired mobile phone",
                   "The second mobile phone paired with the headset.",
                   new StaticTextSettingValue(string.Empty))
        {
        }
    }
}
