using System;
using System.Collections.Generic;
using System.Linq;

namespace FwBuildVectorReader
{
    /// <summary>
    /// The contents of a firmware package as its manifest (content_info.xml) lists them: the main
    /// version, the USB product ids the package is for, and the extracted firmware files.
    /// </summary>
    public class FirmwareBuildVector
    {
        /// <summary>
        /// What a firmware file holds. The updaters of the different product families use
        /// different names.
        /// </summary>
        public enum ContentID
        {
            Primary,
            Configuration,
            Firmware,
            Graphics,
            LanguagePack,
            Language
        }

        /// <summary>
        /// The unit a firmware file is for.
        /// </summary>
        public enum TargetID
        {
            Internal,
            Flipper,
            Headset
        }

        /// <summary>
        /// The processor of the target a firmware file is for.
        /// </summary>
        public enum SubtargetID
        {
            Bluecore,
            Gpp,
            GppBootLoader
        }

        public class FirmwareFileInfo
        {
            /// <summary>
            /// The full path of the extracted file.
            /// </summary>
            public string Filename { get; set; }

            public ContentID ContentId { get; set; }

            public TargetID TargetId { get; set; }

            public SubtargetID SubtargetId { get; set; }

            public int? Partition { get; set; }

            public int? LanguageId { get; set; }

            public int? RegionId { get; set; }

            public Version Version { get; set; }
        }

        public FirmwareBuildVector(Version mainVersion, IEnumerable<int> targetUsbProductIds, IEnumerable<FirmwareFileInfo> firmwareFiles)
        {
            this.MainVersion = mainVersion;
            this.TargetUsbProductIds = targetUsbProductIds.ToList();
            this.FirmwareFiles = firmwareFiles.ToList();
        }

        public Version MainVersion { get; private set; }

        public IEnumerable<int> TargetUsbProductIds { get; private set; }

        public IEnumerable<FirmwareFileInfo> FirmwareFiles { get; private set; }

        /// <summary>
        /// True when any file of the package is for a particular language.
        /// </summary>
        public bool HasLanguageSpecificFirmwareFiles
        {
            get { return this.FirmwareFiles.Any(file => file.LanguageId.HasValue); }
        }

        public bool IsUsbPidSupported(int pid)
        {
            return this.TargetUsbProductIds.Contains(pid);
        }
    }
}
