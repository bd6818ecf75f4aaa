/*
 * Gathers one connected headset's settings into three groups and serves the plugin's settings
 * calls over them. The constructor resolves each setting from the container with the device's
 * transport objects. It keeps the audio name, firmware version and preferred softphone settings in
 * fields for the typed properties. Changes follow a read, stage, write cycle:
 * UpdateSettingsFromDevice reads all settings, and SetSetting stages a value on one setting.
 * HasUnsavedChanges and ApplySettings then look at each setting's IsChanged flag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autofac;
using Autofac.Core;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Evolve75e_Part.Helpers;
using Evolve75e_Part.Settings.AggregateSettings.PreferredSoftphone;
using Evolve75e_Part.Settings.GnpSettings.AudioName;
using Evolve75e_Part.Settings.GnpSettings.AudioProtection;
using Evolve75e_Part.Settings.GnpSettings.AutoAnswerCall;
using Evolve75e_Part.Settings.GnpSettings.AutoRejectMobileCall;
using Evolve75e_Part.Settings.GnpSettings.BluetoothName;
using Evolve75e_Part.Settings.GnpSettings.BusyLight;
using Evolve75e_Part.Settings.GnpSettings.ButtonSounds;
using Evolve75e_Part.Settings.GnpSettings.DedicatedCall;
using Evolve75e_Part.Settings.GnpSettings.DeviceVibration;
using Evolve75e_Part.Settings.GnpSettings.EnableRingtoneInSoftphone;
using Evolve75e_Part.Settings.GnpSettings.FirmwareVersion;
using Evolve75e_Part.Settings.GnpSettings.MuteReminderTone;
using Evolve75e_Part.Settings.GnpSettings.PairedMobilePhone;
using Evolve75e_Part.Settings.GnpSettings.PairedMobilePhone2;
using Evolve75e_Part.Settings.GnpSettings.SideTone;
using Evolve75e_Part.Settings.GnpSettings.SkuId;
using Evolve75e_Part.Settings.GnpSettings.SoftphoneIntegration;
using Evolve75e_Part.Settings.GnpSettings.ToneSetting;
using Evolve75e_Part.Settings.GnpSettings.UsbAudio;
using Evolve75e_Part.Settings.GnpSettings.Vibration;
using Evolve75e_Part.Settings.GnpSettings.VoiceGuidance;
using Evolve75e_Part.Settings.HidSettings.LyncCompliant;
using Evolve75e_Part.Settings.HidSettings.ProprietaryTelephony;
using Evolve75e_Part.Settings.SettingsProtection;
using GnProtocol;
using UsbHidDeviceInterface;

namespace Evolve75e_Part.Settings
{
    /// <summary>
    /// What the plugin asks of its settings, live or offline.
    /// </summary>
    public interface ISettingsBase : IDevicePluginSettings
    {
        void UpdateSettingsFromDevice();
        void SetSetting(Guid id, IBaseSettingValue newValue);
        void ApplySettings();
        bool HasUnsavedChanges();
        void Invoke(Guid id);
        bool SupportsResetSettingsToDefaultValues { get; }
        void ResetSettingsToDefaultValues();
        /// <summary>
        /// Write-only. The live class forwards the list to the shared protection helper, and the
        /// offline class drops it.
        /// </summary>
        List<int> ProtectedParameterIds { set; }
        List<SoftphoneInfo> AvailableSoftphones { set; }
        Guid SoftphoneInFocus { get; }
    }

    /// <summary>
    /// Adds the two values only a live headset can give. FirmwareVersion passes through the
    /// firmware setting's Version, so it shares that property's null case.
    /// </summary>
    public interface ISettingsEvolve75e : ISettingsBase
    {
        string AudioName { get; }
        Version FirmwareVersion { get; }
    }

    /// <summary>
    /// The settings of a connected headset, each one resolved from the container with the
    /// headset's GN protocol transport and address, its HID device (null behind a dongle, where
    /// the HID settings are left out), its serial number and one protection helper shared by
    /// them all.
    /// </summary>
    public class SettingsEvolve75e : ISettingsEvolve75e
    {
        private readonly ILogger logger;
        private readonly ISettingsProtectionHelper protectionHelper;
        private readonly IAudioNameSetting audioName;
        private readonly IFirmwareVersionSetting firmwareVersion;
        private readonly IPreferredSoftphoneSetting preferredSoftphone;
        private readonly List<IDeviceSetting> productInfoSettings;
        private readonly List<IDeviceSetting> headsetSettings;
        private readonly List<IDeviceSetting> softphoneSettings;

        /// <summary>
        /// Fixed group ids, so the host sees each group under the same id on every read of
        /// SettingsGroups.
        /// </summary>
        private readonly Guid productInfoGroupGuid = new Guid("A2E5CC8B-ACF2-4C7D-8892-F117FB870C73");
        private readonly Guid headsetGroupGuid = new Guid("07522725-761F-49EB-BE05-2BD9DD4E2D35");
        private readonly Guid softphoneGroupGuid = new Guid("EFC8865E-C4FE-471F-BD43-D959F2E42A74");

        public SettingsEvolve75e(IGnProtocol gnProtocol, byte gnpAddress, IUsbHidDevice usbHidDevice, string serialNumber, ILogger logger)
        {
            this.logger = logger;
            // Resolved once and passed to every setting constructor below. The
            // ProtectedParameterIds setter therefore updates all settings at once.
            protectionHelper = IocContainer.Container.Resolve<ISettingsProtectionHelper>();

            // Autofac matches a TypedParameter by type, so gnpAddress fills any byte parameter of
            // a setting constructor. A setting with a second byte argument would receive the
            // address there too. The serial number reaches only constructors with a parameter
            // named serialNumber, and a null usbHidDevice is passed on as null.
            var parameters = new Parameter[]
            {
                new TypedParameter(typeof(IGnProtocol), gnProtocol),
                new TypedParameter(typeof(byte), gnpAddress),
                new TypedParameter(typeof(IUsbHidDevice), usbHidDevice),
                new TypedParameter(typeof(ISettingsProtectionHelper), protectionHelper),
                new NamedParameter("serialNumber", serialNumber)
            };
            // Each call resolves from the global container, so a type not registered there makes
            // this constructor throw.
            Func<Type, IDeviceSetting> resolve = type => (IDeviceSetting)IocContainer.Container.Resolve(type, parameters);

            // These three are kept in fields before being listed, because the typed properties
            // below read them directly.
            audioName = (IAudioNameSetting)resolve(typeof(IAudioNameSetting));
            firmwareVersion = (IFirmwareVersionSetting)resolve(typeof(IFirmwareVersionSetting));
            preferredSoftphone = (IPreferredSoftphoneSetting)resolve(typeof(IPreferredSoftphoneSetting));

            productInfoSettings = new List<IDeviceSetting>
            {
                audioName,
                firmwareVersion,
                resolve(typeof(ISkuIdSetting)),
                resolve(typeof(IBluetoothNameSetting)),
                resolve(typeof(IPairedMobilePhoneSetting)),
                resolve(typeof(IPairedMobilePhone2Setting))
            };
            // This array sets the order the headset group shows, and the order its settings are
            // read and written.
            headsetSettings = new[]
            {
                typeof(IBusyLightSetting), typeof(IVoiceGuidanceSetting), typeof(IButtonSoundsSetting), typeof(IToneSetting),
                typeof(IAudioProtectionSetting), typeof(IMuteReminderToneSetting), typeof(ISideToneSetting),
                typeof(IVibrationSetting), typeof(IDeviceVibrationSetting), typeof(IAutoAnswerCallSetting)
            }.Select(resolve).ToList();
            // The preferred softphone setting comes first in the softphone group, ahead of the GN
            // protocol settings.
            softphoneSettings = new List<IDeviceSetting> { preferredSoftphone };
            softphoneSettings.AddRange(new[]
            {
                typeof(ISoftphoneIntegrationSetting), typeof(IEnableRingtoneInSoftphoneSetting), typeof(IDedicatedCallSetting),
                typeof(IUsbAudioSetting), typeof(IAutoRejectMobileCallSetting)
            }.Select(resolve));

            // Without a HID device the two HID settings are never created, so the groups and
            // AllSettings are each shorter by those entries.
            if (usbHidDevice != null)
            {
                productInfoSettings.Add(resolve(typeof(ILyncCompliantSetting)));
                softphoneSettings.Add(resolve(typeof(IProprietaryTelephonySetting)));
            }
        }

        private IEnumerable<IDeviceSetting> AllSettings
        {
            // Rebuilt lazily on each use, in product information, headset, softphone order. This
            // order, not the display order of SettingsGroups, decides the order of reads and
            // writes.
            get { return productInfoSettings.Concat(headsetSettings).Concat(softphoneSettings); }
        }

        public string AudioName
        {
            // Casts the audio name setting's current value to static text and returns that text.
            get { return ((StaticTextSettingValue)audioName.Setting.Value).Text; }
        }

        public Version FirmwareVersion
        {
            get { return firmwareVersion.Version; }
        }

        public Guid SoftphoneInFocus
        {
            // Comes from the preferred softphone setting, not from the headset.
            get { return preferredSoftphone.SelectedSoftphone; }
        }

        /// <summary>
        /// True for a live headset, while the offline settings report false here.
        /// </summary>
        public bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return true; }
        }

        public bool HasSettings
        {
            get { return true; }
        }

        /// <summary>
        /// Built on every read from the settings' current values.
        /// </summary>
        public ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // Groups appear as Headset, Softphone, Product Information, which differs from the
                // AllSettings order. Each list holds the settings' current Setting objects.
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>
                {
                    new SettingsGroup(headsetGroupGuid, "Headset", null, true, headsetSettings.Select(s => s.Setting).ToList()),
                    new SettingsGroup(softphoneGroupGuid, "Softphone (PC)", null, false, softphoneSettings.Select(s => s.Setting).ToList()),
                    new SettingsGroup(productInfoGroupGuid, "Product Information", null, false, productInfoSettings.Select(s => s.Setting).ToList())
                });
            }
        }

        public List<int> ProtectedParameterIds
        {
            // Replaces the list on the one helper every setting was built with.
            set { protectionHelper.ProtectedParameterIds = value; }
        }

        public List<SoftphoneInfo> AvailableSoftphones
        {
            // Only the preferred softphone setting receives the softphone list.
            set { preferredSoftphone.AvailableSoftphones = value; }
        }

        /// <summary>
        /// Reads every setting, so pending changes are discarded. An error is logged and thrown
        /// again; the settings read before it keep their new values.
        /// </summary>
        public void UpdateSettingsFromDevice()
        {
            try
            {
                // Reads run one at a time in AllSettings order. The first failure stops the loop,
                // so later settings keep their earlier values.
                foreach (IDeviceSetting setting in AllSettings)
                {
                    setting.ReadFromDevice();
                }
            }
            catch (Exception ex)
            {
                logger.Write("Evolve75e: UpdateSettingsFromDevice exception: " + ex);
                throw;
            }
        }

        /// <summary>
        /// Keeps the value until ApplySettings; an id this plugin does not know is logged and
        /// ignored.
        /// </summary>
        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            // Searches every group by the Setting Id and takes the first match in AllSettings
            // order.
            IDeviceSetting setting = AllSettings.FirstOrDefault(s => s.Setting.Id == id);
            if (setting == null)
            {
                logger.Write(string.Format("Evolve75e: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            setting.SetValue(newValue);
        }

        /// <summary>
        /// Writes the changed settings in group order. A failed write is logged and thrown; it
        /// and the settings after it stay pending.
        /// </summary>
        public void ApplySettings()
        {
            try
            {
                // ToList fixes the set of changed settings before the first write. A write that
                // alters any setting's IsChanged then does not change which settings this loop
                // visits.
                foreach (IDeviceSetting setting in AllSettings.Where(s => s.IsChanged).ToList())
                {
                    setting.WriteToDevice();
                }
            }
            catch (Exception ex)
            {
                logger.Write("Evolve75e: ApplySettings exception: " + ex);
                throw;
            }
        }

        public bool HasUnsavedChanges()
        {
            // Any stops at the first setting that reports a change.
            return AllSettings.Any(s => s.IsChanged);
        }

        public void Invoke(Guid id)
        {
            // No setting of this device can be invoked.
        }

        /// <summary>
        /// Reports false, matching the empty ResetSettingsToDefaultValues below.
        /// </summary>
        public bool SupportsResetSettingsToDefaultValues
        {
            get { return false; }
        }

        public void ResetSettingsToDefaultValues()
        {
        }
    }
}
