using System;

namespace Shell.Domain.Types
{
    /// <summary>
    /// The model's copy of the battery status that a plugin reports.
    /// </summary>
    [Serializable]
    public class BatteryStatus
    {
        public bool BatteryLow { get; set; }
        public bool Charging { get; set; }
        public int PercentageLevel { get; set; }
    }
}
