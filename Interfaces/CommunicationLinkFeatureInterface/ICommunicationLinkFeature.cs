/*
 * A settable communication link flag, plus whether to show or change it.
 */
namespace CommunicationLinkFeatureInterface
{
    public interface ICommunicationLinkFeature
    {
        bool ShowCommunicationLinkControl { get; }

        bool CanSetCommunicationLink { get; }

        bool CommunicationLink { get; set; }
    }
}
