/*
 * Runs an over-the-air firmware update of the target at a GNP address on an IDevice. The firmware
 * is either a single DFU file checked by DfuApi or a ZIP package whose build vector lists headset
 * files by partition and language. Construction reads the device's version and language, loads and
 * checks the firmware, and derives a precondition status. StartUpdate then picks and sizes the
 * files and starts the first one. Each file goes through the same handshake: optional partition
 * select, START, flash erase, CRC packet, 52-byte chunks released in batches by preload events,
 * then a verify status. Transitions run through EnterState under one lock, mostly queued by GNP
 * event handlers, timers and EnterState itself, and once ERROR is entered no later transition is
 * taken.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using DfuEngineWrapper;
using System.Linq;
using FwBuildVectorReader;

namespace FirmwareUpdateApi
{
    /// <summary>
    /// StartUpdate refuses to begin while the state is anything but IDLE. Dispose runs only
    /// Cleanup, so disposing mid-update stops timers and event handling without sending anything to
    /// the target.
    /// </summary>
    public class CsrUsbOtaFirmwareUpdater : IFirmwareUpdater, IDisposable
    {
        /// <summary>
        /// Transfer status
        /// </summary>
        private enum UpdateState
        {
            IDLE,
            /// <summary>
            /// Entered just before START is sent; a FLASH_ERASE_DONE event moves the update on only
            /// while this is the current state.
            /// </summary>
            WAITING_FOR_FLASH_ERASE_COMPLETED,
            WRITE_CRC_INFO_TO_DEVICE,
            TRANSFERRING_DFU_FILE,
            WAITING_FOR_VERIFY_STATUS,
            /// <summary>
            /// Held while EnterState blocks on preloadEventReceived between chunk batches.
            /// </summary>
            WAITING_FOR_PRELOAD_EVENT,
            VERIFICATION_FAILED,
            /// <summary>
            /// One file has been verified by the target; EnterState then reports the version and
            /// either picks the next partition or finishes.
            /// </summary>
            PARTITION_UPDATED,
            TRANSFER_COMPLETED,
            DEVICE_DISCONNECTED,
            ERROR,
        }

        //GNP commands
        private const int GNP_FWU_CMD = 15;

        // Battery Case Sub Commands
        private const int GNP_FWU_BC_OTA_START = 23;
        /// <summary>
        /// Each sub-command code is the first payload byte of a packet sent with command
        /// GNP_FWU_CMD. FLASH_ERASE_DONE, WRITE_BLOCK_PRELOAD and VERIFY_STATUS are handled as
        /// incoming events, and the others are sent to the target.
        /// </summary>
        private const int GNP_FWU_BC_OTA_FLASH_ERASE_DONE = 24;
        private const int GNP_FWU_BC_OTA_WRITE_CRC = 25;
        private const int GNP_FWU_BC_OTA_WRITE_BLOCK = 26;
        private const int GNP_FWU_BC_OTA_WRITE_BLOCK_PRELOAD = 27;
        private const int GNP_FWU_BC_OTA_VERIFY_STATUS = 28;
        private const int GNP_FWU_BC_OTA_DFU_FROM_SQIF = 29;
        private const int GNP_FWU_BC_OTA_SOFTWARE_VERSION = 30;
        private const int GNP_FWU_BC_OTA_SELECT_PARTITION = 45;

        /// <summary>
        /// Timeouts in milliseconds. Flash erase and verification are watched by one-shot timers,
        /// while the preload wait uses WaitOne with PRELOAD_EVENT_TIMEOUT_MS.
        /// </summary>
        private const int FLASH_ERASED_EVENT_TIMEOUT_MS = 60000;
        /// <summary>
        /// Payload bytes per WRITE_BLOCK packet; each packet adds a 5-byte header, so a full packet
        /// is 57 bytes.
        /// </summary>
        private const int TRANSFER_CHUNK_SIZE = 52;
        private const int TRANSFER_VERIFIED_EVENT_TIMEOUT_MS = 30000;
        private const int PRELOAD_EVENT_TIMEOUT_MS = 15000;
        /// <summary>
        /// Chunks sent per preload event, also written to the device in the WRITE_CRC packet; the
        /// same value, 100, is the full-scale value of the progress reports.
        /// </summary>
        private const int PRELOAD_COUNT = 100;

        /// <summary>
        /// Serializes EnterState, including the preload waits it blocks on. Cleanup has its own
        /// lock, so it can run from StartUpdate, Dispose and timer threads as well as from inside
        /// EnterState.
        /// </summary>
        private readonly object stateTransitionHandlerLock;
        private readonly object cleanupLock;

        private readonly int fwUpdateModePid;
        private readonly int otaTargetGnpAddress;
        /// <summary>
        /// Set by the WRITE_BLOCK_PRELOAD handler, which never takes the state lock, so it can end
        /// a wait during which EnterState holds that lock. Being auto-reset, one arrival before
        /// WaitOne is kept, but several arrivals before one wait count once.
        /// </summary>
        private readonly AutoResetEvent preloadEventReceived;

        private IDevice device;
        /// <summary>
        /// Created in Initialize and used here only to validate a plain DFU file; Cleanup disposes
        /// it.
        /// </summary>
        private DfuApi csrDfuApi;

        /// <summary>
        /// Starts as the path given to the constructor and is replaced by the path of each file
        /// chosen in StartUpdateOfNextPartition.
        /// </summary>
        private string firmwareFile;
        /// <summary>
        /// Set only for ZIP packages; Cleanup deletes this folder.
        /// </summary>
        private string unzipTempFolder;
        /// <summary>
        /// Null for a plain DFU file, which is then sent as one file without a partition.
        /// </summary>
        private FirmwareBuildVector buildVector;

        /// <summary>
        /// Read without the lock by event handlers, timers and OnDeviceDetached to decide whether
        /// an event still applies.
        /// </summary>
        private UpdateState currentState;
        private PreconditionStatusCode preconditionStatus;

        /// <summary>
        /// Partition ids already picked for sending. An id is added when its file is chosen, before
        /// its transfer, and the update ends once the count reaches numberOfPartitionsToUpdate.
        /// </summary>
        private List<int> completedPartitions;
        /// <summary>
        /// Checksum of the file being sent, computed in StartUpdateOfNextPartition and written in
        /// the WRITE_CRC packet, low byte first.
        /// </summary>
        private long crc;
        private int numberOfPartitionsToUpdate;
        /// <summary>
        /// chunksTotal and chunksDone span every file of the update and feed progress; the
        /// partition counters cover the current file and give the chunk index.
        /// </summary>
        private int chunksTotal;
        private int chunksDone;
        private int partitionChunksTotal;
        private int partitionChunksDone;
        /// <summary>
        /// Chunks per preload batch, set to PRELOAD_COUNT in Initialize.
        /// </summary>
        private int preloadCount;
        /// <summary>
        /// Language reported by the device in Initialize; it stays 0 when the read fails, which the
        /// up-to-date checks treat as unknown.
        /// </summary>
        private int currentLanguageCode;

        /// <summary>
        /// One-shot timers, armed with Change and disarmed with Timeout.Infinite; Cleanup disposes
        /// them and sets them to null.
        /// </summary>
        private Timer timerFlashErasedEventTimeout;
        private Timer timerTransferVerifiedEventTimeout;
        private Timer timerPreloadEventTimeout;

        private DateTime startTime;

        /// <summary>
        /// EnterState is held in a delegate so EnterStateAsync can queue it with BeginInvoke.
        /// </summary>
        private delegate void StateTransitionDelegate(UpdateState newState);
        private StateTransitionDelegate stateTransitionHandler;

        /// <summary>
        /// Whole content of the file being sent; TransferNextFileChunk slices it by
        /// partitionChunksDone.
        /// </summary>
        private byte[] dfuFileData;
        /// <summary>
        /// Requested language, matched against each file's LanguageId when files are picked and
        /// sized.
        /// </summary>
        private int languageCode;

        public event FirmwareUpdateProgressHandler ProgressChanged;

        /// <summary>
        /// Constructor (instantiated by the factory class)
        /// </summary>
        /// <param name="device">Device</param>
        /// <param name="firmwareFile">Firmware file</param>
        /// <param name="dfuPid">DFU (update mode) product id</param>
        /// <param name="gnpAddress">GNP address of update target</param>
        internal CsrUsbOtaFirmwareUpdater(IDevice device, string firmwareFile, int dfuPid, int gnpAddress)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            if (firmwareFile == null)
            {
                throw new ArgumentNullException("firmwareFile");
            }

            this.device = device;
            this.firmwareFile = firmwareFile;
            fwUpdateModePid = dfuPid;
            otaTargetGnpAddress = gnpAddress;

            stateTransitionHandlerLock = new object();
            cleanupLock = new object();

            preloadEventReceived = new AutoResetEvent(false);

            // The handlers are attached before Initialize and detached by Cleanup, so an instance
            // whose initialization failed no longer hears from the device.
            device.DeviceRemoved += OnDeviceDetached;
            device.GnpEventDataReceived += OnGnpEventDataReceived;

            // Initialize reports problems only through preconditionStatus, so the constructor does
            // not throw for a missing or invalid firmware file.
            Initialize();
        }

        public PreconditionStatusCode PreconditionStatus
        {
            get
            {
                // The up-to-date status only blocks an update when skipping is requested, so
                // changing SkipSubtargetUpdateIfUpToDate after construction is reflected on the
                // next read, in either direction.
                if (preconditionStatus == PreconditionStatusCode.FirmwareAlreadyUpToDate && !SkipSubtargetUpdateIfUpToDate)
                {
                    preconditionStatus = PreconditionStatusCode.Ok;
                }
                else if (preconditionStatus == PreconditionStatusCode.Ok && IsFirmwareUpToDate)
                {
                    preconditionStatus = PreconditionStatusCode.FirmwareAlreadyUpToDate;
                }

                return preconditionStatus;
            }
        }

        public Version FirmwareFileVersion { get; private set; }

        public Version DeviceFirmwareVersion { get; private set; }

        public int LanguagePackRegion { get; set; }

        public int TunePackRegion { get; set; }

        public FirmwareBuildVector BuildVectorInfo
        {
            get { return buildVector; }
        }

        public int LanguageCode
        {
            get { return languageCode; }
            set
            {
                languageCode = value;

                // Only the language and version outcomes are recomputed; a status set by a file or
                // connection failure in Initialize is kept.
                if (preconditionStatus == PreconditionStatusCode.LanguageFileMissingInFirmwarePack)
                {
                    // Example: with status LanguageFileMissingInFirmwarePack and a new code of 7,
                    // the status becomes Ok or FirmwareAlreadyUpToDate only if some file has
                    // LanguageId 7; a file without an id matches code 0.
                    if ((buildVector != null) && (buildVector.FirmwareFiles.Any(x => x.LanguageId.GetValueOrDefault(0) == LanguageCode)))
                    {
                        preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FirmwareAlreadyUpToDate : PreconditionStatusCode.Ok;
                    }
                }
                else
                {
                    if (preconditionStatus == PreconditionStatusCode.Ok || preconditionStatus == PreconditionStatusCode.FirmwareAlreadyUpToDate)
                    {
                        preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FirmwareAlreadyUpToDate : PreconditionStatusCode.Ok;
                    }
                }
            }
        }

        public bool IsFirmwareUpToDate
        {
            get
            {
                // Unknown versions, as after a failed Initialize, never count as up to date.
                if (DeviceFirmwareVersion == null || FirmwareFileVersion == null)
                {
                    return false;
                }

                // If device LANGUAGE_CODE is zero, we are unable to check current language
                if (currentLanguageCode != 0 && LanguageCode != 0 && (currentLanguageCode != LanguageCode))
                {
                    return false;
                }
                // Example: device 4.3.0 and package 4.3.0 with languages 5 and 5, or with either
                // language 0, give true only while SkipSubtargetUpdateIfUpToDate is set; with
                // languages 5 and 7 the result is false.
                return DeviceFirmwareVersion.CompareTo(FirmwareFileVersion) == 0 && SkipSubtargetUpdateIfUpToDate;
            }
        }

        /// <summary>
        /// True only when the versions match and both languages are known and differ. Unlike
        /// IsFirmwareUpToDate, it ignores SkipSubtargetUpdateIfUpToDate. When the package also has
        /// a language file for LanguageCode, a true value switches StartUpdate and
        /// StartUpdateOfNextPartition to sending language files only.
        /// </summary>
        public bool IsFirmwareUpToDateButDesiredLanguageIsWrong
        {
            get
            {
                if (DeviceFirmwareVersion == null || FirmwareFileVersion == null)
                {
                    return false;
                }

                // Only relevant if device FW version is equal to the one in the FW package
                if (DeviceFirmwareVersion.CompareTo(FirmwareFileVersion) != 0)
                {
                    return false;
                }

                // If device LANGUAGE_CODE is zero, we are unable to check current language
                if (currentLanguageCode != 0 && LanguageCode != 0 && (currentLanguageCode != LanguageCode))
                {
                    return true;
                }

                return false;
            }
        }

        public bool SkipSubtargetUpdateIfUpToDate { get; set; }

        public bool CreateLogFile { get; set; }

        public bool IsCustomDriverRequired
        {
            get { return false; }
        }

        public bool IsAdminRightsRequiredForDriverInstallation
        {
            get { return false; }
        }

        public bool AllowNoDockedHeadset { get; set; }

        public bool HeadsetMustBeUndockedBeforeRecovery
        {
            get { return false; }
        }

        /// <summary>
        /// Always 0; failures of this updater are reported through PreconditionStatus and
        /// ProgressChanged.
        /// </summary>
        public int LibraryErrorCode
        {
            get { return 0; }
        }

        /// <summary>
        /// Starts transfer and device update
        /// </summary>
        /// <returns>Update started (true), otherwise false</returns>
        public bool StartUpdate()
        {
            // In the language-only case, only the partitions of the chosen language's files count
            // toward completion. This must run before the IDLE check, because
            // StartUpdateOfNextPartition loops until completedPartitions reaches this number.
            if (IsFirmwareUpToDateButDesiredLanguageIsWrong && buildVector != null && (buildVector.FirmwareFiles.Any(file => (file.ContentId == FirmwareBuildVector.ContentID.Language) && (file.LanguageId == LanguageCode))))
            {
                numberOfPartitionsToUpdate = buildVector.FirmwareFiles.Where(file => file.Partition.HasValue && (file.ContentId == FirmwareBuildVector.ContentID.Language) &&
                                                                                     (file.TargetId == FirmwareBuildVector.TargetID.Headset) && (file.LanguageId.GetValueOrDefault(0) == LanguageCode)).
                                                                         Select(file => file.Partition.Value).
                                                                         Distinct().
                                                                         Count();
            }

            // The state is IDLE both before the first start and after a completed update, so only
            // a running or failed update is refused here.
            if (currentState != UpdateState.IDLE)
            {
                preconditionStatus = PreconditionStatusCode.NewInstanceRequiredToStart;

                // An update that is still running is left to go on.
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Failed, true, "New instance required to start firmware update again");
                }
                return false;
            }

            // When the package has language-specific files, some headset firmware or language file
            // must carry the chosen language; with LanguageCode 0 this matches files that have no
            // language id.
            if (buildVector != null && buildVector.HasLanguageSpecificFirmwareFiles)
            {
                if (buildVector.FirmwareFiles.FirstOrDefault(file => (((file.ContentId == FirmwareBuildVector.ContentID.Firmware) || (file.ContentId == FirmwareBuildVector.ContentID.Language))
                                                                        && (file.TargetId == FirmwareBuildVector.TargetID.Headset)
                                                                        && (file.LanguageId.GetValueOrDefault(0) == LanguageCode))) == null)
                {
                    preconditionStatus = PreconditionStatusCode.LanguageFileMissingInFirmwarePack;

                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.Failed, true, "Language not found in firmware file");
                    }
                    Cleanup();
                    return false;
                }
            }

            // Goes through the PreconditionStatus getter, which refreshes the field against
            // SkipSubtargetUpdateIfUpToDate before the message below reads that field.
            if (PreconditionStatus != PreconditionStatusCode.Ok)
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Failed, true,
                        preconditionStatus == PreconditionStatusCode.FirmwareAlreadyUpToDate ? "Firmware is already up-to-date" : "Preconditions are not fulfilled");
                }

                Cleanup();
                return false;
            }

            long fileSizeInBytes = 0;

            // The total size sums every file that will be sent, so progress runs across all
            // partitions rather than restarting for each file.
            if (buildVector != null)
            {
                IEnumerable<FirmwareBuildVector.FirmwareFileInfo> firmwareFilesToUpdate;

                // In the language-only case, only headset language files for the chosen language
                // are sized; numberOfPartitionsToUpdate was already set at the top.
                if (IsFirmwareUpToDateButDesiredLanguageIsWrong && (buildVector.FirmwareFiles.Any(file => (file.ContentId == FirmwareBuildVector.ContentID.Language) && (file.LanguageId == LanguageCode))))
                {
                    firmwareFilesToUpdate = buildVector.FirmwareFiles.Where(file => (file.ContentId == FirmwareBuildVector.ContentID.Language) &&
                                                                                    (file.TargetId == FirmwareBuildVector.TargetID.Headset) &&
                                                                                    (buildVector.HasLanguageSpecificFirmwareFiles == false || file.LanguageId.GetValueOrDefault(0) == LanguageCode));
                }
                else
                {
                    firmwareFilesToUpdate = buildVector.FirmwareFiles.Where(file => (((file.ContentId == FirmwareBuildVector.ContentID.Firmware) || (file.ContentId == FirmwareBuildVector.ContentID.Language))
                                                                                    && (file.TargetId == FirmwareBuildVector.TargetID.Headset)
                                                                                    && (buildVector.HasLanguageSpecificFirmwareFiles == false || file.LanguageId.GetValueOrDefault(0) == LanguageCode)));
                    // Only the partitions of the files sent count toward completion.
                    numberOfPartitionsToUpdate = firmwareFilesToUpdate.Where(file => file.Partition.HasValue).Select(file => file.Partition.Value).Distinct().Count();
                }

                foreach (FirmwareBuildVector.FirmwareFileInfo fileInfo in firmwareFilesToUpdate)
                {
                    fileSizeInBytes += new FileInfo(fileInfo.Filename).Length;
                }
            }
            else
            {
                // A plain DFU file is read here only for its size; StartUpdateOfNextPartition
                // reads it again for sending.
                dfuFileData = File.ReadAllBytes(firmwareFile);
                fileSizeInBytes = dfuFileData.Length;
            }

            chunksDone = 0;
            // Rounds up: a single 1000-byte file gives (1000 + 51) / 52 = 20 chunks, the last one
            // holding 12 bytes.
            chunksTotal = ((int)fileSizeInBytes + TRANSFER_CHUNK_SIZE - 1) / TRANSFER_CHUNK_SIZE;
            // The list is rebuilt here, so each start counts partitions from zero.
            completedPartitions = new List<int>();

            startTime = DateTime.Now;
            Trace.WriteLine("OTA FW update started at " + startTime.ToString("HH:mm:ss.fff"));

            // Returns once START has been sent; the rest of the update is driven by device events
            // and timers on other threads.
            return StartUpdateOfNextPartition();
        }

        public void Dispose()
        {
            Cleanup();
        }

        private void Initialize()
        {
            // EnterState runs either directly or through this delegate via EnterStateAsync.
            stateTransitionHandler = EnterState;
            currentState = UpdateState.IDLE;

            // Reset the preload event
            preloadEventReceived.Reset();

            // Starts at 0, so a plain DFU file, which never sets it, ends after one verified
            // transfer.
            numberOfPartitionsToUpdate = 0;
            preloadCount = PRELOAD_COUNT;
            csrDfuApi = new DfuApi();

            // Each failure below sets a status, runs Cleanup and returns before the timers are
            // created, leaving the state IDLE.
            if (!File.Exists(firmwareFile))
            {
                preconditionStatus = PreconditionStatusCode.FirmwareFileNotFound;
                Cleanup();
                return;
            }

            try
            {
                // A device that cannot report its version is treated as unreachable, and
                // initialization stops.
                DeviceFirmwareVersion = device.GetFirmwareVersion(otaTargetGnpAddress);
            }
            catch (Exception)
            {
                preconditionStatus = PreconditionStatusCode.MissingPermissionOrConnection;
                Cleanup();
                return;
            }

            try
            {
                currentLanguageCode = device.GetLanguageCode(otaTargetGnpAddress);
            }
            catch (Exception)
            {
                // Allowed to fail
                // We just don't know the current language, but we can still update
            }

            // The extension alone decides between a ZIP package and a plain DFU file.
            if (firmwareFile.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
            {
                // ZIP file
                unzipTempFolder = Path.Combine(Path.GetTempPath(), "FenlarioTempFiles");

                try
                {
                    // StartUpdate and StartUpdateOfNextPartition later open each file entry of
                    // this build vector by its Filename.
                    buildVector = BuildVectorReader.Load(firmwareFile, unzipTempFolder);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("BuildVectorReader.Load exception: " + e.Message);
                    preconditionStatus = PreconditionStatusCode.InvalidFirmwareFileContent;
                    Cleanup();
                    return;
                }

                // Check that we have a file with targetUsbProductId equal to current FW update mode PID
                if (!buildVector.TargetUsbProductIds.Contains(fwUpdateModePid))
                {
                    preconditionStatus = PreconditionStatusCode.TargetProductIdNotSupportedByFirmwareFile;
                    Cleanup();
                    return;
                }

                // Counts distinct partitions across all files in the package, whatever their
                // language or target. Files without a partition do not count, so a single
                // unpartitioned file gives zero. StartUpdate counts again over the files it sends,
                // once the language code is known.
                numberOfPartitionsToUpdate = buildVector.FirmwareFiles.Where(file => file.Partition.HasValue).
                                                                        Select(file => file.Partition.Value).
                                                                        Distinct().
                                                                        Count();

                // For a package, the main version is what IsFirmwareUpToDate compares with the
                // device version.
                FirmwareFileVersion = buildVector.MainVersion;
            }
            else
            {
                // IsValidDfuFile sets its own failure status, and sets FirmwareFileVersion on
                // success.
                if (!IsValidDfuFile())
                {
                    Cleanup();
                    return;
                }
            }

            // The one-argument Timer constructor leaves each timer stopped until Change gives it a
            // due time.
            timerFlashErasedEventTimeout = new Timer(TimerFlashErasedEventTimeoutTick);
            timerTransferVerifiedEventTimeout = new Timer(TimerTransferVerifiedEventTimeoutTick);
            timerPreloadEventTimeout = new Timer(TimerPreloadEventTimeoutTick);

            preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FirmwareAlreadyUpToDate : PreconditionStatusCode.Ok;
        }

        /// <summary>
        /// Queues EnterState on a thread-pool thread and returns at once. Callers such as event
        /// handlers, and EnterState itself, are not held while the new state waits for the lock or
        /// blocks on preload events.
        /// </summary>
        private void EnterStateAsync(UpdateState newState)
        {
            stateTransitionHandler.BeginInvoke(newState, null, null);
        }

        /// <summary>
        /// Runs one transition under stateTransitionHandlerLock. States with work send packets or
        /// wait here, while the waiting states do nothing and leave the next step to GNP events and
        /// timers.
        /// </summary>
        private void EnterState(UpdateState newState)
        {
            lock (stateTransitionHandlerLock)
            {
                Trace.WriteLine("CsrUsbOtaFirmwareUpdater - Entering state: " + newState);

                if (currentState == UpdateState.ERROR)
                {
                    // Don't allow transition from ERROR state
                    return;
                }

                // Set before the switch, so handlers that read currentState see the new state
                // while its work runs; several cases overwrite it again.
                currentState = newState;

                switch (newState)
                {
                    // A detach goes straight to ERROR and cleans up here, so any transition queued
                    // earlier is dropped by the check above.
                    case UpdateState.DEVICE_DISCONNECTED:
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceDisconnected, true, "Device disconnected");
                        }
                        currentState = UpdateState.ERROR;
                        Cleanup();
                        break;

                    case UpdateState.IDLE:
                        break;

                    case UpdateState.WAITING_FOR_FLASH_ERASE_COMPLETED:
                        break;

                    // Reached after FLASH_ERASE_DONE; WriteCrcInfoToDevice queues
                    // TRANSFERRING_DFU_FILE on success.
                    case UpdateState.WRITE_CRC_INFO_TO_DEVICE:
                        WriteCrcInfoToDevice();
                        break;

                    case UpdateState.TRANSFERRING_DFU_FILE:
                        try
                        {
                            // On its first entry for a file, this case sends chunk 0 alone and
                            // waits for a preload event before any batch starts.
                            if (partitionChunksDone == 0)
                            {
                                TransferNextFileChunk();

                                currentState = UpdateState.WAITING_FOR_PRELOAD_EVENT;
                                Trace.WriteLine("CsrUsbOtaFirmwareUpdater: Waiting for FWU_BC_OTA_WRITE_BLOCK_PRELOAD event. Chunks sent:" + partitionChunksDone);

                                // Wait for event
                                if (!preloadEventReceived.WaitOne(PRELOAD_EVENT_TIMEOUT_MS))
                                {
                                    if (ProgressChanged != null)
                                    {
                                        ProgressChanged(0, FirmwareUpdateProgressStatus.PeerUnavailable, true, "Firmware update timeout");
                                    }
                                    EnterStateAsync(UpdateState.ERROR);
                                    return;
                                }
                            }

                            // Sends up to preloadCount chunks. Example with 250 chunks: chunk 0,
                            // then 100 (to 101), 100 (to 201) and 49 (to 250), with a preload wait
                            // after each step but the last.
                            for (int i = 0, count = Math.Min(preloadCount, partitionChunksTotal - partitionChunksDone); i < count; i++)
                            {
                                TransferNextFileChunk();
                            }

                            // All chunks of this file are out, so the update waits for the verify
                            // status under the 30-second verify timer.
                            if (partitionChunksDone == partitionChunksTotal)
                            {
                                // Verify
                                currentState = UpdateState.WAITING_FOR_VERIFY_STATUS;
                                timerTransferVerifiedEventTimeout.Change(TRANSFER_VERIFIED_EVENT_TIMEOUT_MS, Timeout.Infinite);

                                if (ProgressChanged != null)
                                {
                                    ProgressChanged(PRELOAD_COUNT, FirmwareUpdateProgressStatus.VerificationStarted, false, "Verifying new firmware");
                                }
                            }
                            else
                            {
                                // Progress counts chunks across all files: 101 of 250 total chunks
                                // reports 100 * 101 / 250 = 40.
                                currentState = UpdateState.WAITING_FOR_PRELOAD_EVENT;
                                if (ProgressChanged != null)
                                {
                                    ProgressChanged(PRELOAD_COUNT * chunksDone / chunksTotal, FirmwareUpdateProgressStatus.TransferInProgress, false, "Transferring firmware");
                                }

                                // Wait for event
                                Trace.WriteLine(string.Format("CsrUsbOtaFirmwareUpdater: Waiting for FWU_BC_OTA_WRITE_BLOCK_PRELOAD event. Chunks sent: {0} of {1}", partitionChunksDone, chunksTotal));
                                // WaitOne returns false when no preload event arrives within
                                // PRELOAD_EVENT_TIMEOUT_MS, and that fails the update.
                                if (!preloadEventReceived.WaitOne(PRELOAD_EVENT_TIMEOUT_MS))
                                {
                                    Trace.WriteLine("CsrUsbOtaFirmwareUpdater: FWU_BC_OTA_WRITE_BLOCK_PRELOAD event timeout");
                                    if (ProgressChanged != null)
                                    {
                                        ProgressChanged(0, FirmwareUpdateProgressStatus.PeerUnavailable, true, "Firmware update timeout");
                                    }
                                    EnterStateAsync(UpdateState.ERROR);
                                    return;
                                }

                                // The next batch runs as a new queued transition, which releases
                                // the lock between batches so a detach or a timeout can get in.
                                EnterStateAsync(UpdateState.TRANSFERRING_DFU_FILE);
                            }

                        }
                        catch (Exception e)
                        {
                            // Send failures from TransferNextFileChunk end here; the counters were
                            // not advanced for the chunk that failed.
                            Trace.WriteLine("FWU_BC_OTA_WRITE_BLOCK write exception: " + e.Message);
                            if (ProgressChanged != null)
                            {
                                ProgressChanged(0, FirmwareUpdateProgressStatus.PeerUnavailable, true, "Over-the-air update failed");
                            }
                            EnterStateAsync(UpdateState.ERROR);
                        }
                        break;

                    case UpdateState.WAITING_FOR_VERIFY_STATUS:
                        break;

                    case UpdateState.WAITING_FOR_PRELOAD_EVENT:
                        break;

                    // Reached when VERIFY_STATUS carries a nonzero status.
                    case UpdateState.VERIFICATION_FAILED:
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.PeerUnavailable, true, "Firmware verification failed");
                        }
                        EnterStateAsync(UpdateState.ERROR);
                        break;

                    case UpdateState.PARTITION_UPDATED:
                        try
                        {
                            // After each verified file, the package version is sent to the target
                            // as major, minor and build bytes.
                            device.SendGnpWritePacket(otaTargetGnpAddress, GNP_FWU_CMD, new byte[] { GNP_FWU_BC_OTA_SOFTWARE_VERSION,
                                                                                                    (byte)FirmwareFileVersion.Major,
                                                                                                    (byte)FirmwareFileVersion.Minor,
                                                                                                    (byte)FirmwareFileVersion.Build});
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine("CsrUsbOtaFirmwareUpdater exception: " + e.Message);
                            if (ProgressChanged != null)
                            {
                                ProgressChanged(0, FirmwareUpdateProgressStatus.PeerUnavailable, true, "Over-the-air update failed");
                            }
                            EnterStateAsync(UpdateState.ERROR);
                            return;
                        }

                        // Check that all partitions are updated
                        if (completedPartitions.Count < numberOfPartitionsToUpdate)
                        {
                            // StartUpdateOfNextPartition runs here under the lock and sets the
                            // state back to WAITING_FOR_FLASH_ERASE_COMPLETED; when it fails, it
                            // has already reported and run Cleanup.
                            if (!StartUpdateOfNextPartition())
                            {
                                EnterStateAsync(UpdateState.ERROR);
                            }
                        }
                        else
                        {
                            // Called directly because the lock is reentrant for this thread. For a
                            // plain DFU file both counts are 0, so the first verified file
                            // completes the update.
                            EnterState(UpdateState.TRANSFER_COMPLETED);
                        }

                        break;

                    case UpdateState.TRANSFER_COMPLETED:
                        try
                        {
                            Trace.WriteLine("Sending GNP_FWU_BC_OTA_DFU_FROM_SQIF command to headset");
                            // This is the final command to the target and is sent only after every
                            // counted partition has been verified.
                            device.SendGnpWritePacket(otaTargetGnpAddress, GNP_FWU_CMD, new byte[] { GNP_FWU_BC_OTA_DFU_FROM_SQIF });
                            if (ProgressChanged != null)
                            {
                                ProgressChanged(PRELOAD_COUNT, FirmwareUpdateProgressStatus.Completed, true, "Update completed");
                            }
                            DateTime endTime = DateTime.Now;
                            Trace.WriteLine(string.Format("OTA FW update completed at {0}. Duration: {1}", endTime.ToString("HH:mm:ss.fff"), endTime - startTime));
                            // Returning to IDLE lets StartUpdate pass its state check again.
                            // Cleanup is not run on success, so the timers and subscriptions stay
                            // until Dispose.
                            EnterState(UpdateState.IDLE);
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine("CsrUsbOtaFirmwareUpdater exception: " + e.Message);
                            if (ProgressChanged != null)
                            {
                                ProgressChanged(0, FirmwareUpdateProgressStatus.PeerUnavailable, true, "Over-the-air update failed");
                            }
                            EnterStateAsync(UpdateState.ERROR);
                        }

                        break;

                    case UpdateState.ERROR:
                        Trace.WriteLine("OTA FW update failed at " + DateTime.Now.ToShortTimeString());
                        // Cleanup also detaches the event handlers, so no later device event
                        // reaches this instance.
                        Cleanup();
                        break;

                    default:
                        Trace.WriteLine("CsrUsbOtaFirmwareUpdater.EnterState: Unknown state: " + newState);
                        break;
                }
            }
        }

        /// <summary>
        /// Fires FLASH_ERASED_EVENT_TIMEOUT_MS after START unless FLASH_ERASE_DONE disarms it
        /// first; it fails the update without checking the state.
        /// </summary>
        private void TimerFlashErasedEventTimeoutTick(object state)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(0, FirmwareUpdateProgressStatus.WaitForTransferVerification, true, "Flash erase timeout");
            }
            EnterState(UpdateState.ERROR);
        }

        /// <summary>
        /// Fails the update only while verification is still pending, because a status event and
        /// this tick can arrive close together.
        /// </summary>
        private void TimerTransferVerifiedEventTimeoutTick(object state)
        {
            if (currentState == UpdateState.WAITING_FOR_VERIFY_STATUS)
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.PeerUnavailable, true, "Firmware verification timeout");
                }
                EnterState(UpdateState.ERROR);
            }
        }

        /// <summary>
        /// Acts only while a preload wait is pending; the waits in EnterState also time out through
        /// WaitOne.
        /// </summary>
        private void TimerPreloadEventTimeoutTick(object state)
        {
            if (currentState == UpdateState.WAITING_FOR_PRELOAD_EVENT)
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.PeerUnavailable, true, "Firmware update timeout");
                }
                EnterState(UpdateState.ERROR);
            }
        }

        /// <summary>
        /// Validates a plain DFU file through DfuApi, checks its vendor and product ids against
        /// this update mode, and takes FirmwareFileVersion from the file's comment. Each failure
        /// sets its own status and returns false.
        /// </summary>
        private bool IsValidDfuFile()
        {
            string comment = "";
            int vendorId = 0;
            int productId = 0;
            int numberOfBytesNotUpdated = 0;

            if (!csrDfuApi.IsDFUFileValid(firmwareFile, ref comment, ref vendorId, ref productId, ref numberOfBytesNotUpdated))
            {
                preconditionStatus = PreconditionStatusCode.InvalidFirmwareFileContent;
                return false;
            }

            Trace.WriteLine(string.Format("DFU file vendor ID: 0x{0:X04}, product ID: 0x{1:X04}", vendorId, productId));
            Trace.WriteLine("DFU file comment: " + comment);

            // Check vendor id
            if (CsrConstants.FENLARIO_USB_VID != vendorId || fwUpdateModePid != productId)
            {
                preconditionStatus = PreconditionStatusCode.TargetProductIdNotSupportedByFirmwareFile;
                return false;
            }

            // Expected comment: "1 4.3.0"
            string[] parts = comment.Split(' ');

            // Example: "1 5.0.2 beta" splits into "1", "5.0.2" and "beta", and only the second
            // part is used as the version.
            if (!comment.StartsWith("1 ") || parts.Length < 2)
            {
                preconditionStatus = PreconditionStatusCode.UnexpectedFirmwareFileContent;
                return false;
            }

            try
            {
                // Version throws for text such as "4.x", and that failure maps to
                // InvalidFirmwareFileVersion.
                FirmwareFileVersion = new Version(parts[1]);
            }
            catch (Exception)
            {
                preconditionStatus = PreconditionStatusCode.InvalidFirmwareFileVersion;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on whatever thread raises the device event. It only disarms timers, checks
        /// currentState, and queues transitions or signals the preload event, so it never waits for
        /// the state lock.
        /// </summary>
        private void OnGnpEventDataReceived(object sender, GnpInputEventArgs args)
        {
            if (args.Command != GNP_FWU_CMD || args.Data == null || args.Data.Length == 0)
            {
                return;
            }

            switch (args.Data[0])
            {
                case GNP_FWU_BC_OTA_FLASH_ERASE_DONE:
                    {
                        Trace.WriteLine("GNP_FWU_BC_OTA_FLASH_ERASE_DONE event received");
                        timerFlashErasedEventTimeout.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);

                        // The erase timer is disarmed in any state, but an erase-done event in any
                        // other state does not move the update on.
                        if (currentState == UpdateState.WAITING_FOR_FLASH_ERASE_COMPLETED)
                        {
                            EnterStateAsync(UpdateState.WRITE_CRC_INFO_TO_DEVICE);
                        }
                    }
                    break;

                case GNP_FWU_BC_OTA_VERIFY_STATUS:
                    timerTransferVerifiedEventTimeout.Change(Timeout.Infinite, Timeout.Infinite);

                    Trace.WriteLine("GNP_FWU_BC_OTA_VERIFY_STATUS event received - status = " + args.Data[1]);
                    if (currentState == UpdateState.WAITING_FOR_VERIFY_STATUS)
                    {
                        // Data[1] carries the status, and 0 counts as a passed verification.
                        if (args.Data[1] == 0) // Verification ok
                        {
                            EnterStateAsync(UpdateState.PARTITION_UPDATED);
                        }
                        else
                        {
                            EnterStateAsync(UpdateState.VERIFICATION_FAILED);
                        }
                    }
                    break;

                case GNP_FWU_BC_OTA_WRITE_BLOCK_PRELOAD:
                    timerPreloadEventTimeout.Change(Timeout.Infinite, Timeout.Infinite);
                    Trace.WriteLine("GNP_FWU_BC_OTA_WRITE_BLOCK_PRELOAD event received");
                    // Signalled in any state, so a preload event that arrives before EnterState
                    // starts waiting is not lost.
                    preloadEventReceived.Set();
                    break;

                // Every other sub-command under GNP_FWU_CMD is ignored.
                case GNP_FWU_BC_OTA_WRITE_CRC:
                case GNP_FWU_BC_OTA_WRITE_BLOCK:
                default:
                    break;
            }
        }

        /// <summary>
        /// Picks the next file to send, reads it, computes its CRC and chunk count, selects its
        /// partition on the target and sends START. StartUpdate calls it for the first file and
        /// EnterState calls it after each verified partition. On failure it reports, runs Cleanup
        /// and returns false.
        /// </summary>
        private bool StartUpdateOfNextPartition()
        {
            FirmwareBuildVector.FirmwareFileInfo fileToUpdate;
            int partitionId = 0;
            if (buildVector == null)
            {
                // A plain DFU file becomes a single entry without a partition.
                fileToUpdate = new FirmwareBuildVector.FirmwareFileInfo() { Filename = firmwareFile };
            }
            else
            {
                if (IsFirmwareUpToDateButDesiredLanguageIsWrong && (buildVector.FirmwareFiles.Any(file => (file.ContentId == FirmwareBuildVector.ContentID.Language) && (file.LanguageId == LanguageCode))))
                {
                    Trace.WriteLine("CsrOtaFirmwareUpdater.StartUpdateOfNextPartition: Update language pack");
                    // With numberOfPartitionsToUpdate at 0 the partition filter is off and the
                    // first match is taken. Otherwise a file is skipped if its partition was
                    // already picked, and a file without a partition is checked as -1.
                    fileToUpdate = buildVector.FirmwareFiles.FirstOrDefault(file => (file.ContentId == FirmwareBuildVector.ContentID.Language) &&
                                                                                    (file.TargetId == FirmwareBuildVector.TargetID.Headset) &&
                                                                                    (file.LanguageId.GetValueOrDefault(0) == LanguageCode) &&
                                                                                    (numberOfPartitionsToUpdate == 0 || !completedPartitions.Contains(file.Partition.GetValueOrDefault(-1))));
                }
                else
                {
                    Trace.WriteLine("CsrOtaFirmwareUpdater.StartUpdateOfNextPartition: Update firmware");
                    fileToUpdate = buildVector.FirmwareFiles.FirstOrDefault(file => (((file.ContentId == FirmwareBuildVector.ContentID.Firmware) || (file.ContentId == FirmwareBuildVector.ContentID.Language))
                                                                                    && (file.TargetId == FirmwareBuildVector.TargetID.Headset)
                                                                                    && (buildVector.HasLanguageSpecificFirmwareFiles == false || file.LanguageId.GetValueOrDefault(0) == LanguageCode)
                                                                                    && (numberOfPartitionsToUpdate == 0 || !completedPartitions.Contains(file.Partition.GetValueOrDefault(-1)))));
                }
            }

            // No matching file is left, so the update cannot go on.
            if (fileToUpdate == null)
            {
                preconditionStatus = PreconditionStatusCode.InvalidFirmwareFileContent;

                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Failed, true, "Invalid firmware file");
                }
                Cleanup();
                return false;
            }

            // The partition is marked before it is sent, so PARTITION_UPDATED compares started
            // partitions with numberOfPartitionsToUpdate. Example: with partitions 1 and 2, the
            // list holds 1 after partition 1 verifies; 1 < 2, so partition 2 is picked next.
            if (fileToUpdate.Partition.HasValue)
            {
                partitionId = fileToUpdate.Partition.Value;
                completedPartitions.Add(partitionId);
            }

            firmwareFile = fileToUpdate.Filename;

            if (!File.Exists(firmwareFile))
            {
                preconditionStatus = PreconditionStatusCode.FirmwareFileNotFound;

                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Failed, true, "Firmware file not found");
                }
                Cleanup();
                return false;
            }

            // The whole file is held in memory for chunking.
            dfuFileData = File.ReadAllBytes(firmwareFile);
            crc = ChecksumCalculator.CalculateCrc(dfuFileData);

            partitionChunksDone = 0;
            // Same rounding as chunksTotal: a 104-byte file gives 2 chunks and a 105-byte file
            // gives 3.
            partitionChunksTotal = (dfuFileData.Length + TRANSFER_CHUNK_SIZE - 1) / TRANSFER_CHUNK_SIZE;

            Trace.WriteLine(string.Format("CsrUsbOtaFirmwareUpdater.StartUpdateOfNextPartition: Filename: {0}, size: {1}, partition: {2}, chunks to transfer: {3}, file CRC: {4:X}, preload count: {5}", firmwareFile, dfuFileData.Length, fileToUpdate.Partition.HasValue ? partitionId.ToString() : "N/A", partitionChunksTotal, crc, preloadCount));

            // Only select partition if we are participating in a partition update
            if (fileToUpdate.Partition.HasValue)
            {
                try
                {
                    device.SendGnpWritePacket(otaTargetGnpAddress, GNP_FWU_CMD, new byte[] { GNP_FWU_BC_OTA_SELECT_PARTITION, (byte)partitionId });
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.DeviceFirmwareUpdateNotPossible;

                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.PeerFailedToIndicateReadyToUpdate, true, "Unable to select partition");
                    }
                    Cleanup();
                    return false;
                }
            }

            // The timer and state are set before START is sent, so an erase-done event that
            // arrives at once is not lost.
            timerFlashErasedEventTimeout.Change(FLASH_ERASED_EVENT_TIMEOUT_MS, Timeout.Infinite);
            currentState = UpdateState.WAITING_FOR_FLASH_ERASE_COMPLETED;

            try
            {
                device.SendGnpWritePacket(otaTargetGnpAddress, GNP_FWU_CMD, new byte[] { GNP_FWU_BC_OTA_START });
            }
            catch (Exception)
            {
                preconditionStatus = PreconditionStatusCode.DeviceFirmwareUpdateNotPossible;

                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.PeerFailedToIndicateReadyToUpdate, true, "Device is unable to start an update");
                }
                Cleanup();
                return false;
            }

            if (ProgressChanged != null)
            {
                // Progress stays at the share of chunks already sent across all files; for
                // example, a second file starting after 120 of 300 chunks reports 40.
                ProgressChanged(PRELOAD_COUNT * chunksDone / chunksTotal, FirmwareUpdateProgressStatus.TransferVerificationOngoing, false, "Erasing flash");
            }

            return true;
        }

        /// <summary>
        /// Sends the CRC as four bytes, low byte first, then the chunk count and preloadCount as
        /// two bytes each, low byte first. For example, 300 chunks go as 0x2C, 0x01, and a preload
        /// count of 100 as 0x64, 0x00. Success queues TRANSFERRING_DFU_FILE and failure queues
        /// ERROR.
        /// </summary>
        private void WriteCrcInfoToDevice()
        {
            byte[] data = new byte[] { GNP_FWU_BC_OTA_WRITE_CRC,
                                        (byte)crc,
                                        (byte)(crc >> 8),
                                        (byte)(crc >> 16),
                                        (byte)(crc >> 24),
                                        (byte)partitionChunksTotal, (byte)(partitionChunksTotal >> 8),
                                        (byte)preloadCount, (byte)(preloadCount >> 8)
            };

            try
            {
                device.SendGnpWritePacket(otaTargetGnpAddress, GNP_FWU_CMD, data);
                EnterStateAsync(UpdateState.TRANSFERRING_DFU_FILE);
            }
            catch (Exception e)
            {
                Trace.WriteLine("FWU_BC_OTA_WRITE_CRC write exception: " + e.Message);
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.PeerFailedToIndicateReadyToUpdate, true, "Over-the-air update start failed");
                }
                EnterStateAsync(UpdateState.ERROR);
            }
        }

        /// <summary>
        /// Sends the chunk at partitionChunksDone as [WRITE_BLOCK, index low, index high, length,
        /// 0, data] through SendGnpEventPacket; every other command here uses SendGnpWritePacket.
        /// Chunk 19 of a 1000-byte file carries 1000 - 988 = 12 bytes in a 17-byte packet. Counters
        /// advance only after the send returns, and exceptions go up to EnterState.
        /// </summary>
        private void TransferNextFileChunk()
        {
            int chunkSize = Math.Min(dfuFileData.Length - (partitionChunksDone * TRANSFER_CHUNK_SIZE), TRANSFER_CHUNK_SIZE);
            byte[] cmd = new byte[chunkSize + 5];
            cmd[0] = GNP_FWU_BC_OTA_WRITE_BLOCK;
            cmd[1] = (byte)(partitionChunksDone % 256);
            cmd[2] = (byte)(partitionChunksDone / 256);
            cmd[3] = (byte)chunkSize;
            cmd[4] = 0;

            // Copy chunk
            Array.Copy(dfuFileData, (partitionChunksDone * TRANSFER_CHUNK_SIZE), cmd, 5, chunkSize);

            device.SendGnpEventPacket(otaTargetGnpAddress, GNP_FWU_CMD, cmd);
            partitionChunksDone++;
            chunksDone++;
        }

        #region DeviceEventHandlers

        private void OnDeviceDetached(object sender, EventArgs eventArgs)
        {
            Trace.WriteLine("CsrUsbOtaFirmwareUpdater: Dongle detached");
            // A detach while idle, before a start or after a completed update, is only logged.
            if (currentState != UpdateState.IDLE)
            {
                EnterStateAsync(UpdateState.DEVICE_DISCONNECTED);
            }
        }
        #endregion

        /// <summary>
        /// Disposes the timers, detaches from the device, disposes DfuApi and deletes the temp
        /// folder, swallowing every exception inside. It is called from Initialize, StartUpdate,
        /// StartUpdateOfNextPartition, EnterState and Dispose.
        /// </summary>
        private void Cleanup()
        {
            lock (cleanupLock)
            {
                try
                {
                    if (timerFlashErasedEventTimeout != null)
                    {
                        timerFlashErasedEventTimeout.Dispose();
                        timerFlashErasedEventTimeout = null;
                    }

                    if (timerTransferVerifiedEventTimeout != null)
                    {
                        timerTransferVerifiedEventTimeout.Dispose();
                        timerTransferVerifiedEventTimeout = null;
                    }

                    if (timerPreloadEventTimeout != null)
                    {
                        timerPreloadEventTimeout.Dispose();
                        timerPreloadEventTimeout = null;
                    }

                    // Once the handlers are detached, no more GNP or removal events reach this
                    // instance.
                    if (device != null)
                    {
                        device.DeviceRemoved -= OnDeviceDetached;
                        device.GnpEventDataReceived -= OnGnpEventDataReceived;
                        device = null;
                    }

                    dfuFileData = null;

                    csrDfuApi.Dispose();
                    csrDfuApi = null;

                    firmwareFile = null;

                    // This is the folder given to BuildVectorReader.Load; a failed delete is
                    // ignored, and the field is cleared either way.
                    if (unzipTempFolder != null)
                    {
                        if (Directory.Exists(unzipTempFolder))
                        {
                            try
                            {
                                FileUtilities.DeleteFolder(unzipTempFolder);
                            }
                            catch { }
                        }
                        unzipTempFolder = null;

                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
