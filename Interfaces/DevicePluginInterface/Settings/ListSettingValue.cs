using System.Collections.Generic;

namespace DevicePluginInterface.Settings
{
    /// <summary>
    /// One value chosen from a list of values.
    /// </summary>
    public class ListSettingValue : IBaseSettingValue
    {
        public ListSettingValue(IEnumerable<string> values, string value)
        {
            this.Values = new List<string>(values).AsReadOnly();
            this.Value = value;
        }

        public IList<string> Values { get; private set; }

        public string Value { get; private set; }
    }
}
