namespace FirmwareUpdateApi
{
    /// <summary>
    /// The state reported with each progress event. The three updaters name their states
    /// differently; each name is its own value.
    /// </summary>
    public enum FirmwareUpdateProgressStatus
    {
        // CsrOtaFirmwareUpdater
        NotAllowed,
        HeadsetNotFound,
        Aborted,
        StartingDFU,
        FlashEraseFailed,
        InProgress,
        Verifying,
        DFUToInternalFlashFailed,
        SuccessfullyCompleted,

        // CsrStmFirmwareUpdater
        Starting,
        Error,
        RecoveryUpdateStarted,
        UpdateStartFailed,
        StartupRetry,
        DeviceDetectionRunning,
        DeviceDetectionFailed,
        DeviceDetectionSucceeded,
        PostUpdateDeviceDetection,
        UpdateFailed,
        DeviceReconfigureFailed,
        Success,

        // CsrUsbOtaFirmwareUpdater
        Failed,
        DeviceDisconnected,
        PeerUnavailable,
        TransferVerificationOngoing,
        WaitForTransferVerification,
        TransferInProgress,
        VerificationStarted,
        PeerFailedToIndicateReadyToUpdate,
        Completed
    }
}
