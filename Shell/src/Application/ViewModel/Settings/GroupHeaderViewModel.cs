/*
 * Groups setting view models under a named header that can start expanded. The Settings collection
 * starts empty and, being observable, notifies bound views as items are added or removed;
 * replacing the collection itself raises no notification.
 */
namespace Shell.Application.ViewModel.Settings
{
    using System.Collections.ObjectModel;

    using GalaSoft.MvvmLight;

    public class GroupHeaderViewModel: ViewModelBase
    {
        private string name;

        private string helpText;

        private bool defaultExpanded;

        public GroupHeaderViewModel(string name, string helpText, bool defaultExpanded)
        {
            this.Settings = new ObservableCollection<BaseSettingsViewModel>();
            this.name = name;
            this.helpText = helpText;
            this.defaultExpanded = defaultExpanded;
        }

        public ObservableCollection<BaseSettingsViewModel> Settings { get; set; }

        public string Name
        {
            get => name; set
            {
                if (value != name)
                {
                    name = value;

                    this.RaisePropertyChanged("Name");
                }
            }
        }

        public string HelpText
        {
            get => helpText; set
            {
                if (value != helpText)
                {
                    helpText = value;

                    this.RaisePropertyChanged("HelpText");
                }
            }
        }

        public bool DefaultExpanded
        {
            get => this.defaultExpanded; set
            {
                if (value != this.defaultExpanded)
                {
                    defaultExpanded = value;

                    this.RaisePropertyChanged("DefaultExpanded");
                }
            }
        }

        /// <summary>
        /// Compares only the header fields and ignores the contained Settings, so headers with the
        /// same name and text but different settings are equal.
        /// </summary>
        protected bool Equals(GroupHeaderViewModel other)
        {
            return string.Equals(name, other.name) && string.Equals(helpText, other.helpText) && defaultExpanded.Equals(other.defaultExpanded);
        }

        public override int GetHashCode()
        {
            // Unchecked arithmetic lets the multiply by 397 wrap on overflow. A null name or help
            // text contributes 0, and defaultExpanded XORs in 1 for true and 0 for false.
            unchecked
            {
                return ((((name != null ? name.GetHashCode() : 0) * 397) ^ (helpText != null ? helpText.GetHashCode() : 0)) * 397) ^ defaultExpanded.GetHashCode();
            }
        }

    }
}
