namespace DockableHeadsetFeatureInterface
{
    public interface IDockableHeadsetFeature
    {
        /// <summary>
        /// Changes are announced with PropertyChanged("IsHeadsetDocked").
        /// </summary>
        bool IsHeadsetDocked { get; }
    }
}
