/*
 * A settable audio link flag, plus whether to show or change it.
 */
namespace AudioLinkFeatureInterface
{
    public interface IAudioLinkFeature
    {
        bool ShowAudioLinkControl { get; }

        bool CanSetAudioLink { get; }

        bool AudioLink { get; set; }
    }
}
