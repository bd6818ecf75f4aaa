namespace BatteryStatusFeatureInterface
{
    public interface IBatteryStatusFeature
    {
        /// <summary>
        /// Changes are announced with PropertyChanged("BatteryStatus"); may be null.
        /// </summary>
        BatteryStatus BatteryStatus { get; }
    }
}
