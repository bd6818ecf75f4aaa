/*
 * A device setting that only shows Text and cannot be edited, with the shared fields of every
 * IBaseSetting type.
 */
using System;

namespace Shell.Domain.Types.DeviceSettings
{
    /// <summary>
    /// Read-only text, e.g. a firmware version.
    /// </summary>
    [Serializable]
    public class StaticTextSetting : IBaseSetting
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string HelpText { get; set; }

        public bool Enabled { get; set; }
        public bool CanInvoke { get; set; }

        public bool IsProtected { get; set; }

        public string Text { get; set; }
    }
}
