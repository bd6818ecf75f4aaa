using System;

namespace Shell.Domain.Types
{
    /// <summary>
    /// One entry of a dongle's pairing list.
    /// </summary>
    [Serializable]
    public class PairedDevice
    {
        public string ProductName { get; set; }
        public string SerialNumber { get; set; }
        public DateTime LastTimeConnected { get; set; }
    }
}
