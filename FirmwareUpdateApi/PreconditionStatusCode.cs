namespace FirmwareUpdateApi
{
    /// <summary>
    /// Whether an update can start. The three updaters name their codes differently; each name is
    /// its own value.
    /// </summary>
    public enum PreconditionStatusCode
    {
        // CsrOtaFirmwareUpdater
        Success,
        FirmwareUpToDate,
        NotAllowedNow,
        LanguageNotFoundInFirmwareFile,
        BatteryTooLow,
        FirmwareFileNotFound,
        HeadsetNotSupported,
        InvalidFirmwareFileFormat,
        WrongFirmwareFileName,
        HeadsetProtocolError,

        // CsrStmFirmwareUpdater (also FirmwareUpToDate)
        PreconditionOk,
        HeadsetDeviceTypeUnknown,
        UpdateInstanceReusedWithoutNew,
        LanguagePackRegionDoesNotExist,
        FirmwareFileDoesNotExist,
        FirmwareFileInvalid,
        HeadsetDoesntSupportFwuFeature,
        UsbPidNotSupportedInFirmwareFile,
        ReadingFirmwareVersionFromResourceFileFailed,
        ReadingGraphicsVersionFromResourceFileFailed,

        // CsrUsbOtaFirmwareUpdater (also FirmwareFileNotFound)
        Ok,
        FirmwareAlreadyUpToDate,
        NewInstanceRequiredToStart,
        LanguageFileMissingInFirmwarePack,
        MissingPermissionOrConnection,
        InvalidFirmwareFileContent,
        TargetProductIdNotSupportedByFirmwareFile,
        UnexpectedFirmwareFileContent,
        InvalidFirmwareFileVersion,
        DeviceFirmwareUpdateNotPossible
    }
}
