using System;

namespace DevicePluginInterface
{
    /// <summary>
    /// A softphone integration the Shell offers to the plugins, e.g. for a preferred softphone
    /// setting.
    /// </summary>
    public class SoftphoneInfo
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public bool IsLyncSoftphone { get; set; }

        public bool IsSdkSoftphone { get; set; }

        public int GnpPreferredSoftphoneId { get; set; }
    }
}
