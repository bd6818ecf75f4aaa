/*
 * Presents a cordless handset's editable options and read-only product details as three settings
 * groups, and moves values between those settings and device parameters. The constructor reads
 * product information once and builds every entry with placeholder values and editing disabled.
 * UpdateSettingsFromDevice then reloads the editable values under the plugin device's lock,
 * SetSetting records user edits in memory, and ApplySettings writes only the recorded edits back.
 * Settings are immutable Setting objects that get replaced in deviceSettings, so each change is
 * followed by UpdateSettingsGroups to rebuild the groups the UI reads. The AvailableSoftphones
 * setter reconciles the host's softphone list with the device's preferred softphone, and picks and
 * writes a fallback when the stored choice is not in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using System.Collections.ObjectModel;
using System.Xml.Linq;

using DeviceApi;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace HANDSET450
{
    #region Device settings
    /// <summary>
    /// UpdateSettingsFromDevice and ApplySettings take pluginDevice.deviceAccessLock around their
    /// device access; the constructor, ResetSettingsToDefaultValues and the AvailableSoftphones
    /// setter call the device without taking that lock.
    /// </summary>
    internal class Settings : SettingsBase
    {
        /// <summary>
        /// Every parameter read, parameter write and command in this class goes through this
        /// instance.
        /// </summary>
        private readonly IDevice device;
        /// <summary>
        /// Shared with the rest of the plugin: it supplies the access lock and the device null
        /// check, and it receives SoftphoneInFocus and ShowCommunicationLinkControl updates
        /// together with change notifications.
        /// </summary>
        private readonly PluginDevice pluginDevice;
        /// <summary>
        /// Set by CheckForPassword on each UpdateSettingsFromDevice. When true, the
        /// parameter-backed settings other than preferred softphone and communication-link control
        /// become protected and disabled, and resetting to defaults is reported as unsupported.
        /// </summary>
        bool isPasswordProtected;
        /// <summary>
        /// Assigned false in the constructor. It chooses the Lync-compliant text and the softphone
        /// fallback branch in the AvailableSoftphones setter.
        /// </summary>
        readonly bool isMsDevice;

        // Device parameter and command ids
        const int windowsHeadsetNameParameterId = 4;
        /// <summary>
        /// Read as a byte array and turned into the text shown in brackets after the firmware
        /// version.
        /// </summary>
        const int prodFwVersionParameterId = 3500;
        const int hsIsPcAudioControlledParameterId = 4006;
        const int cordlessWbsParameterId = 5006;
        const int toneSettingParameterId = 5009;
        const int passwordParameterId = 5016;
        /// <summary>
        /// Boolean read before any write that needs configuration mode; when it reads false, reset
        /// and softphone changes refuse to write.
        /// </summary>
        const int updateAllowedParameterId = 5028;
        /// <summary>
        /// The only command id. It is sent after configuration-mode writes, which is the step
        /// ApplySettings logs as leaving configuration update mode.
        /// </summary>
        const int enableConfigModeCommandId = 5029;
        const int dectRegionParameterId = 5046;
        /// <summary>
        /// Written as 1 to start a reset, then polled every 500 ms until it reads non-zero.
        /// </summary>
        const int applyProductionSettingsParameterId = 5048;
        const int skuParameterId = 5050;
        /// <summary>
        /// Integer on the device. Values above zero show as enabled, and ApplySettings writes 20 or
        /// 0.
        /// </summary>
        const int microphoneReminderParameterId = 5051;
        const int phoneLineUndockParameterId = 5055;
        /// <summary>
        /// Numeric preferred-softphone code, derived from a softphone GUID by
        /// ConvertSoftphoneGuidToPreferredSoftphoneId.
        /// </summary>
        const int preferredSoftphoneParameterId = 5057;
        /// <summary>
        /// Count-prefixed byte list of the numeric softphone codes the device accepts.
        /// </summary>
        const int preferredSoftphoneListParameterId = 5059;
        const int outRingerEnabledParameterId = 5061;
        const int enableCommunicationLinkControlParameterId = 10004;
        /// <summary>
        /// String form of the preferred softphone's GUID, written alongside the numeric code so the
        /// two agree.
        /// </summary>
        const int preferredSoftphoneGuidParameterId = 10005;

        /// <summary>
        /// Keyed by the UI setting GUIDs below. Entries are replaced by new Setting objects and
        /// never edited in place, so the groups must be rebuilt after each replacement.
        /// </summary>
        Dictionary<Guid, Setting> deviceSettings;

        /// <summary>
        /// GUIDs of settings edited through SetSetting and not yet written. Each GUID appears at
        /// most once and is removed as ApplySettings writes it.
        /// </summary>
        List<Guid> unwrittenSettingIds;

        /// <summary>
        /// Filled once in the constructor. It stays empty if the constructor's reads fail or the
        /// device reports no codes, and then every conversion yields the generic code.
        /// </summary>
        List<int> supportedSoftphoneIds = null;

        const string standardSoftphoneName = "Standard softphone";
        const string noneSoftphoneName = "None (Audio only)";
        /// <summary>
        /// Once AvailableSoftphones has been set, Standard is the first entry of
        /// availableSoftphoneInfos and None is the last; both map to fixed numeric codes.
        /// </summary>
        private readonly Guid standardSoftphoneGuid = new Guid("508D6CFD-D51D-4C0A-95CB-93F5D849E425");
        private readonly Guid noneSoftphoneGuid = new Guid("3D43FF35-6AD6-4301-9157-5AB88551D977");
        /// <summary>
        /// Order matters: it is the order of names in the preferred-softphone list, and entry 0 is
        /// the fallback selection when a GUID matches nothing.
        /// </summary>
        List<SoftphoneInfo> availableSoftphoneInfos;

        const string productInfoGroupName = "Product Information";
        private readonly Guid productInfoGroupGuid = new Guid("BEA6236A-FB2B-4658-8AAA-ECDD44407AFC");
        /// <summary>
        /// Group objects are rebuilt as a whole by UpdateSettingsGroups, and these fields point at
        /// the latest build.
        /// </summary>
        SettingsGroup productInfoGroup;
        const string audioNameName = "Windows audio device name";
        const string audioNameHelp = "The handset name used in Windows applications. Make sure your softphone is using this handset name.";
        private readonly Guid audioNameGuid = new Guid("2485363C-BE10-4020-A7C5-980D2D503D9A");
        const string fwVersionName = "Firmware version";
        const string fwVersionHelp = "The current firmware version in this device.";
        private readonly Guid fwVersionGuid = new Guid("32EF4790-7E44-4FB2-8145-D06BC5E7F810");
        const string lyncCompliantName = "Optimized for Microsoft Lync";
        const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";
        private readonly Guid lyncCompliantGuid = new Guid("0A7BD104-B25D-4B3B-AA3D-A34F6C28F8B4");
        const string skuNoName = "Part number";
        const string skuNoHelp = "Stock keeping unit number.";
        private readonly Guid skuNoGuid = new Guid("3ABB946C-D8F9-4DE3-AF75-2C9DA936958A");
        const string dectRegionName = "DECT region";
        const string dectRegionHelp = "The DECT region this product is approved for. Do not use the product outside of this region.";
        private readonly Guid dectRegionGuid = new Guid("643AAA4F-7896-44B4-B8B7-777F307918D2");

        const string handsetGroupName = "Handset";
        private readonly Guid handsetGroupGuid = new Guid("6B2C9DBE-533E-4E94-B736-7FBF1A9241C7");
        SettingsGroup handSetGroup;
        const string toneSettingName = "Tone setting";
        const string toneSettingHelp = "Select an audio preference for all sounds.";
        private readonly Guid toneSettingGuid = new Guid("BD7C88BB-8B6C-424E-B0D9-5ECC7BEE9D1D");
        /// <summary>
        /// An item's position in this array equals the integer stored in the tone parameter; for
        /// example, 2 is Treble.
        /// </summary>
        readonly string[] toneSettingValueNames = new string[] { "Normal", "Bass", "Treble" };
        /// <summary>
        /// These Enabled flags start false, so every editable setting stays greyed out until
        /// UpdateSettingsFromDevice has read the device and checked protection.
        /// </summary>
        bool toneSettingEnable = false;
        const string muteReminderSettingsName = "Mute reminder tone";
        const string muteReminderSettingsHelp = "When enabled, a reminder tone will be played periodically when the microphone is muted.";
        private readonly Guid muteReminderSettingGuid = new Guid("C81E266E-4E29-4E0F-B2D6-4229986B7BCB");
        bool muteReminderSettingEnable;
        const string ringToneSettingsName = "Ringtone in handset";
        const string ringToneSettingsHelp = "When enabled, a ringtone will be played by the handset for incoming calls. Enable this if your softphone does not play a ringtone.";
        private readonly Guid ringToneSettingGuid = new Guid("A9EC39EA-EDC8-4814-A808-A09CEEAB2313");
        bool ringToneSettingEnable;

        const string softphoneGroupName = "Softphone (PC)";
        private readonly Guid softphoneGroupGuid = new Guid("3C658BA6-AA0E-4F1B-B457-1B27D209FCB1");
        SettingsGroup softphoneGroup;
        const string preferredSoftphoneSettingName = "Preferred softphone";
        const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the handset. Other softphones and audio applications are still usable with the handset.";
        private readonly Guid preferredSoftphoneGuid = new Guid("B26F0328-A9F7-48CA-A900-03249637662D");
        /// <summary>
        /// Set true by UpdateSettingsFromDevice regardless of password protection; the
        /// AvailableSoftphones setter reuses whatever value it holds at the time.
        /// </summary>
        bool preferredSoftphoneSettingEnabled;
        const string phoneLineUndockSettingName = "Open phone line when handset is undocked";
        const string phoneLineUndockSettingHelp = "When enabled a link to the softphone is automatically opened when the handset is lifted up from the cradle. If there is an incoming call on the softphone undocking the handset will answer the call.";
        private readonly Guid phoneLineUndockGuid = new Guid("BA1D63B9-577B-4584-8AEF-30F7EB16E9FF");
        bool phoneLineUndockSettingEnabled;
        const string enableWidebandAudioSettingName = "PC wideband audio";
        const string enableWidebandAudioSettingHelp = "Enable or disable PC wideband audio. Wideband audio makes it easier for other people to hear you on a call, and makes music sound better. However, it may also introduce extra noise. It is recommended to find which setting works best for you.";
        private readonly Guid enableWidebandAudioGuid = new Guid("0CBF99E2-B558-4CE8-9FAA-018A7D683920");
        bool enableWidebandAudioSettingEnabled;
        const string pcAudioControlSettingName = "PC audio";
        const string pcAudioControlSettingHelp = "When enabled, audio played on the PC will automatically play in the handset. There will be a short delay before the audio starts playing in the handset.";
        private readonly Guid pcAudioControlGuid = new Guid("8CE896B5-11F8-48BE-82C4-78C12E2FA131");
        bool pcAudioControlSettingEnabled;
        const string enableCommunicationLinkControlSettingName = "Manual control of PC audio from Direct Dashboard";
        const string enableCommunicationLinkControlSettingHelp = "Add a button to Direct Dashboard that enables manual control of audio from the PC. The button will allow you to open an audio link between the PC and the handset that will not be interrupted when an incoming call from another connected phone is received.";
        private readonly Guid enableCommunicationLinkControlGuid = new Guid("F708EECA-2A80-4DCD-9CB8-BEB830F3F287");
        /// <summary>
        /// Also forced true on each device read; this setting is never marked protected.
        /// </summary>
        bool enableCommunicationLinkControlSettingEnabled = false;


        /// <summary>
        /// Reads product details and the supported softphone codes from the device, then builds
        /// every Setting with defaults and builds the groups. Device reads are wrapped so that a
        /// failure is only logged; reads after the failing one are skipped and their placeholders
        /// remain.
        /// </summary>
        public Settings(IDevice device, PluginDevice pluginDevice)
        {
            // Placeholders shown when a read fails: the part number and audio name read N/A, while
            // the region and FPGA text stay empty.
            string sku = "N/A";
            string fpgaVersion = string.Empty;
            string audioName = "N/A";
            string dectRegion = string.Empty;

            this.device = device;
            this.pluginDevice = pluginDevice;

            isMsDevice = false;
            deviceSettings = new Dictionary<Guid, Setting>();
            unwrittenSettingIds = new List<Guid>();

            ProtectedParameterIds = new List<int>();

            supportedSoftphoneIds = new List<int>();

            availableSoftphoneInfos = new List<SoftphoneInfo>()
            {
                new SoftphoneInfo()
                {
                    Id = standardSoftphoneGuid,
                    Name = standardSoftphoneName
                }
            };

            try
            {
                audioName = device.GetStringParameter(windowsHeadsetNameParameterId);

                // An empty or null part number keeps N/A instead of showing a blank.
                string deviceSku = device.GetStringParameter(skuParameterId);
                if (!String.IsNullOrEmpty(deviceSku))
                {
                    sku = deviceSku;
                }
                // The shared utility turns the integer region code into a display name.
                dectRegion = DeviceApi.Utilities.GetDectRegionName(device.GetIntegerParameter(dectRegionParameterId));
                byte[] ba = device.GetByteArrayParameter(prodFwVersionParameterId);
                fpgaVersion = DeviceApi.Utilities.GetValueAndServicePackString(ba);

                // Format: the first byte is the count n, followed by n codes. For example, {2, 4,
                // 9} adds 4 and 9.
                ba = device.GetByteArrayParameter(preferredSoftphoneListParameterId);
                // A null or empty array leaves the supported list empty.
                if (ba != null && ba.Length > 0)
                {
                    byte len = ba[0];
                    for (int i = 1; i <= len; i++)
                    {
                        supportedSoftphoneIds.Add(ba[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("HANDSET450: Settings constructor exception: " + ex);
            }
            
            // Positional Setting arguments follow the order SetSetting copies them in: id, name,
            // help text, enabled, protected, can-invoke, include-in-configuration-file, value.
            // Product entries are enabled, unprotected static text.
            deviceSettings[audioNameGuid] =
                new Setting(
                    audioNameGuid,
                    audioNameName,
                    audioNameHelp,
                    true,
                    false,
                    false,
                    false, // Do not include in configuration file
                    new StaticTextSettingValue(audioName));

            // With FPGA text the firmware reads like "1.2.3 (x)", using the first three Version
            // components; without it, the text is just "1.2.3".
            deviceSettings[fwVersionGuid] =
                (!String.IsNullOrEmpty(fpgaVersion) ?
                    new Setting(
                        fwVersionGuid,
                        fwVersionName,
                        fwVersionHelp,
                        true,
                        false,
                        false,
                        false, // Do not include in configuration file
                        new StaticTextSettingValue(
                            string.Format("{0} ({1})",
                            device.FirmwareVersion.ToString(3),
                            fpgaVersion))) :
                    new Setting(
                        fwVersionGuid,
                        fwVersionName,
                        fwVersionHelp,
                        true,
                        false,
                        false,
                        false, // Do not include in configuration file
                        new StaticTextSettingValue(
                            String.Format("{0}",
                            device.FirmwareVersion.ToString(3)))));

            // isMsDevice is false at this point, so this shows No.
            deviceSettings[lyncCompliantGuid] =
                new Setting(
                    lyncCompliantGuid,
                    lyncCompliantName,
                    lyncCompliantHelp,
                    true,
                    false,
                    false,
                    false, // Do not include in configuration file
                    new StaticTextSettingValue(isMsDevice ? "Yes" : "No"));

            deviceSettings[dectRegionGuid] =
                new Setting(
                    dectRegionGuid,
                    dectRegionName,
                    dectRegionHelp,
                    true,
                    false,
                    false,
                    false, // Do not include in configuration file
                    new StaticTextSettingValue(dectRegion));

            deviceSettings[skuNoGuid] =
                new Setting(
                    skuNoGuid,
                    skuNoName,
                    skuNoHelp,
                    true,
                    false,
                    false,
                    false, // Do not include in configuration file
                    new StaticTextSettingValue(sku));

            // Editable entries start with the disabled flags and placeholder defaults, and
            // UpdateSettingsFromDevice replaces each one with the device's real value. The tone
            // list starts at Normal.
            deviceSettings[toneSettingGuid] =
                new Setting(
                    toneSettingGuid,
                    toneSettingName,
                    toneSettingHelp,
                    toneSettingEnable,
                    false,
                    false,
                    true, // Include in configuration file
                    new ListSettingValue(
                        new List<string>(toneSettingValueNames),
                        toneSettingValueNames[0]));
            deviceSettings[ringToneSettingGuid] =
                new Setting(
                    ringToneSettingGuid,
                    ringToneSettingsName,
                    ringToneSettingsHelp,
                    ringToneSettingEnable,
                    false,
                    false,
                    true, // Include in configuration file
                    new BoolSettingValue(true));
            deviceSettings[muteReminderSettingGuid] =
                new Setting(
                    muteReminderSettingGuid,
                    muteReminderSettingsName,
                    muteReminderSettingsHelp,
                    muteReminderSettingEnable,
                    false,
                    false,
                    true, // Include in configuration file
                    new BoolSettingValue(true));

            // Only Standard is in the list at this point, so the preferred softphone starts as a
            // one-item list selecting Standard; the AvailableSoftphones setter widens it later.
            List<string> softphoneNames =
                availableSoftphoneInfos
                .Select(softphone => softphone.Name)
                .ToList();
            deviceSettings[preferredSoftphoneGuid] =
                new Setting(
                    preferredSoftphoneGuid,
                    preferredSoftphoneSettingName,
                    preferredSoftphoneSettingHelp,
                    preferredSoftphoneSettingEnabled,
                    false,
                    false,
                    true, // Include in configuration file
                    new ListSettingValue(
                        new List<string>(softphoneNames),
                        softphoneNames[0]));
            deviceSettings[phoneLineUndockGuid] =
                new Setting(
                    phoneLineUndockGuid,
                    phoneLineUndockSettingName,
                    phoneLineUndockSettingHelp,
                    phoneLineUndockSettingEnabled,
                    false,
                    false,
                    true, // Include in configuration file
                    new BoolSettingValue(false));
            deviceSettings[enableWidebandAudioGuid] =
                new Setting(
                    enableWidebandAudioGuid,
                    enableWidebandAudioSettingName,
                    enableWidebandAudioSettingHelp,
                    enableWidebandAudioSettingEnabled,
                    false,
                    false,
                    true, // Include in configuration file
                    new BoolSettingValue(true));
            deviceSettings[pcAudioControlGuid] =
                new Setting(
                    pcAudioControlGuid,
                    pcAudioControlSettingName,
                    pcAudioControlSettingHelp,
                    pcAudioControlSettingEnabled,
                    false,
                    false,
                    true, // Include in configuration file
                    new BoolSettingValue(false));
            deviceSettings[enableCommunicationLinkControlGuid] =
                new Setting(
                    enableCommunicationLinkControlGuid,
                    enableCommunicationLinkControlSettingName,
                    enableCommunicationLinkControlSettingHelp,
                    enableCommunicationLinkControlSettingEnabled,
                    false,
                    false,
                    true, // Include in configuration file
                    new BoolSettingValue(false));

            // Must run after every entry exists, because it indexes deviceSettings for each group
            // member.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Rebuilds all three groups from the current deviceSettings entries. A group is built from
        /// the Setting instances present at that moment, so any code that replaces an entry must
        /// call this afterwards or the groups keep showing the old value. Membership order here is
        /// the display order within each group.
        /// </summary>
        private void UpdateSettingsGroups()
        {
            List<Setting> handSetGroupEntries = new List<Setting>()
            {
                deviceSettings[toneSettingGuid],
                deviceSettings[muteReminderSettingGuid],
                deviceSettings[ringToneSettingGuid]
            };
            handSetGroup = new SettingsGroup(handsetGroupGuid, handsetGroupName, null, true, handSetGroupEntries);

            List<Setting> softphoneGroupEntries = new List<Setting>()
            {
                deviceSettings[preferredSoftphoneGuid],
                deviceSettings[phoneLineUndockGuid],
                deviceSettings[enableWidebandAudioGuid],
                deviceSettings[pcAudioControlGuid],
                deviceSettings[enableCommunicationLinkControlGuid]
            };
            softphoneGroup = new SettingsGroup(softphoneGroupGuid, softphoneGroupName, null, false, softphoneGroupEntries);

            productInfoGroup =
                new SettingsGroup(
                    productInfoGroupGuid,
                    productInfoGroupName,
                    null,
                    false,
                    new List<Setting>()
                    {
                        deviceSettings[audioNameGuid],
                        deviceSettings[fwVersionGuid],
                        deviceSettings[lyncCompliantGuid],
                        deviceSettings[skuNoGuid],
                        deviceSettings[dectRegionGuid]
                    });
        }

        /// <summary>
        /// Maps a softphone GUID to the device's numeric preferred-softphone code. Standard gives
        /// 0xFF, None gives 0x08, a listed softphone gives its own code, and an unlisted GUID keeps
        /// 0xFF. Any result the device did not report as supported is then replaced by 0x07.
        /// </summary>
        private int ConvertSoftphoneGuidToPreferredSoftphoneId(Guid spGuid)
        {
            SoftphoneInfo softphoneInfo = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id.Equals(spGuid)).FirstOrDefault();

            int gpPreferredSoftphoneId = 0xFF;
            if (spGuid.Equals(standardSoftphoneGuid))
            {
                gpPreferredSoftphoneId = 0xFF;
            }
            else if (spGuid.Equals(noneSoftphoneGuid))
            {
                gpPreferredSoftphoneId = 0x08;
            }
            else if (softphoneInfo != null)
            {
                gpPreferredSoftphoneId = softphoneInfo.GnpPreferredSoftphoneId;
            }
            // Example: with supported codes {7, 8, 255}, a listed softphone with code 3 gives 7,
            // while Standard gives 255 unchanged. With an empty supported list, every GUID gives
            // 7.
            if (!supportedSoftphoneIds.Contains(gpPreferredSoftphoneId))
            {
                // We don't expect this to happen.
                // If it happens softphone devices will stop working unless we handle it.
                gpPreferredSoftphoneId = 0x07; //GENERIC_SP_x
            }

            return gpPreferredSoftphoneId;
        }

        /// <summary>
        /// Marks the device as password protected when the password parameter contains a non-zero
        /// byte; otherwise, or if the read throws, the flag stays false.
        /// </summary>
        private void CheckForPassword()
        {
            // Cleared first so that a failed read never keeps a stale true from an earlier check.
            isPasswordProtected = false;
            try
            {
                foreach (byte passwordByte in device.GetByteArrayParameter(passwordParameterId))
                {
                    if (passwordByte != 0)
                    {
                        isPasswordProtected = true;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A parameter is protected when the whole device is password protected or the id is in
        /// ProtectedParameterIds, which the constructor starts as an empty list.
        /// </summary>
        private bool IsParameterProtected(int parameterId)
        {
            return isPasswordProtected || ProtectedParameterIds.Contains(parameterId);
        }

        #region Public methods

        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                return true;
            }
        }

        public override bool HasSettings
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Builds a new read-only collection on each get, in the fixed order handset, softphone,
        /// product information. It holds the group objects current at that moment, so a caller must
        /// read it again after settings change.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                return 
                    new ReadOnlyCollection<SettingsGroup>(
                        new List<SettingsGroup>()
                        {
                            handSetGroup,
                            softphoneGroup,
                            productInfoGroup
                        });
            }
        }

        /// <summary>
        /// True from the first SetSetting until ApplySettings has written every pending entry or
        /// UpdateSettingsFromDevice discards them.
        /// </summary>
        public override bool HasUnsavedChanges()
        {
            return unwrittenSettingIds.Count > 0;
        }

        public override void Invoke(Guid id)
        {
            // Not supported...
        }

        /// <summary>
        /// Records a user edit in memory only; nothing reaches the device until ApplySettings. The
        /// entry is replaced with a copy that keeps all metadata, including Enabled and
        /// IsProtected, plus the new value, which is not validated here.
        /// </summary>
        public override void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            Logger.Write(String.Format("HANDSET450: Change setting {0}", id));

            // Unknown ids are logged and ignored, and pending changes are left untouched.
            if (!deviceSettings.ContainsKey(id))
            {
                Logger.Write(String.Format("HANDSET450: Setting '{0}' does not exist in the plugin", id));
                return;
            }

            // Editing the same setting twice keeps a single pending entry; the later value wins
            // because the dictionary holds only the last one.
            if (!unwrittenSettingIds.Contains(id))
            {
                unwrittenSettingIds.Add(id);
            }
            Setting existingSetting = deviceSettings[id];
            deviceSettings[id] = new Setting(
                existingSetting.Id,
                existingSetting.Name,
                existingSetting.HelpText,
                existingSetting.Enabled,
                existingSetting.IsProtected,
                existingSetting.CanInvoke,
                existingSetting.IncludeInConfigurationFile,
                newValue);

            // Rebuild so the groups expose the new Setting instance.
            UpdateSettingsGroups();
        }

        /// <summary>
        /// Reflects the result of the last CheckForPassword, so it stays true until
        /// UpdateSettingsFromDevice has run once.
        /// </summary>
        public override bool SupportsResetSettingsToDefaultValues
        {
            get
            {
                return !isPasswordProtected;
            }
        }
        /// <summary>
        /// Restores device defaults when the device allows configuration writes, and otherwise
        /// throws a user-facing message. Every failure is logged and rethrown to the caller; only
        /// the wait on the production-settings step swallows its own errors.
        /// </summary>
        public override void ResetSettingsToDefaultValues()
        {
            Logger.Write("HANDSET450: Resetting settings to default values");
            try
            {
                if (device.GetBooleanParameter(updateAllowedParameterId))
                {
                    // Communication-link control and the preferred-softphone GUID are written
                    // directly, before the production reset is started.
                    device.SetParameter(enableCommunicationLinkControlParameterId, false);
                    device.SetParameter(preferredSoftphoneGuidParameterId, "00000000-0000-0000-0000-000000000000");

                    try
                    {
                        // Writing 1 starts the reset. The loop then polls every 500 ms and ends
                        // only when the parameter reads non-zero or a read throws, blocking the
                        // calling thread meanwhile.
                        device.SetParameter(applyProductionSettingsParameterId, 1);

                        do
                        {
                            System.Threading.Thread.Sleep(500);
                        }
                        while (device.GetIntegerParameter(applyProductionSettingsParameterId) == 0);
                    }
                    catch (Exception)
                    { }
                    finally
                    {
                        // Runs whether the wait succeeded or failed, matching the command sent
                        // after configuration writes elsewhere.
                        device.SendCommand(enableConfigModeCommandId);
                    }
                }
                else
                {
                    Logger.Write("HANDSET450: ResetSettingsToDefaultValues: Configuration mode permission denied");
                    // Caught by the outer handler below, logged with its message, then rethrown
                    // unchanged.
                    throw new Exception("The device is not in a state where settings can be reset. Make sure device is idle and try again.");
                }
            }
            catch (Exception ex)
            {
                Logger.Write("HANDSET450: ResetSettingsToDefaultValues exception: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Replaces the selectable softphones with Standard, then the supplied ones in order, then
        /// None, and makes sure the device's preferred softphone is one of them. Example: supplied
        /// [L (Lync), P] gives [Standard, L, P, None]. Device errors after the list rebuild are
        /// logged and swallowed, so the list is updated even when the device cannot be reached.
        /// </summary>
        public override List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                List<SoftphoneInfo> availableSoftphones = value; 
                availableSoftphoneInfos.Clear();
                availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
                foreach (SoftphoneInfo spInfo in availableSoftphones)
                {
                    availableSoftphoneInfos.Add(spInfo);
                }
                availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = noneSoftphoneGuid, Name = noneSoftphoneName });

                try
                {
                    // Both the GUID string and the numeric code are read before anything changes;
                    // the numeric code is compared at the end to decide whether a write is needed.
                    string targetSoftphoneGuid = device.GetStringParameter(preferredSoftphoneGuidParameterId);
                    int devicePreferredSoftphone = device.GetIntegerParameter(preferredSoftphoneParameterId);

                    // Check SP availability.
                    // If not - then select default as does Standard - select most appropriate option.
                    Guid sp_guid = Guid.Empty;
                    // An unparsable string leaves sp_guid as Guid.Empty, which matches no entry
                    // and so triggers the fallback below.
                    try
                    {
                        sp_guid = new Guid(targetSoftphoneGuid);
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("HANDSET450: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                    }
                    // The fallback runs only when the stored GUID is absent from the rebuilt list;
                    // a stored Standard or None GUID is kept as is.
                    if (availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == sp_guid).Any() == false)
                    {
                        SoftphoneInfo lyncSPInfo = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                        // MS devices prefer a Lync softphone and otherwise Standard.
                        if (isMsDevice)
                        {
                            if (lyncSPInfo != null)
                            {
                                sp_guid = lyncSPInfo.Id;
                            }
                            else
                            {
                                sp_guid = standardSoftphoneGuid;
                            }
                        }
                        else
                        {
                            // Other devices prefer the first SDK softphone, then a Lync softphone
                            // if it is the only one supplied, then the first supplied non-Lync
                            // softphone. Example: supplied [L (Lync), P] with no SDK softphone: L
                            // is found, but two are supplied, so the loop picks P.
                            SoftphoneInfo officialSPInfo = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                            if (officialSPInfo != null)
                            {
                                sp_guid = officialSPInfo.Id;
                            }
                            else if (lyncSPInfo != null && availableSoftphones.Count == 1) // Only Lync - go for it, but Standard works just as good.
                            {
                                sp_guid = lyncSPInfo.Id;
                            }
                            else
                            {
                                if (availableSoftphones.Count > 0)
                                {
                                    foreach (SoftphoneInfo spInfo in availableSoftphones)
                                    {
                                        if (spInfo.IsLyncSoftphone == false)
                                        {
                                            sp_guid = spInfo.Id;
                                            break;
                                        }
                                    }
                                    // A sp_guid still empty here means no supplied softphone was
                                    // non-Lync, so the Lync entry is used.
                                    if (sp_guid.Equals(Guid.Empty))
                                    {
                                        // Only Lync - go for it, but Standard works just as good.
                                        if (lyncSPInfo != null)
                                        {
                                            sp_guid = lyncSPInfo.Id;
                                        }
                                        else
                                        {
                                            sp_guid = standardSoftphoneGuid;
                                        }
                                    }
                                }
                                else
                                {
                                    // No softphones were supplied, so only Standard and None
                                    // exist, and Standard is chosen.
                                    sp_guid = standardSoftphoneGuid;
                                }
                            }
                        }
                        // Only the GUID parameter is written here; the numeric code follows below,
                        // after conversion.
                        device.SetParameter(preferredSoftphoneGuidParameterId, sp_guid.ToString());
                    }

                    // Update softphone options
                    List<string> softphoneNames =
                        availableSoftphoneInfos
                        .Select(softphone => softphone.Name)
                        .ToList();

                    // If sp_guid matches no entry, the displayed selection falls back to entry 0,
                    // Standard.
                    SoftphoneInfo selSoftphoneInfo = availableSoftphoneInfos.Where(softphoneInfo => sp_guid.Equals(softphoneInfo.Id)).FirstOrDefault();
                    string selSoftphoneName = (selSoftphoneInfo != null ? selSoftphoneInfo.Name : availableSoftphoneInfos[0].Name);
                    // Rebuilt with the current Enabled flag and an unprotected state, after which
                    // the groups are rebuilt so they show the new list.
                    deviceSettings[preferredSoftphoneGuid] =
                        new Setting(
                            preferredSoftphoneGuid,
                            preferredSoftphoneSettingName,
                            preferredSoftphoneSettingHelp,
                            preferredSoftphoneSettingEnabled,
                            false,
                            false,
                            true, // Include in configuration file
                            new ListSettingValue(
                                new List<string>(softphoneNames),
                                selSoftphoneName));
                    UpdateSettingsGroups();


                    // The numeric code is written only when it differs from the device's value and
                    // the device allows configuration writes; otherwise the mismatch is just
                    // logged. The config-mode command is sent after the attempt even if the write
                    // threw.
                    int gpPreferredSoftphoneId = ConvertSoftphoneGuidToPreferredSoftphoneId(sp_guid);
                    if (gpPreferredSoftphoneId != devicePreferredSoftphone)
                    {
                        Logger.Write(String.Format("HANDSET450: AvailableSoftphones: Changing PREFERRED_SOFTPHONE from {0} to {1}", devicePreferredSoftphone, gpPreferredSoftphoneId));
                        if (device.GetBooleanParameter(updateAllowedParameterId))
                        {
                            try
                            {
                                device.SetParameter(preferredSoftphoneParameterId, gpPreferredSoftphoneId);
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("HANDSET450: Exception setting PREFERRED_SOFTPHONE: " + ex);
                            }
                            device.SendCommand(enableConfigModeCommandId);
                        }
                        else
                        {
                            Logger.Write("HANDSET450: AvailableSoftphones: Configuration mode permission denied");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write("HANDSET450: Exception during initialization of preferred softphone: " + ex);
                }
            }
        }

        /// <summary>
        /// Reloads every editable setting from the device and marks protected ones as disabled.
        /// Pending edits are discarded first, even if the read later fails. Runs under the plugin's
        /// device lock and returns quietly when the plugin has no device. Errors are logged and
        /// rethrown; entries replaced before a failure stay replaced, but the groups are rebuilt
        /// only at the end, so they keep the previous Setting objects.
        /// </summary>
        public override void UpdateSettingsFromDevice()
        {
            Logger.Write("HANDSET450: UpdateSettingsFromDevice");
            unwrittenSettingIds.Clear();

            try
            {
                lock (pluginDevice.deviceAccessLock)
                {
                    if (pluginDevice.device == null)
                    {
                        return;
                    }

                    // Check if device is password protected
                    CheckForPassword();

                    bool settingIsProtected;

                    // The integer is used as an index into the tone names; for example, 1 selects
                    // Bass.
                    int idxToneSetting = device.GetIntegerParameter(toneSettingParameterId);
                    settingIsProtected = IsParameterProtected(toneSettingParameterId);
                    // A protected parameter is shown as protected and disabled; otherwise it is
                    // enabled.
                    toneSettingEnable = !settingIsProtected;
                    deviceSettings[toneSettingGuid] =
                        new Setting(
                            toneSettingGuid,
                            toneSettingName,
                            toneSettingHelp,
                            toneSettingEnable,
                            settingIsProtected,
                            false,
                            true, // Include in configuration file
                            new ListSettingValue(
                                new List<string>(toneSettingValueNames),
                                toneSettingValueNames[idxToneSetting]));

                    bool outRingerEnabled = device.GetBooleanParameter(outRingerEnabledParameterId);
                    settingIsProtected = IsParameterProtected(outRingerEnabledParameterId);
                    ringToneSettingEnable = !settingIsProtected;
                    deviceSettings[ringToneSettingGuid] =
                        new Setting(
                            ringToneSettingGuid,
                            ringToneSettingsName,
                            ringToneSettingsHelp,
                            ringToneSettingEnable,
                            settingIsProtected,
                            false,
                            true, // Include in configuration file
                            new BoolSettingValue(outRingerEnabled));

                    // Any value above zero shows as enabled. ApplySettings writes back 20 or 0, so
                    // a different non-zero device value becomes 20 the next time this setting is
                    // written.
                    int microphoneReminder = device.GetIntegerParameter(microphoneReminderParameterId);
                    settingIsProtected = IsParameterProtected(microphoneReminderParameterId);
                    muteReminderSettingEnable = !settingIsProtected;
                    deviceSettings[muteReminderSettingGuid] =
                        new Setting(
                            muteReminderSettingGuid,
                            muteReminderSettingsName,
                            muteReminderSettingsHelp,
                            muteReminderSettingEnable,
                            settingIsProtected,
                            false,
                            true, // Include in configuration file
                            new BoolSettingValue(microphoneReminder > 0));

                    // The stored GUID string is parsed; a GUID not found in
                    // availableSoftphoneInfos shows the first entry, Standard, as selected.
                    string prefSP = device.GetStringParameter(preferredSoftphoneGuidParameterId);
                    Guid softphoneGuid = new Guid(prefSP);
                    SoftphoneInfo softphoneInfo = availableSoftphoneInfos.Where(softphone => softphoneGuid.Equals(softphone.Id)).FirstOrDefault();
                    List<string> softphoneNames =
                        availableSoftphoneInfos
                        .Select(softphone => softphone.Name)
                        .ToList();
                    // Find the name of the currently selected soft phone and store that name as the selected value
                    string softphoneName = (softphoneInfo != null ? softphoneInfo.Name : availableSoftphoneInfos[0].Name);
                    // The preferred softphone is always enabled and never marked protected, unlike
                    // the parameter-backed settings above.
                    preferredSoftphoneSettingEnabled = true;
                    deviceSettings[preferredSoftphoneGuid] =
                        new Setting(
                            preferredSoftphoneGuid,
                            preferredSoftphoneSettingName,
                            preferredSoftphoneSettingHelp,
                            preferredSoftphoneSettingEnabled,
                            false,
                            false,
                            true, // Include in configuration file
                            new ListSettingValue(
                                softphoneNames,
                                softphoneName));

                    bool phoneLineUndock = device.GetBooleanParameter(phoneLineUndockParameterId);
                    settingIsProtected = IsParameterProtected(phoneLineUndockParameterId);
                    phoneLineUndockSettingEnabled = !settingIsProtected;
                    deviceSettings[phoneLineUndockGuid] =
                        new Setting(
                            phoneLineUndockGuid,
                            phoneLineUndockSettingName,
                            phoneLineUndockSettingHelp,
                            phoneLineUndockSettingEnabled,
                            settingIsProtected,
                            false,
                            true, // Include in configuration file
                            new BoolSettingValue(phoneLineUndock));

                    bool enableWidebandAudio = device.GetBooleanParameter(cordlessWbsParameterId);
                    settingIsProtected = IsParameterProtected(cordlessWbsParameterId);
                    enableWidebandAudioSettingEnabled = !settingIsProtected;
                    deviceSettings[enableWidebandAudioGuid] =
                        new Setting(
                            enableWidebandAudioGuid,
                            enableWidebandAudioSettingName,
                            enableWidebandAudioSettingHelp,
                            enableWidebandAudioSettingEnabled,
                            settingIsProtected,
                            false,
                            true, // Include in configuration file
                            new BoolSettingValue(enableWidebandAudio));

                    bool pcAudioControl = device.GetBooleanParameter(hsIsPcAudioControlledParameterId);
                    settingIsProtected = IsParameterProtected(hsIsPcAudioControlledParameterId);
                    pcAudioControlSettingEnabled = !settingIsProtected;
                    deviceSettings[pcAudioControlGuid] =
                        new Setting(
                            pcAudioControlGuid,
                            pcAudioControlSettingName,
                            pcAudioControlSettingHelp,
                            pcAudioControlSettingEnabled,
                            settingIsProtected,
                            false,
                            true, // Include in configuration file
                            new BoolSettingValue(pcAudioControl));

                    // Likewise always enabled and unprotected, independent of the password.
                    bool communicationLinkControl = device.GetBooleanParameter(enableCommunicationLinkControlParameterId);
                    enableCommunicationLinkControlSettingEnabled = true;
                    deviceSettings[enableCommunicationLinkControlGuid] =
                        new Setting(
                            enableCommunicationLinkControlGuid,
                            enableCommunicationLinkControlSettingName,
                            enableCommunicationLinkControlSettingHelp,
                            enableCommunicationLinkControlSettingEnabled,
                            false,
                            false,
                            true, // Include in configuration file
                            new BoolSettingValue(communicationLinkControl));

                    // The plugin's focus follows the device's stored preference, and the
                    // notification is raised only when the focus actually changes.
                    if (pluginDevice.SoftphoneInFocus != softphoneGuid)
                    {
                        pluginDevice.SoftphoneInFocus = softphoneGuid;

                        // N.B. pluginDevice.ShowCommunicationLinkControl is not set here as it's only valid if the SoftphoneInFocus is a communicationlink softphone
                        pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
                    }

                    UpdateSettingsGroups();

                    Logger.Write("HANDSET450: UpdateSettingsFromDevice done");
                }
            }
            catch (Exception ex)
            {
                Logger.Write(String.Format("HANDSET450: UpdateSettingsFromDevice exception: {0}", ex));
                throw;
            }
        }

        /// <summary>
        /// Writes each pending edit to the device in a fixed order under the device lock, removing
        /// each id once it is written. If a write throws, the earlier edits are done and the rest
        /// stay pending for another call. The preferred softphone goes last because it needs
        /// configuration mode. Any exception is held, the cleanup in finally runs, and the held
        /// exception is thrown afterwards.
        /// </summary>
        public override void ApplySettings()
        {
            Logger.Write(String.Format("HANDSET450: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));
            if (!HasUnsavedChanges())
            {
                return;
            }

            lock (pluginDevice.deviceAccessLock)
            {
                // With no device, the pending edits stay recorded.
                if (pluginDevice.device == null)
                {
                    return;
                }

                bool configModeEntered = false;
                Exception storedException = null;
                try
                {
                    if (unwrittenSettingIds.Contains(toneSettingGuid))
                    {
                        ListSettingValue value = deviceSettings[toneSettingGuid].Value as ListSettingValue;
                        if (value != null)
                        {
                            // The selected name's position is the device value; for example,
                            // Treble gives 2.
                            int settingValue = value.Values.IndexOf(value.Value);
                            device.SetParameter(toneSettingParameterId, settingValue);
                        }
                        unwrittenSettingIds.Remove(toneSettingGuid);
                    }
                    if (unwrittenSettingIds.Contains(ringToneSettingGuid))
                    {
                        BoolSettingValue value = deviceSettings[ringToneSettingGuid].Value as BoolSettingValue;
                        // A missing or non-bool value writes false.
                        device.SetParameter(outRingerEnabledParameterId, value != null && value.Value);
                        unwrittenSettingIds.Remove(ringToneSettingGuid);
                    }
                    if (unwrittenSettingIds.Contains(muteReminderSettingGuid))
                    {
                        BoolSettingValue value = deviceSettings[muteReminderSettingGuid].Value as BoolSettingValue;
                        // The mute reminder is stored as an integer: 20 when on, 0 when off.
                        device.SetParameter(microphoneReminderParameterId, (value != null && value.Value ? 20 : 0));
                        unwrittenSettingIds.Remove(muteReminderSettingGuid);
                    }
                    if (unwrittenSettingIds.Contains(enableCommunicationLinkControlGuid))
                    {
                        BoolSettingValue value = deviceSettings[enableCommunicationLinkControlGuid].Value as BoolSettingValue;
                        device.SetParameter(enableCommunicationLinkControlParameterId, value != null && value.Value);
                        unwrittenSettingIds.Remove(enableCommunicationLinkControlGuid);

                        // The plugin's flag is updated only for a bool value, but the change
                        // notification is raised either way.
                        if (value != null)
                        {
                            pluginDevice.ShowCommunicationLinkControl = value.Value;
                        }
                        pluginDevice.NotifyPropertyChanged("ShowCommunicationLinkControl");
                    }
                    if (unwrittenSettingIds.Contains(enableWidebandAudioGuid))
                    {
                        BoolSettingValue value = deviceSettings[enableWidebandAudioGuid].Value as BoolSettingValue;
                        device.SetParameter(cordlessWbsParameterId, value != null && value.Value);
                        unwrittenSettingIds.Remove(enableWidebandAudioGuid);
                    }
                    if (unwrittenSettingIds.Contains(phoneLineUndockGuid))
                    {
                        BoolSettingValue value = deviceSettings[phoneLineUndockGuid].Value as BoolSettingValue;
                        device.SetParameter(phoneLineUndockParameterId, value != null && value.Value);
                        unwrittenSettingIds.Remove(phoneLineUndockGuid);
                    }
                    if (unwrittenSettingIds.Contains(pcAudioControlGuid))
                    {
                        BoolSettingValue value = deviceSettings[pcAudioControlGuid].Value as BoolSettingValue;
                        device.SetParameter(hsIsPcAudioControlledParameterId, value.Value);
                        unwrittenSettingIds.Remove(pcAudioControlGuid);
                    }
                    if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                    {
                        // Changing the preferred softphone requires the device to be in configuration mode.

                        Logger.Write("HANDSET450: Entering configuration update mode");
                        // Checked before any softphone write. When it fails, configModeEntered
                        // stays false, so finally rebuilds the groups instead of sending the
                        // config command.
                        if (!device.GetBooleanParameter(updateAllowedParameterId))
                        {
                            throw new Exception("The device is not in a state where all settings can be applied. Make sure device is idle and try to apply settings again.");
                        }
                        configModeEntered = true;

                        // Settings applied --->
                        if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                        {
                            ListSettingValue setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                            // The displayed name is mapped back to its GUID through the first
                            // entry with that name, so names must be unique in
                            // availableSoftphoneInfos for the right softphone to be chosen.
                            Guid selectedSoftphone = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value).FirstOrDefault().Id;

                            // Both the numeric code and the GUID string are written so the two
                            // device parameters agree.
                            device.SetParameter(preferredSoftphoneParameterId, ConvertSoftphoneGuidToPreferredSoftphoneId(selectedSoftphone));
                            device.SetParameter(preferredSoftphoneGuidParameterId, selectedSoftphone.ToString());

                            // The plugin focus is set directly, because this path does not reread
                            // the device.
                            pluginDevice.SoftphoneInFocus = selectedSoftphone;
                            pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");

                            unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                        }
                        // <--- Settings applied
                    }
                    Logger.Write("HANDSET450: ApplySettings done");
                }
                catch (Exception ex)
                {
                    storedException = ex;
                    Logger.Write(String.Format("HANDSET450: ApplySettings exception: {0}", ex));
                }
                finally
                {
                    try
                    {
                        // After configuration-mode writes, the config command is sent; otherwise
                        // the groups are rebuilt and a Settings change is announced. The groups
                        // are not rebuilt on the configuration-mode path.
                        if (configModeEntered)
                        {
                            Logger.Write("HANDSET450: Leaving configuration update mode");
                            device.SendCommand(enableConfigModeCommandId);
                        }
                        else
                        {
                            UpdateSettingsGroups();
                            pluginDevice.NotifyPropertyChanged("Settings");
                        }
                    }
                    catch (Exception ex2)
                    {
                        // An error here replaces any earlier stored exception, so only the later
                        // one is thrown.
                        storedException = ex2;
                    }
                }
                if (storedException != null)
                {
                    // Re-throw the exception in the hope that the GUI will be able to display a true error message
                    throw storedException;
                }
            }
        }

        #endregion
    }
    #endregion  // Device settings
}
