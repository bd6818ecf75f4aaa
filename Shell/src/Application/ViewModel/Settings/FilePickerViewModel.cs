/*
 * Lets the user choose a file for a setting and reports the choice to the mediator. The browse
 * command opens the standard open-file dialog, set up from the dialog properties. When the user
 * accepts, the chosen path goes through FileName, which refreshes FileExists and notifies
 * bindings. A FilePickerSetting carrying every field is then published as a change request. The
 * invoke command publishes an invoke request with only the identifiers, and unlike its sibling
 * setting view models the class defines no equality.
 */
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using System;
using System.IO;
using System.Windows.Input;
using Shell.Domain.DataTransferObjects;
using Shell.Domain.Types.DeviceSettings;
using Shell.Technical_Services.Messaging;

namespace Shell.Application.ViewModel.Settings
{
    [ExcludeFromCodeCoverage]
    public class FilePickerViewModel : BaseSettingsViewModel
    {
        private readonly IMediatorFacade mediatorFacade;

        private string fileName;

        private ICommand openFileBrowserCommand;
        private ICommand invokeCmd;

        /// <summary>
        /// Most configuration properties have private setters and are set only by the constructor;
        /// DefaultExtension and LabelText have public setters.
        /// </summary>
        public string DefaultFileName { get; private set; }

        public string Filter { get; private set; }

        public bool CheckFileExist { get; private set; }

        public string InitialDirectory { get; private set; }

        public string DialogTitle { get; private set; }

        public string ButtonText { get; private set; }

        public string Name { get; private set; }

        public string HelpText { get; private set; }

        public bool Enabled { get; private set; }

        public bool IsProtected { get; private set; }

        public string DefaultExtension { get; set; }

        public string LabelText { get; set; }

        public bool CanInvoke { get; private set; }

        public bool FileExists { get; private set; }

        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                if (fileName != value)
                {
                    fileName = value;

                    // File.Exists returns false for null, empty or inaccessible paths instead of
                    // throwing, so FileExists stays false until an existing file is chosen.
                    FileExists = File.Exists(fileName);

                    // CanInvoke is announced although its value is not changed here;
                    // SimpleFilename is announced because it is derived from FileName.
                    RaisePropertyChanged(nameof(CanInvoke));
                    RaisePropertyChanged(nameof(FileName));
                    RaisePropertyChanged(nameof(SimpleFilename));
                }
            }
        }

        public string SimpleFilename
        {
            // Falls back to "-" when no file is set; otherwise it gives the bare name, so
            // C:\cfg\device.xml becomes device.
            get => string.IsNullOrEmpty(FileName) ? "-" : Path.GetFileNameWithoutExtension(FileName);
        }

        public FilePickerViewModel(IMediatorFacade mediatorFacade, int modelId, System.Guid id, string name,
            string fileName, string defaultFileName,
            string defaultExtension, string filter, bool checkFileExist,
            string initialDirectory, string dialogTitle, string buttonText, string helpText, bool enabled, bool canInvoke, bool isProtected)
            : base(modelId, id)
        {
            this.mediatorFacade = mediatorFacade;
            // Assigns the field, not the property, so FileExists is not computed at construction
            // and stays false until FileName is set.
            this.fileName = fileName;

            DefaultFileName = defaultFileName;
            DefaultExtension = defaultExtension;
            Filter = filter;
            CheckFileExist = checkFileExist;
            InitialDirectory = initialDirectory;
            DialogTitle = dialogTitle;
            ButtonText = buttonText;
            CanInvoke = canInvoke;
            Name = name;
            HelpText = helpText;
            Enabled = enabled;
            IsProtected = isProtected;
        }

        public ICommand OpenFileBrowserCommand => openFileBrowserCommand ?? (openFileBrowserCommand = new RelayCommand(ExecuteOpenFileBrowserCommand));

        private void ExecuteOpenFileBrowserCommand()
        {
            var openFileDialog = new OpenFileDialog
            {
                DefaultExt = DefaultExtension,
                Filter = Filter,
                Title = DialogTitle,
                FileName = FileName,
                CheckFileExists = CheckFileExist,
                InitialDirectory = InitialDirectory,
              };

            // ShowDialog returns a nullable bool, and comparing it with true treats both false and
            // null as a cancelled dialog. On cancel nothing changes and no message is sent.
            if (openFileDialog.ShowDialog() == true)
            {
                // Assigned through the property before the setting is built, so the message
                // carries the new path. Choosing the same path again still sends the message,
                // although no notification is raised.
                FileName = openFileDialog.FileName;

                var filePickerSetting = new FilePickerSetting()
                {
                    FileName = this.FileName,
                    DefaultFileName = this.DefaultFileName,
                    DefaultExt = this.DefaultExtension,
                    Filter = this.Filter,
                    CheckFileExists = this.CheckFileExist,
                    InitialDirectory = this.InitialDirectory,
                    DialogTitle = this.DialogTitle,
                    ButtonText = this.ButtonText,
                    CanInvoke = this.CanInvoke,
                    Name = this.Name,
                    HelpText = this.HelpText,
                    Enabled = this.Enabled,
                    IsProtected = this.IsProtected,
                };

                var bag = new RequestSettingChangeMessageBag
                {
                    Id = this.modelId,
                    SettingId = this.settingId,
                    Value = filePickerSetting,
                };

                mediatorFacade.NotifyColleagues(RequestSettingChangeMessageBag.MessageKey, bag);
            }
        }

        public ICommand InvokeCmd => invokeCmd ?? (invokeCmd = new RelayCommand(InvokeCmdClick));

        /// <summary>
        /// Publishes only the identifiers; the selected file is not included.
        /// </summary>
        private void InvokeCmdClick()
        {
            var bag = new RequestSettingInvokeMessageBag
            {
                Id = this.modelId,
                SettingId = this.settingId
            };

            mediatorFacade.NotifyColleagues(RequestSettingInvokeMessageBag.MessageKey, bag);
        }
    }
}
