using System;
using System.Collections.Generic;

namespace Shell.Domain.Types.DeviceSettings
{
    /// <summary>
    /// One value chosen from Values, which the user can also delete from the list.
    /// </summary>
    [Serializable]
    public class DeleteListSetting : IBaseSetting
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string HelpText { get; set; }

        public bool Enabled { get; set; }
        public bool CanInvoke { get; set; }

        public bool IsProtected { get; set; }

        public List<string> Values { get; set; }
        public string Value { get; set; }
    }
}
