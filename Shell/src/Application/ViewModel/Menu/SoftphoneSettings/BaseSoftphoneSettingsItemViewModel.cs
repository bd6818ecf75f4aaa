/*
 * Common base for one softphone setting row. It copies the setting's Name, HelpText and Id at
 * construction and offers a SaveCommand that sends the wrapped setting object through the mediator
 * as an UpdateSoftphoneSettingsMessageBag. Subclasses edit that same object, so whatever they
 * changed is what gets sent.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Types.SoftphoneSettings;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.Menu.SoftphoneSettings
{
    public abstract class BaseSoftphoneSettingsItemViewModel
    {
        private readonly ISoftphoneSetting softphoneSetting;
        private readonly IMediatorFacade mediatorFacade;

        internal Guid Id { get; private set; }

        public string Name { get; private set; }
        public string HelpText { get; private set; }
        
        public ICommand SaveCommand { get; private set; }

        protected BaseSoftphoneSettingsItemViewModel (ISoftphoneSetting softphoneSetting, IMediatorFacade mediatorFacade)
        {
            this.softphoneSetting = softphoneSetting;
            this.mediatorFacade = mediatorFacade;

            // Copied once; later changes to the setting's name or help text do not show here.
            Name = softphoneSetting.Name;
            HelpText = softphoneSetting.HelpText;
            Id = softphoneSetting.Id;

            SaveCommand = new RelayCommand(SaveCommandExecute);
        }

        private void SaveCommandExecute()
        {
            mediatorFacade.NotifyColleagues("UpdateSoftphoneSettingsMessageBag", new UpdateSoftphoneSettingsMessageBag {SoftphoneSetting = softphoneSetting});
        }
    }
}
