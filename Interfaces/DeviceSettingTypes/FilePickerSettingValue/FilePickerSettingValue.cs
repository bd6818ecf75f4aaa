using DevicePluginInterface.Settings;

namespace DeviceSettingTypes.FilePickerSettingValue
{
    /// <summary>
    /// A file chosen through an open-file dialog, with the dialog's options.
    /// </summary>
    public class FilePickerSettingValue : IBaseSettingValue
    {
        public string FileName { get; set; }

        public string DefaultFileName { get; set; }

        public string DefaultExt { get; set; }

        public string Filter { get; set; }

        public int FilterIndex { get; set; }

        public bool CheckFileExists { get; set; }

        public string InitialDirectory { get; set; }

        public string DialogTitle { get; set; }

        public string ButtonText { get; set; }
    }
}
