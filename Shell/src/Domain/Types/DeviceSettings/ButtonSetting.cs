using System;

namespace Shell.Domain.Types.DeviceSettings
{
    /// <summary>
    /// A button; pressing it invokes the setting on the device.
    /// </summary>
    [Serializable]
    public class ButtonSetting : IBaseSetting
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string HelpText { get; set; }

        public bool Enabled { get; set; }
        public bool CanInvoke { get; set; }

        public bool IsProtected { get; set; }

        public string ButtonText { get; set; }
    }
}
