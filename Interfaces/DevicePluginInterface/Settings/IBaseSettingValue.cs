namespace DevicePluginInterface.Settings
{
    /// <summary>
    /// Marker of a setting's value; the concrete value classes tell the kind of setting.
    /// </summary>
    public interface IBaseSettingValue
    {
    }
}
