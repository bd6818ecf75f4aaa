/*
 * Holds a battery's charge percentage, charging state and low flag.
 */
namespace BatteryStatusFeatureInterface
{
    public class BatteryStatus
    {
        public int PercentageLevel { get; set; }

        public bool Charging { get; set; }

        public bool BatteryLow { get; set; }
    }
}
