using System.Collections.Generic;
using DevicePluginInterface.Settings;

namespace DeviceSettingType.DeleteListSettingValue
{
    /// <summary>
    /// A list of entries the user can delete from; Value is the selected entry.
    /// </summary>
    public class DeleteListSettingValue : IBaseSettingValue
    {
        public DeleteListSettingValue(IEnumerable<string> values, string value)
        {
            this.Values = new List<string>(values).AsReadOnly();
            this.Value = value;
        }

        public IList<string> Values { get; private set; }

        public string Value { get; private set; }
    }
}
