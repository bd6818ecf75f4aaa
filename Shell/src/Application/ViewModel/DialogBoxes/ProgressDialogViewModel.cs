/*
 * View model for a cancellable progress dialog. Title is set at construction, and Progress is set
 * by callers and raises change notification on every set. The cancel command only publishes a
 * CancelProgressMessageBag through the mediator; any stopping is left to colleagues registered for
 * that key.
 */
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Shell.Domain.DataTransferObjects;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.DialogBoxes
{
    public class ProgressDialogViewModel : ViewModelBase
    {
        private double progress;
        private string title;
        private readonly IMediatorFacade mediatorFacade;

        public double Progress
        {
            get { return progress; }
            set
            {
                progress = value;
                RaisePropertyChanged("Progress");
            }
        }

        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                RaisePropertyChanged("Title");
            }
        }

        /// <summary>
        /// The class never registers with the mediator; it only sends through it.
        /// </summary>
        public ProgressDialogViewModel(string title, IMediatorFacade mediatorFacade)
        {
            Title = title;
            this.mediatorFacade = mediatorFacade;
        }

        private RelayCommand cancelProgressCommand;

        public ICommand CancelProgressCommand
        {
            get { return cancelProgressCommand ?? (cancelProgressCommand = new RelayCommand(CancelProgress)); }
        }

        private void CancelProgress()
        {
            mediatorFacade.NotifyColleagues("CancelProgressMessageBag", new CancelProgressMessageBag());
        }
    }
}
