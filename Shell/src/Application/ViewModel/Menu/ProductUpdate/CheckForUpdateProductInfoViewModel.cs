namespace Shell.Application.ViewModel.Menu.ProductUpdate
{
    using System.Windows.Input;

    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Command;
    
    using Microsoft.Practices.EnterpriseLibrary.Logging;

    using Shell.Application.Locator;
    using Shell.Domain.DataTransferObjects;
    using Shell.Technical_Services.Messaging;

    /// <summary>
    /// ViewModel for product informations regarding for check for update
    /// </summary>
    public class CheckForUpdateProductInfoViewModel : ViewModelBase
    {
        #region Msg. handling

        /// <summary>
        /// The mediatorFacade
        /// </summary>
        private readonly IMediatorFacade mediatorFacade;

        /// <summary>
        /// The viewmodel locator
        /// </summary>
        private readonly IViewModelLocator locator;

        #endregion

        #region Commands

        /// <summary>
        /// The show release note command
        /// </summary>
        private ICommand showReleaseNoteCmd;

        #endregion

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the name of the product.
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// Gets or sets the boolean value of isApplicationUpdate.
        /// </summary>
        public bool IsApplicationUpdate { get; set; }

        /// <summary>
        /// Gets or sets the boolean value of isUpdateAvailable.
        /// </summary>
        public bool IsUpdateAvailable { get; set; }

        /// <summary>
        /// Gets or sets the boolean value of hasReleaseNote
        /// </summary>
        public bool HasReleaseNote { get; set; }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="CheckForUpdateProductInfoViewModel"/> class.
        /// </summary>
        /// <param name="mediatorFacade">The mediatorFacade.</param>
        /// <param name="locator">The viewmodel locator</param>
        public CheckForUpdateProductInfoViewModel(IMediatorFacade mediatorFacade, IViewModelLocator locator)
        {
            // Registering here lets this entry receive mediator messages; the only Unregister is
            // in the finalizer.
            this.mediatorFacade = mediatorFacade;
            this.locator = locator;

            this.mediatorFacade.Register(this);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="CheckForUpdateProductInfoViewModel"/> class.
        /// </summary>
        ~CheckForUpdateProductInfoViewModel()
        {
            // Runs on the finalizer thread, only once the garbage collector finalizes the
            // instance.
            this.mediatorFacade.Unregister(this);
        }

        /// <summary>
        /// Gets the ShowReleaseNote command.
        /// </summary>
        public ICommand ShowReleaseNoteCmd
        {
            get
            {
                return this.showReleaseNoteCmd
                    ?? (this.showReleaseNoteCmd = new RelayCommand(this.ShowReleaseNote));
            }
        }

        /// <summary>
        /// Ask mediator to open release note for product
        /// </summary>
        private void ShowReleaseNote()
        {
            // Entries flagged as application updates do nothing here. HasReleaseNote is not
            // consulted; the request is sent for every other entry, with Id passed as the
            // DeviceId.
            if (this.IsApplicationUpdate)
            {
                return;
            }

            Logger.Write("[Track:UI Interaction.Open firmware release notes]", "RI");
            this.mediatorFacade.NotifyColleagues("RequestShowFirmwareReleaseNoteMessageBag", new RequestShowFirmwareReleaseNoteMessageBag() { DeviceId = this.Id });
        }
    }
}
