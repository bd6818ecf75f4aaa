/*
 * One device's view of a softphone integration: its name and connection state, the devices it
 * uses, and whether it is the preferred softphone.
 */
using System;

namespace Shell.Domain.Types
{
    /// <summary>
    /// A softphone integration as one device's model shows it.
    /// </summary>
    [Serializable]
    public class SoftphoneStatus
    {
        public string SoftphoneName { get; set; }
        public SoftphoneIntegrationState IntegrationState { get; set; }

        /// <summary>
        /// Each Supports flag pairs with the device name that follows it.
        /// </summary>
        public bool SupportsCallControlDevice { get; set; }
        public string CallControlDevice { get; set; }
        public bool SupportsAudioInputDevice { get; set; }
        public string AudioInputDevice { get; set; }
        public bool SupportsAudioOutputDevice { get; set; }
        public string AudioOutputDevice { get; set; }

        public bool IsPreferredSoftphone { get; set; }
    }
}
