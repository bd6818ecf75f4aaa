using System;
using System.Collections.Generic;
using System.Linq;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Evolve75e_Part.Helpers;
using Evolve75e_Part.Settings.GnpSettings;
using Evolve75e_Part.Settings.SettingsProtection;
using GnProtocol;

namespace Evolve75e_Part.Settings.AggregateSettings.PreferredSoftphone
{
    public interface IPreferredSoftphoneSetting : IDeviceSetting
    {
        /// <summary>
        /// The softphones offered besides Standard (always first) and None (always last).
        /// </summary>
        List<SoftphoneInfo> AvailableSoftphones { set; }

        Guid SelectedSoftphone { get; }
    }

    /// <summary>
    /// The headset keeps only the one-byte softphone id (0xFF for Standard, 0x08 for None); the
    /// softphone's GUID is kept by the settings persister under the headset's serial number. A
    /// read takes the stored GUID when its softphone has the id the headset reports, otherwise the
    /// first softphone with that id, otherwise Standard.
    /// </summary>
    public class PreferredSoftphoneSetting : GnpSetting, IPreferredSoftphoneSetting
    {
        const string persistedValueName = "PreferredSoftphoneGuid";
        const string standardSoftphoneName = "Standard softphone";
        const string noneSoftphoneName = "None (Audio only)";
        private static readonly Guid standardSoftphoneGuid = new Guid("508D6CFD-D51D-4C0A-95CB-93F5D849E425");
        private static readonly Guid noneSoftphoneGuid = new Guid("3D43FF35-6AD6-4301-9157-5AB88551D977");

        private readonly global::SettingsPersister.ISettingsPersister settingsPersister;
        private readonly ILogger logger;
        private readonly string serialNumber;
        private readonly List<SoftphoneInfo> availableSoftphoneInfos = new List<SoftphoneInfo>();
        private Guid softphoneToWrite;

        public PreferredSoftphoneSetting(IGnProtocol gnProtocol, byte gnpAddress, ISettingsProtectionHelper protectionHelper, global::SettingsPersister.ISettingsPersister settingsPersister, ILogger logger, string serialNumber)
            : base(gnProtocol, gnpAddress, protectionHelper, 0x25, new Guid("46377562-41F0-4117-9B6D-F3D2596F53E2"),
                   "Preferred softphone",
                   "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.",
                   new ListSettingValue(new List<string> { standardSoftphoneName }, standardSoftphoneName))
        {
            this.settingsPersister = settingsPersister;
            this.logger = logger;
            this.serialNumber = serialNumber;
            this.AvailableSoftphones = new List<SoftphoneInfo>();
        }

        public Guid SelectedSoftphone { get; private set; }

        /// <summary>
        /// The selection is read again so that it shows among the new names. A failed read is
        /// logged and leaves the previous value.
        /// </summary>
        public List<SoftphoneInfo> AvailableSoftphones
        {
            set
            {
                availableSoftphoneInfos.Clear();
                availableSoftphoneInfos.Add(new SoftphoneInfo { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
                availableSoftphoneInfos.AddRange(value);
                availableSoftphoneInfos.Add(new SoftphoneInfo { Id = noneSoftphoneGuid, Name = noneSoftphoneName });

                if (this.SelectedSoftphone == Guid.Empty)
                {
                    return;
                }
                try
                {
                    this.ReadFromDevice();
                }
                catch (Exception ex)
                {
                    logger.Write("Evolve75e: Exception reading the preferred softphone: " + ex);
                }
            }
        }

        protected override IBaseSettingValue Decode(byte[] raw)
        {
            int deviceSoftphoneId = raw.Length > 0 ? raw[0] : 0xFF;
            Guid storedGuid;
            Guid.TryParse(settingsPersister.GetValue(serialNumber, persistedValueName), out storedGuid);

            SoftphoneInfo softphone =
                availableSoftphoneInfos.FirstOrDefault(sp => sp.Id == storedGuid && GetGnpSoftphoneId(sp) == deviceSoftphoneId) ??
                availableSoftphoneInfos.FirstOrDefault(sp => GetGnpSoftphoneId(sp) == deviceSoftphoneId) ??
                availableSoftphoneInfos[0];
            this.SelectedSoftphone = softphone.Id;

            return new ListSettingValue(availableSoftphoneInfos.Select(sp => sp.Name).ToList(), softphone.Name);
        }

        /// <summary>
        /// The softphone is found by its display name; an unknown name selects Standard.
        /// </summary>
        protected override byte[] Encode(IBaseSettingValue value)
        {
            var listValue = value as ListSettingValue;
            SoftphoneInfo softphone = availableSoftphoneInfos.FirstOrDefault(sp => listValue != null && sp.Name == listValue.Value) ?? availableSoftphoneInfos[0];
            softphoneToWrite = softphone.Id;
            return new byte[] { (byte)GetGnpSoftphoneId(softphone) };
        }

        /// <summary>
        /// The GUID is stored only after the headset took the id.
        /// </summary>
        protected override void WriteRawValue(byte[] value)
        {
            base.WriteRawValue(value);
            settingsPersister.SetValue(serialNumber, persistedValueName, softphoneToWrite.ToString());
            this.SelectedSoftphone = softphoneToWrite;
        }

        private static int GetGnpSoftphoneId(SoftphoneInfo softphone)
        {
            if (softphone.Id == standardSoftphoneGuid)
            {
                return 0xFF;
            }
            if (softphone.Id == noneSoftphoneGuid)
            {
                return 0x08;
            }
            return softphone.GnpPreferredSoftphoneId;
        }
    }
}
