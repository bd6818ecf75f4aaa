/*
 * Defines the headset behaviour settings. Each is a member-less interface paired with a GnpSetting
 * subclass that only fixes its setting number, GUID, display name, help text and default value.
 * The numbers run from 0x10 to 0x19, one per class. GnpSetting carries each number into every read
 * and write packet and uses it as the protection id. None of these classes overrides Decode, so
 * the base classes turn raw bytes into values. To add a setting, add an interface and a class here
 * with a number no other GN setting uses, and add an entry to the headset group of
 * SettingsEvolve75e.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface.Settings;
using Evolve75e_Part.Settings.SettingsProtection;
using GnProtocol;

namespace Evolve75e_Part.Settings.GnpSettings.BusyLight
{
    /// <summary>
    /// Adds no members. SettingsEvolve75e resolves the setting by this interface type, so the
    /// container must map it to BusyLightSetting. The same holds for every interface in this file.
    /// </summary>
    public interface IBusyLightSetting : IDeviceSetting
    {
    }

    public class BusyLightSetting : GnpSetting, IBusyLightSetting
    {
        /// <summary>
        /// Setting number 0x10. A read sends data [0x10] and keeps the bytes after the echoed
        /// number. Writing a one-byte value v sends [0x10, v]. The default is on.
        /// </summary>
        public BusyLightSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x10, new Guid("492D6085-DF78-4CBC-971C-B8EF38CB3A8B"),
                   "Busylight",
                   "When enabled, the busylight on the headset is lit while you are on a call.",
                   new BoolSettingValue(true))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.VoiceGuidance
{
    public interface IVoiceGuidanceSetting : IDeviceSetting
    {
    }

    public class VoiceGuidanceSetting : GnpSetting, IVoiceGuidanceSetting
    {
        /// <summary>
        /// Number 0x11, on by default; reading and writing come entirely from GnpSetting.
        /// </summary>
        public VoiceGuidanceSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x11, new Guid("D4871391-3F3D-4CE4-9EF4-817926F802E2"),
                   "Voice guidance",
                   "When enabled, spoken messages tell about connection, battery and call status.",
                   new BoolSettingValue(true))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.ButtonSounds
{
    public interface IButtonSoundsSetting : IDeviceSetting
    {
    }

    public class ButtonSoundsSetting : GnpSetting, IButtonSoundsSetting
    {
        /// <summary>
        /// Number 0x12, on by default.
        /// </summary>
        public ButtonSoundsSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x12, new Guid("E81918A1-DB07-4D00-B048-F8F4847EF01D"),
                   "Button sounds",
                   "When enabled, a tone is played when a button is pressed.",
                   new BoolSettingValue(true))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.ToneSetting
{
    public interface IToneSetting : IDeviceSetting
    {
    }

    public class ToneSetting : GnpSetting, IToneSetting
    {
        /// <summary>
        /// Number 0x13 holds a choice among Normal, Bass and Treble rather than a flag, and Normal,
        /// the first option, is the default. This class does not set how a choice maps to the raw
        /// bytes.
        /// </summary>
        public ToneSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x13, new Guid("20BA86E7-0ABB-4116-A67E-328FEF4F9D80"),
                   "Tone setting",
                   "Select an audio preference for all sounds.",
                   new ListSettingValue(new List<string> { "Normal", "Bass", "Treble" }, "Normal"))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.AudioProtection
{
    public interface IAudioProtectionSetting : IDeviceSetting
    {
    }

    public class AudioProtectionSetting : GnpSetting, IAudioProtectionSetting
    {
        /// <summary>
        /// Number 0x14, on by default.
        /// </summary>
        public AudioProtectionSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x14, new Guid("72A52A10-6C2E-4DBB-8493-8B9468D9D32E"),
                   "Audio protection",
                   "When enabled, sudden loud sounds are limited to protect your hearing.",
                   new BoolSettingValue(true))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.MuteReminderTone
{
    public interface IMuteReminderToneSetting : IDeviceSetting
    {
    }

    public class MuteReminderToneSetting : GnpSetting, IMuteReminderToneSetting
    {
        /// <summary>
        /// Number 0x15, on by default.
        /// </summary>
        public MuteReminderToneSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x15, new Guid("2FFB81F5-A1CC-4391-8936-8DA2636F7EF9"),
                   "Mute reminder tone",
                   "When enabled, a reminder tone will be played periodically when the microphone is muted.",
                   new BoolSettingValue(true))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.SideTone
{
    public interface ISideToneSetting : IDeviceSetting
    {
    }

    public class SideToneSetting : GnpSetting, ISideToneSetting
    {
        /// <summary>
        /// Number 0x16 is a four-step choice from Off to High, with Off as the default.
        /// </summary>
        public SideToneSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x16, new Guid("54E0ADA6-B763-497F-B564-2E1AD300386E"),
                   "Sidetone",
                   "How loud you hear your own voice in the headset during a call.",
                   new ListSettingValue(new List<string> { "Off", "Low", "Medium", "High" }, "Off"))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.Vibration
{
    public interface IVibrationSetting : IDeviceSetting
    {
    }

    public class VibrationSetting : GnpSetting, IVibrationSetting
    {
        /// <summary>
        /// Number 0x17 and the next class's 0x18 are separate device values. Nothing in this code
        /// ties one to the other, so any link between them is up to the headset.
        /// </summary>
        public VibrationSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x17, new Guid("1A5427DE-93A6-41F0-BAC7-E84EF2398382"),
                   "Vibrate on incoming call",
                   "When enabled, the headset vibrates for incoming calls.",
                   new BoolSettingValue(true))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.DeviceVibration
{
    public interface IDeviceVibrationSetting : IDeviceSetting
    {
    }

    public class DeviceVibrationSetting : GnpSetting, IDeviceVibrationSetting
    {
        public DeviceVibrationSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x18, new Guid("24380615-76B1-4B99-A081-D73D8C318F00"),
                   "Vibration",
                   "When enabled, the headset uses vibration alerts. When disabled, it never vibrates.",
                   new BoolSettingValue(true))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.AutoAnswerCall
{
    public interface IAutoAnswerCallSetting : IDeviceSetting
    {
    }

    public class AutoAnswerCallSetting : GnpSetting, IAutoAnswerCallSetting
    {
        /// <summary>
        /// Number 0x19 is the only on/off setting in this file whose default is off.
        /// </summary>
        public AutoAnswerCallSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x19, new Guid("F69F9D39-DFBB-4E6A-AE72-4AF04CF186E1"),
                   "Auto answer",
                   "When enabled, incoming calls are answered automatically.",
                   new BoolSettingValue(false))
        {
        }
    }
}
