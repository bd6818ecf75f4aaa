using System;
using FwBuildVectorReader;

namespace FirmwareUpdateApi
{
    /// <summary>
    /// Notifies the caller of update progress.
    /// </summary>
    /// <param name="percent">Overall progress in percent.</param>
    /// <param name="status">The state of the update.</param>
    /// <param name="isMessage">True for a final or error message, false for ongoing progress.</param>
    /// <param name="description">Text describing the current state.</param>
    public delegate void FirmwareUpdateProgressHandler(int percent, FirmwareUpdateProgressStatus status, bool isMessage, string description);

    /// <summary>
    /// A firmware updater for one device and one firmware file. Created by FirmwareUpdaterFactory;
    /// an instance runs one update only.
    /// </summary>
    public interface IFirmwareUpdater : IDisposable
    {
        event FirmwareUpdateProgressHandler ProgressChanged;

        PreconditionStatusCode PreconditionStatus { get; }

        Version FirmwareFileVersion { get; }

        Version DeviceFirmwareVersion { get; }

        int LanguageCode { get; set; }

        int LanguagePackRegion { get; set; }

        int TunePackRegion { get; set; }

        FirmwareBuildVector BuildVectorInfo { get; }

        bool IsFirmwareUpToDate { get; }

        bool SkipSubtargetUpdateIfUpToDate { get; set; }

        bool CreateLogFile { get; set; }

        bool IsCustomDriverRequired { get; }

        bool IsAdminRightsRequiredForDriverInstallation { get; }

        bool AllowNoDockedHeadset { get; set; }

        bool HeadsetMustBeUndockedBeforeRecovery { get; }

        int LibraryErrorCode { get; }

        bool StartUpdate();
    }
}
