/*
 * Reports whether a headset is currently connected to the device.
 */
namespace ConnectedHeadsetFeatureInterface
{
    public interface IConnectedHeadsetFeature
    {
        bool IsHeadsetConnected { get; }
    }
}
