/*
 * A boolean setting value, fixed at construction, for passing to IDevicePlugin.SetSetting.
 */
namespace DevicePluginInterface.Settings
{
    public class BoolSettingValue : IBaseSettingValue
    {
        public BoolSettingValue(bool value)
        {
            this.Value = value;
        }

        public bool Value { get; private set; }
    }
}
