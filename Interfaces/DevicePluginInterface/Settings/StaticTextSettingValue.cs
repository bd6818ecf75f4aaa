namespace DevicePluginInterface.Settings
{
    /// <summary>
    /// Read-only text, e.g. a firmware version.
    /// </summary>
    public class StaticTextSettingValue : IBaseSettingValue
    {
        public StaticTextSettingValue(string text)
        {
            this.Text = text;
        }

        public string Text { get; private set; }
    }
}
