using System;

namespace Shell.Domain.Types
{
    /// <summary>
    /// Whether a softphone integration is connected to its softphone, and a text about it.
    /// </summary>
    [Serializable]
    public class SoftphoneIntegrationState
    {
        public bool Connected { get; set; }
        public string Information { get; set; }
    }
}
