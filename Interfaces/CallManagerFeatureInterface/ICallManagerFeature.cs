namespace CallManagerFeatureInterface
{
    /// <summary>
    /// Marks a device that the Call Manager application can serve.
    /// </summary>
    public interface ICallManagerFeature
    {
    }
}
