/*
 * Holds one softphone integration's names, id, connection state, the devices it uses for call
 * control and audio, and its settings groups. DeepClone returns an independent copy through
 * ObjectHelper.
 */
using System;
using System.Collections.Generic;
using Shell.Domain.Types;
using Shell.Domain.Types.SoftphoneSettings;
using Shell.Technical_Services;

namespace Shell.Domain.Model.SoftphoneIntegrationService
{
    /// <summary>
    /// The state of one softphone integration part as the service keeps it and hands out copies
    /// of it.
    /// </summary>
    [Serializable]
    public class SoftphoneIntegrationDataModel
    {
        public string Name { get; set; }
        public string SoftphoneName { get; set; }
        public Guid Id { get; set; }

        public SoftphoneIntegrationState State { get; set; }

        public bool SupportsCallControlDevice { get; set; }
        public string CallControlDevice { get; set; }
        public bool SupportsAudioInputDevice { get; set; }
        public string AudioInputDevice { get; set; }
        public bool SupportsAudioOutputDevice { get; set; }
        public string AudioOutputDevice { get; set; }

        public Guid SoftphoneInFocus { get; set; }

        /// <summary>
        /// May be null, since ToSoftphoneSettingGroups returns null when a part has no settings.
        /// </summary>
        public IEnumerable<SoftphoneSettingsGroup> SoftphoneSettingGroups { get; set; }

        /// <summary>
        /// Handing out a clone keeps callers from changing the instance the service keeps.
        /// </summary>
        public SoftphoneIntegrationDataModel DeepClone()
        {
            return ObjectHelper.DeepClone(this);
        }
    }
}
