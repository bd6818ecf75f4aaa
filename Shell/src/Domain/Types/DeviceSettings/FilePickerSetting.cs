/*
 * A device setting whose value is a file path. It carries the options a file dialog needs,
 * alongside the fields every IBaseSetting type has.
 */
using System;

namespace Shell.Domain.Types.DeviceSettings
{
    /// <summary>
    /// A file chosen with a file dialog, described by the dialog's options.
    /// </summary>
    [Serializable]
    public class FilePickerSetting : IBaseSetting
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string HelpText { get; set; }

        public bool Enabled { get; set; }
        public bool CanInvoke { get; set; }

        public bool IsProtected { get; set; }

        public string FileName { get; set; }
        public string DefaultFileName { get; set; }
        public string DefaultExt { get; set; }
        public string Filter { get; set; }
        /// <summary>
        /// In the common file dialogs, FilterIndex picks an entry of Filter, counting from 1.
        /// </summary>
        public int FilterIndex { get; set; }
        public bool CheckFileExists { get; set; }
        public string InitialDirectory { get; set; }
        public string DialogTitle { get; set; }
        public string ButtonText { get; set; }
    }
}
