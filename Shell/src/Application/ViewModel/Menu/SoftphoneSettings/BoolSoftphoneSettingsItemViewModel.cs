/*
 * Row for a boolean softphone setting. Value reads and writes straight through to the wrapped
 * setting, which is the same object the base class's SaveCommand sends.
 */
using System.Diagnostics.CodeAnalysis;
using Shell.Domain.Types.SoftphoneSettings;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.Menu.SoftphoneSettings
{
    [ExcludeFromCodeCoverage]
    public class BoolSoftphoneSettingsItemViewModel : BaseSoftphoneSettingsItemViewModel
    {
        private readonly BoolSoftphoneSetting boolSoftphoneSetting;

        /// <summary>
        /// Raises no PropertyChanged, so the view is not told of changes made from code.
        /// </summary>
        public bool Value
        {
            get { return boolSoftphoneSetting.Value; }
            set { boolSoftphoneSetting.Value = value; }
        }

        public BoolSoftphoneSettingsItemViewModel (IMediatorFacade mediatorFacade, BoolSoftphoneSetting boolSoftphoneSetting, bool value):base(boolSoftphoneSetting, mediatorFacade)
        {
            this.boolSoftphoneSetting = boolSoftphoneSetting;
        }
    }
}
