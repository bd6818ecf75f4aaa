/*
 * An on/off device setting whose state is Value. It carries the identity, help text and
 * availability fields that the other IBaseSetting types also have.
 */
using System;

namespace Shell.Domain.Types.DeviceSettings
{
    /// <summary>
    /// An on/off setting.
    /// </summary>
    [Serializable]
    public class BoolSetting : IBaseSetting
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string HelpText { get; set; }

        public bool Enabled { get; set; }
        public bool CanInvoke { get; set; }

        public bool IsProtected { get; set; }

        public bool Value { get; set; }
    }
}
