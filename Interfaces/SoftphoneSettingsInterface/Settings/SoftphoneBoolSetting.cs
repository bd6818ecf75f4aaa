/*
 * A softphone setting that holds an on/off value. Like its base, it has only private setters, so a
 * changed value needs a new instance.
 */
using System;

namespace SoftphoneSettingsInterface.Settings
{
    public class SoftphoneBoolSetting : SoftphoneSetting
    {
        public SoftphoneBoolSetting(Guid id, string name, string helpText, bool canInvoke, bool value)
            : base(id, name, helpText, canInvoke)
        {
            this.Value = value;
        }

        public bool Value { get; private set; }
    }
}
