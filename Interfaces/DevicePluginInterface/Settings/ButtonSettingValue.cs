namespace DevicePluginInterface.Settings
{
    /// <summary>
    /// A button; pressing it calls IDevicePlugin.Invoke with the setting's id.
    /// </summary>
    public class ButtonSettingValue : IBaseSettingValue
    {
        public ButtonSettingValue(string buttonText)
        {
            this.ButtonText = buttonText;
        }

        public string ButtonText { get; private set; }
    }
}
