using System;
using System.Linq;
using System.Text;
using DevicePluginInterface.Settings;
using Evolve75e_Part.Settings.SettingsProtection;

namespace Evolve75e_Part.Settings
{
    /// <summary>
    /// One setting of the device as the settings groups show it.
    /// </summary>
    public interface IDeviceSetting
    {
        /// <summary>
        /// The current value as last read from the device or as last changed.
        /// </summary>
        Setting Setting { get; }

        /// <summary>
        /// True after SetValue until the value is written to or read from the device again.
        /// </summary>
        bool IsChanged { get; }

        void ReadFromDevice();

        void SetValue(IBaseSettingValue value);

        void WriteToDevice();
    }

    /// <summary>
    /// A setting kept in the device as a raw value. The kind of the initial value chooses its
    /// coding: a BoolSettingValue is one byte, 0 or 1; a ListSettingValue is one byte, the index
    /// of the selected entry; a StaticTextSettingValue is ASCII text (read only). An empty raw
    /// value (never written) reads as false, the first entry or empty text.
    /// </summary>
    public abstract class DeviceSetting : IDeviceSetting
    {
        private readonly ISettingsProtectionHelper protectionHelper;
        private readonly int parameterId;

        protected DeviceSetting(ISettingsProtectionHelper protectionHelper, int parameterId, Guid id, string name, string helpText, IBaseSettingValue initialValue)
        {
            this.protectionHelper = protectionHelper;
            this.parameterId = parameterId;
            this.Setting = new Setting(id, name, helpText, false, false, false, !this.IsReadOnly(initialValue), initialValue);
        }

        public Setting Setting { get; private set; }

        public bool IsChanged { get; private set; }

        public void ReadFromDevice()
        {
            IBaseSettingValue value = this.Decode(this.ReadRawValue() ?? new byte[0]);
            // Read-only values are shown enabled and never protected, as product information.
            bool isProtected = !this.IsReadOnly(value) && this.protectionHelper.IsProtected(this.parameterId);
            this.Setting = new Setting(this.Setting.Id, this.Setting.Name, this.Setting.HelpText, !isProtected, isProtected, false, this.Setting.IncludeInConfigurationFile, value);
            this.IsChanged = false;
        }

        /// <summary>
        /// The setting object is replaced, never changed in place; only the value differs.
        /// </summary>
        public void SetValue(IBaseSettingValue value)
        {
            Setting s = this.Setting;
            this.Setting = new Setting(s.Id, s.Name, s.HelpText, s.Enabled, s.IsProtected, s.CanInvoke, s.IncludeInConfigurationFile, value);
            this.IsChanged = true;
        }

        public void WriteToDevice()
        {
            if (!this.IsChanged)
            {
                return;
            }

            this.WriteRawValue(this.Encode(this.Setting.Value));
            this.IsChanged = false;
        }

        protected abstract byte[] ReadRawValue();

        protected abstract void WriteRawValue(byte[] value);

        protected virtual IBaseSettingValue Decode(byte[] raw)
        {
            var listValue = this.Setting.Value as ListSettingValue;
            if (listValue != null)
            {
                // An index the list does not have shows the first entry.
                int index = raw.Length > 0 && raw[0] < listValue.Values.Count ? raw[0] : 0;
                return new ListSettingValue(listValue.Values.ToList(), listValue.Values[index]);
            }
            if (this.Setting.Value is BoolSettingValue)
            {
                return new BoolSettingValue(raw.Length > 0 && raw[0] != 0);
            }

            return new StaticTextSettingValue(Encoding.ASCII.GetString(raw).TrimEnd('\0'));
        }

        protected virtual byte[] Encode(IBaseSettingValue value)
        {
            var listValue = value as ListSettingValue;
            if (listValue != null)
            {
                return new byte[] { (byte)listValue.Values.IndexOf(listValue.Value) };
            }
            var boolValue = value as BoolSettingValue;
            if (boolValue != null)
            {
                return new byte[] { (byte)(boolValue.Value ? 1 : 0) };
            }

            throw new NotSupportedException(string.Format("Evolve75e: setting '{0}' cannot be written", this.Setting.Name));
        }

        private bool IsReadOnly(IBaseSettingValue value)
        {
            return value is StaticTextSettingValue;
        }
    }
}
