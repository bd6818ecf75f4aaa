using System;
using System.Collections.Generic;
using SoftphoneSettingsInterface.Settings;

namespace SoftphoneSettingsInterface
{
    /// <summary>
    /// Implemented by a softphone integration part that has settings of its own. A changed list
    /// is announced with PropertyChanged("Settings").
    /// </summary>
    public interface ISoftphoneSettings
    {
        IEnumerable<SoftphoneSettingGroup> Settings { get; }

        void ChangeSetting(Guid id, object value);
    }
}
