/*
 * Exposes the device's custom name as a read-only property.
 */
namespace CustomNameFeatureInterface
{
    public interface ICustomNameFeature
    {
        string CustomName { get; }
    }
}
