/*
 * Builds and hands out one process-wide Autofac container that maps the plugin's concrete device,
 * protocol, persistence, logging and per-setting classes to the interfaces other code resolves.
 * The container is created lazily on the first read of Container and reused afterwards, and the
 * setter can swap in a different container, for example one with substitute registrations.
 * Registrations without a lifetime call use Autofac's default, so each resolve of those services
 * yields a new instance.
 */
using Autofac;
using System.Diagnostics.CodeAnalysis;

namespace Evolve75e_Part
{
    [ExcludeFromCodeCoverage]
    public static class IocContainer
    {
        /// <summary>
        /// Holds the built container; it stays null until the first get, or again after null is
        /// assigned through the setter.
        /// </summary>
        static Autofac.IContainer container;

        public static Autofac.IContainer Container
        {
            get
            {
                // Builds only when no container is present, so registration runs once per cached
                // container rather than on every access.
                if (container == null)
                {
                    var builder = new Autofac.ContainerBuilder();

                    // ExternallyOwned stops the container from disposing resolved plugin devices,
                    // so whoever resolves a PluginDevice is responsible for its cleanup.
                    builder.RegisterType<PluginDevice>().As<DevicePluginInterface.IDevicePlugin>().ExternallyOwned();

                    // These use the default per-dependency lifetime: two resolves of
                    // ISettingsEvolve75e give two separate objects that share no state.
                    builder.RegisterType<Settings.SettingsEvolve75e>().As<Settings.ISettingsEvolve75e>();
                    builder.RegisterType<Settings.SettingsOffline>().As<Settings.ISettingsOffline>();
                    // The USB HID transport and the GN protocol layer are also externally owned,
                    // so their lifetime follows the code that resolved them, not the container.
                    builder.RegisterType<UsbHidDevice.UsbHidDevice>().As<UsbHidDeviceInterface.IUsbHidDevice>().ExternallyOwned();
                    builder.RegisterType<GnProtocolOverUsbHid.GnProtocolOverUsbHid>().As<GnProtocol.IGnProtocol>().ExternallyOwned();
                    builder.RegisterType<SettingsPersister.SettingsPersister>().As<global::SettingsPersister.ISettingsPersister>();
                    builder.RegisterType<Helpers.WorkQueue>().As<Helpers.IWorkQueue>();
                    // SingleInstance makes every resolve of ILogger from this container return the
                    // same LoggerWrapper; a container assigned through the setter has its own
                    // logger.
                    builder.RegisterType<Helpers.LoggerWrapper>().As<Helpers.ILogger>().SingleInstance();

                    // Each setting class is registered against its own interface, so a consumer
                    // asks for the specific setting it needs and gets a fresh instance per
                    // resolve.
                    builder.RegisterType<Settings.GnpSettings.AudioName.AudioNameSetting>().As<Settings.GnpSettings.AudioName.IAudioNameSetting>();
                    builder.RegisterType<Settings.GnpSettings.BusyLight.BusyLightSetting>().As<Settings.GnpSettings.BusyLight.IBusyLightSetting>();
                    builder.RegisterType<Settings.GnpSettings.BluetoothName.BluetoothNameSetting>().As<Settings.GnpSettings.BluetoothName.IBluetoothNameSetting>();
                    builder.RegisterType<Settings.GnpSettings.FirmwareVersion.FirmwareVersionSetting>().As<Settings.GnpSettings.FirmwareVersion.IFirmwareVersionSetting>();
                    builder.RegisterType<Settings.GnpSettings.SkuId.SkuIdSetting>().As<Settings.GnpSettings.SkuId.ISkuIdSetting>();
                    builder.RegisterType<Settings.GnpSettings.VoiceGuidance.VoiceGuidanceSetting>().As<Settings.GnpSettings.VoiceGuidance.IVoiceGuidanceSetting>();
                    builder.RegisterType<Settings.GnpSettings.ButtonSounds.ButtonSoundsSetting>().As<Settings.GnpSettings.ButtonSounds.IButtonSoundsSetting>();
                    builder.RegisterType<Settings.GnpSettings.ToneSetting.ToneSetting>().As<Settings.GnpSettings.ToneSetting.IToneSetting>();
                    builder.RegisterType<Settings.GnpSettings.AudioProtection.AudioProtectionSetting>().As<Settings.GnpSettings.AudioProtection.IAudioProtectionSetting>();
                    builder.RegisterType<Settings.GnpSettings.MuteReminderTone.MuteReminderToneSetting>().As<Settings.GnpSettings.MuteReminderTone.IMuteReminderToneSetting>();
                    builder.RegisterType<Settings.GnpSettings.BusyLight.BusyLightSetting>().As<Settings.GnpSettings.BusyLight.IBusyLightSetting>();
                    builder.RegisterType<Settings.GnpSettings.AutoRejectMobileCall.AutoRejectMobileCallSetting>().As<Settings.GnpSettings.AutoRejectMobileCall.IAutoRejectMobileCallSetting>();
                    builder.RegisterType<Settings.HidSettings.LyncCompliant.LyncCompliantSetting>().As<Settings.HidSettings.LyncCompliant.ILyncCompliantSetting>();
                    builder.RegisterType<Settings.GnpSettings.PairedMobilePhone.PairedMobilePhoneSetting>().As<Settings.GnpSettings.PairedMobilePhone.IPairedMobilePhoneSetting>();
                    builder.RegisterType<Settings.GnpSettings.PairedMobilePhone2.PairedMobilePhone2Setting>().As<Settings.GnpSettings.PairedMobilePhone2.IPairedMobilePhone2Setting>();
                    builder.RegisterType<Settings.HidSettings.ProprietaryTelephony.ProprietaryTelephonySetting>().As<Settings.HidSettings.ProprietaryTelephony.IProprietaryTelephonySetting>();
                    builder.RegisterType<Settings.GnpSettings.UsbAudio.UsbAudioSetting>().As<Settings.GnpSettings.UsbAudio.IUsbAudioSetting>();
                    builder.RegisterType<Settings.AggregateSettings.PreferredSoftphone.PreferredSoftphoneSetting>().As<Settings.AggregateSettings.PreferredSoftphone.IPreferredSoftphoneSetting>();
                    builder.RegisterType<Settings.GnpSettings.EnableRingtoneInSoftphone.EnableRingtoneInSoftphoneSetting>().As<Settings.GnpSettings.EnableRingtoneInSoftphone.IEnableRingtoneInSoftphoneSetting>();
                    builder.RegisterType<Settings.GnpSettings.DeviceVibration.DeviceVibrationSetting>().As<Settings.GnpSettings.DeviceVibration.IDeviceVibrationSetting>();
                    builder.RegisterType<Settings.GnpSettings.Vibration.VibrationSetting>().As<Settings.GnpSettings.Vibration.IVibrationSetting>();
                    builder.RegisterType<Settings.GnpSettings.DedicatedCall.DedicatedCallSetting>().As<Settings.GnpSettings.DedicatedCall.IDedicatedCallSetting>();
                    builder.RegisterType<Settings.GnpSettings.AutoAnswerCall.AutoAnswerCallSetting>().As<Settings.GnpSettings.AutoAnswerCall.IAutoAnswerCallSetting>();
                    builder.RegisterType<Settings.GnpSettings.SideTone.SideToneSetting>().As<Settings.GnpSettings.SideTone.ISideToneSetting>();
                    builder.RegisterType<Settings.GnpSettings.SoftphoneIntegration.SoftphoneIntegrationSetting>().As<Settings.GnpSettings.SoftphoneIntegration.ISoftphoneIntegrationSetting>();

                    builder.RegisterType<Settings.SettingsProtection.SettingsProtectionHelper>().As<Settings.SettingsProtection.ISettingsProtectionHelper>();

                    // Build fixes the registration set; adding types later requires building a new
                    // container and assigning it through the setter.
                    container = builder.Build();

                }

                return container;
            }
            // Replaces the cached container outright; assigning null makes the next get rebuild
            // the default registrations shown above.
            set { container = value; }
        }

    }
}
