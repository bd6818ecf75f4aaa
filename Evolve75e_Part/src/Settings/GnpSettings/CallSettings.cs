/*
 * Declares five on/off headset settings, each a GnpSetting fixed to one parameter id from 0x20 to
 * 0x24, its own GUID, display text and a BoolSettingValue default. Because that default is a
 * BoolSettingValue, DeviceSetting codes each setting as one byte: writing true sends 1 and writing
 * false sends 0, and a read shows any nonzero first byte as true. Each empty interface adds
 * nothing to IDeviceSetting, so a setting can be asked for by its own type.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface.Settings;
using Evolve75e_Part.Settings.SettingsProtection;
using GnProtocol;

namespace Evolve75e_Part.Settings.GnpSettings.AutoRejectMobileCall
{
    /// <summary>
    /// Carries no members of its own; the other four interfaces here follow the same pattern.
    /// </summary>
    public interface IAutoRejectMobileCallSetting : IDeviceSetting
    {
    }

    public class AutoRejectMobileCallSetting : GnpSetting, IAutoRejectMobileCallSetting
    {
        /// <summary>
        /// Parameter 0x20 starts as false; a read of raw byte 0x00 shows it disabled, and a read of
        /// 0x05 shows it enabled.
        /// </summary>
        public AutoRejectMobileCallSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x20, new Guid("78EEE156-3F07-4FC4-8399-6FEED2511BFF"),
                   "Reject mobile calls during a call",
                   "When enabled, an incoming mobile phone call is rejected while you are on another call.",
                   new BoolSettingValue(false))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.UsbAudio
{
    public interface IUsbAudioSetting : IDeviceSetting
    {
    }

    public class UsbAudioSetting : GnpSetting, IUsbAudioSetting
    {
        /// <summary>
        /// The default of true holds only until the first read: an empty raw value reads as false,
        /// as it does for every bool setting here.
        /// </summary>
        public UsbAudioSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x21, new Guid("677EB035-95B0-46FF-9FAE-9361E24207DB"),
                   "PC audio",
                   "When enabled, audio played on the PC will automatically play in the headset.",
                   new BoolSettingValue(true))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.EnableRingtoneInSoftphone
{
    public interface IEnableRingtoneInSoftphoneSetting : IDeviceSetting
    {
    }

    public class EnableRingtoneInSoftphoneSetting : GnpSetting, IEnableRingtoneInSoftphoneSetting
    {
        public EnableRingtoneInSoftphoneSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x22, new Guid("64F9CC4F-A4B5-4049-8428-5CBBBC861590"),
                   "Ringtone in headset",
                   "When enabled, a ringtone will be played by the headset for incoming softphone calls. Enable this if your softphone does not play a ringtone.",
                   new BoolSettingValue(true))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.DedicatedCall
{
    public interface IDedicatedCallSetting : IDeviceSetting
    {
    }

    public class DedicatedCallSetting : GnpSetting, IDedicatedCallSetting
    {
        /// <summary>
        /// The parameter ids 0x20 to 0x24 here and the preferred softphone's 0x25 are all distinct.
        /// </summary>
        public DedicatedCallSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x23, new Guid("3D13608C-9B5A-4F85-BC49-3191ACEF4CC2"),
                   "Dedicated softphone call button",
                   "When enabled, the call button only answers and ends calls of the preferred softphone.",
                   new BoolSettingValue(false))
        {
        }
    }
}

namespace Evolve75e_Part.Settings.GnpSettings.SoftphoneIntegration
{
    public interface ISoftphoneIntegrationSetting : IDeviceSetting
    {
    }

    public class SoftphoneIntegrationSetting : GnpSetting, ISoftphoneIntegrationSetting
    {
        /// <summary>
        /// A write sends nothing unless SetValue changed the value since the last read or write,
        /// because WriteToDevice checks IsChanged.
        /// </summary>
        public SoftphoneIntegrationSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x24, new Guid("E1A8823C-3890-450A-923A-FEAC4545553A"),
                   "Softphone call control",
                   "When enabled, the softphone can answer, end and mute calls from the headset buttons.",
                   new BoolSettingValue(true))
        {
        }
    }
}
