namespace SettingsPersister
{
    /// <summary>
    /// Keeps per-device values that the device itself does not store, by device serial number
    /// and value name.
    /// </summary>
    public interface ISettingsPersister
    {
        /// <summary>
        /// Returns null when nothing is stored under the name.
        /// </summary>
        string GetValue(string serialNumber, string name);

        void SetValue(string serialNumber, string name, string value);
    }
}
