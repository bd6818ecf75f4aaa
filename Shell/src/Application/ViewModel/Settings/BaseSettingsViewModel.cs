/*
 * Holds what all setting view models share: the model and setting identifiers that each derived
 * class copies into the messages it sends, and a validation-error flag.
 */
namespace Shell.Application.ViewModel.Settings
{
    using System;

    using GalaSoft.MvvmLight;

    public abstract class BaseSettingsViewModel : ViewModelBase
    {
        #region Protected Fields

        /// <summary>
        /// Sent as Id, beside settingId, in every request bag that derived classes build.
        /// </summary>
        protected int modelId;
        protected Guid settingId;

        #endregion

        #region Private Fields

        private bool hasValidationError;

        #endregion

        #region Constructors and Destructors

        protected BaseSettingsViewModel(int modelId, Guid settingId)
        {
            this.modelId = modelId;
            this.settingId = settingId;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Set by TextViewModel on each validation query.
        /// </summary>
        public bool HasValidationError
        {
            get
            {
                return this.hasValidationError;
            }

            set
            {
                if (value != this.hasValidationError)
                {
                    this.hasValidationError = value;
                }
            }
        }

        #endregion
    }
}
