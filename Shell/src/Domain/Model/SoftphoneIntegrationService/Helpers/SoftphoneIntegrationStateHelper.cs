/*
 * Maps a softphone integration part's IntegrationState onto the model's SoftphoneIntegrationState
 * by copying Connected and Information.
 */
using SoftphoneIntegrationPartInterface;
using Shell.Domain.Types;

namespace Shell.Domain.Model.SoftphoneIntegrationService.Helpers
{
    /// <summary>
    /// Copies a part's integration state into the model's state type.
    /// </summary>
    public static class SoftphoneIntegrationStateHelper
    {
        public static SoftphoneIntegrationState ConvertState(IntegrationState integrationState)
        {
            // A null part state becomes a default state that is not connected and has null
            // Information, so callers never get null back.
            if (integrationState == null)
            {
                return new SoftphoneIntegrationState();
            }

            return new SoftphoneIntegrationState
                       {
                           Connected = integrationState.Connected,
                           Information = integrationState.Information
                       };
        }
    }
}
