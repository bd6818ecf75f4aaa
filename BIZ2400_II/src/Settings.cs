namespace BIZ2400_II
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Text;
    using DeviceApi;
    using DevicePluginInterface.Settings;
    using Microsoft.Practices.EnterpriseLibrary.Logging;

    /// <summary>
    /// The live settings of an open device: the name of the paired mobile phone (parameter 5099),
    /// read from the device and replaced when the device reports a new one.
    /// </summary>
    internal class Settings : SettingsBase
    {
        #region private fields
        private const int mobileNameParameterId = 5099;

        private readonly IDevice device;
        private readonly PluginDevice pluginDevice;

        private const string mobilePhoneGroupName = "Mobile phone";
        private readonly Guid mobilePhoneGroupGuid = new Guid("6F0D2B8E-3C51-4A47-9E0B-7D1A5C2E8F34");
        private SettingsGroup mobilePhoneGroup;
        private const string mobileNameName = "Paired mobile phone";
        private const string mobileNameHelp = "The name of the mobile phone paired with this device.";
        private readonly Guid mobileNameGuid = new Guid("B4E7C912-5A0F-4D36-8C2B-1E9F6A3D7B58");
        private Setting mobileNameSetting;
        #endregion

        public Settings(IDevice device, PluginDevice pluginDevice)
        {
            this.device = device;
            this.pluginDevice = pluginDevice;

            // A failed read is only logged, and the name stays empty until the device reports one.
            byte[] mobileName = new byte[0];
            try
            {
                mobileName = device.GetByteArrayParameter(mobileNameParameterId, -1);
            }
            catch (Exception ex)
            {
                Logger.Write("BIZ2400_II: Settings constructor exception: " + ex);
            }

            UpdateMobileName(mobileName);
        }

        #region public methods
        /// <summary>
        /// The parameter holds the name as UTF-8 text, ended by a zero byte or by the array's end.
        /// The setting is replaced, never changed in place, and the group is rebuilt with it.
        /// </summary>
        public void UpdateMobileName(byte[] value)
        {
            string name = Encoding.UTF8.GetString(value.TakeWhile(b => b != 0).ToArray());

            mobileNameSetting =
                new Setting(
                    mobileNameGuid,
                    mobileNameName,
                    mobileNameHelp,
                    true,
                    false,
                    false,
                    false, // Do not include in configuration file
                    new StaticTextSettingValue(name));

            mobilePhoneGroup = new SettingsGroup(mobilePhoneGroupGuid, mobilePhoneGroupName, null, true, new List<Setting>() { mobileNameSetting });
        }

        public override void UpdateSettingsFromDevice()
        {
            lock (pluginDevice.deviceAccessLock)
            {
                if (pluginDevice.device == null)
                {
                    return;
                }

                UpdateMobileName(device.GetByteArrayParameter(mobileNameParameterId, -1));
            }
        }

        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return true; }
        }

        public override bool HasSettings
        {
            get { return true; }
        }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get { return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>() { mobilePhoneGroup }); }
        }
        #endregion
    }
}
