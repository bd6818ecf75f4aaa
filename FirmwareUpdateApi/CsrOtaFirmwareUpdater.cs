using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DfuEngineWrapper;
using FwBuildVectorReader;

namespace FirmwareUpdateApi
{
    /// <summary>
    /// Updater for CSR OTA firmware.
    /// This updater guides you through the process of safely loading OTA firmware.
    /// The process is generally:
    /// Create a firmware update object using the factory method
    /// Check preconditions (available disk space, access rights, device supported etc.)
    /// Register for the progress event
    /// Start updating. Monitor progress events to determine if you can dispose the updater or keep it alive.
    /// @since 1.0
    /// </summary>
    public class CsrOtaFirmwareUpdater : IFirmwareUpdater
    {
        private const int FLASH_ERASED_EVENT_TIMEOUT_MS = 60000;
        private const int TRANSFER_CHUNK_SIZE = 52;
        private const int TRANSFER_VERIFIED_EVENT_TIMEOUT_MS = 30000;
        private const int PRELOAD_EVENT_TIMEOUT_MS = 15000;
        private const int PRELOAD_COUNT = 100;

        // GNP commands, sub commands and event codes
        private const int GNP_FWU_CMD = 0x0f;
        private const int GNP_FWU_BC_OTA_START = 0x17;
        private const int GNP_FWU_BC_OTA_FLASH_ERASE_DONE = 0x18;
        private const int GNP_FWU_BC_OTA_WRITE_CRC = 0x19;
        private const int GNP_FWU_BC_OTA_WRITE_BLOCK = 0x1a;
        private const int GNP_FWU_BC_OTA_WRITE_BLOCK_PRELOAD = 0x1b;
        private const int GNP_FWU_BC_OTA_VERIFY_STATUS = 0x1c;
        private const int GNP_FWU_BC_OTA_DFU_FROM_SQIF = 0x1d;
        private const int GNP_FWU_BC_OTA_SOFTWARE_VERSION = 0x1e;
        private const int GNP_FWU_BC_OTA_SELECT_PARTITION = 0x2d;

        private const int MINIMUM_BATTERY_PERCENTAGE = 25;

        private readonly object stateTransitionHandlerLock = new object();
        private readonly object cleanupLock = new object();
        private readonly int fwUpdateModePid;
        private readonly int otaTargetGnpAddress;
        private readonly AutoResetEvent preloadEventReceived = new AutoResetEvent(false);

        private IDevice dongleDevice;
        private IOtaDevice otaDevice;
        private DfuApi csrDfuApi;
        private string firmwareFile;
        private string unzipTempFolder;
        private FirmwareBuildVector buildVector;
        private UpdateState currentState;
        private PreconditionStatusCode preconditionStatus;
        private List<int> completedPartitions;
        private int numberOfPartitionsToUpdate;
        private long crc;
        private int chunksTotal;
        private int chunksDone;
        private int partitionChunksTotal;
        private int partitionChunksDone;
        private int preloadCount;
        private int currentLanguageCode;
        private Timer timerFlashErasedEventTimeout;
        private Timer timerTransferVerifiedEventTimeout;
        private Timer timerPreloadEventTimeout;
        private DateTime startTime;
        private StateTransitionDelegate stateTransitionHandler;
        private byte[] dfuFileData;
        private int languageCode;

        /// <summary>
        /// Notifies the caller of update progress.
        /// The EventArgs has the fields Percentage, Description, and IsMessage describing the current state of the firmware update.
        /// <param >sender The sender of the event.</param>
        /// <param >eventArgs The percentage and description of current state.</param>
        /// @since 1.0
        /// </summary>
        public event FirmwareUpdateProgressHandler ProgressChanged;

        /// <summary>
        /// Gets the status of update preconditions. Preconditions include both DFU file checks, and headset status,
        /// such as if the headset can be over-the-air updated and if the required number of dockings has been reached.
        /// This ensures that applications can prevent users from trying to start a firmware update that doesn't stand a chance of succceeding.
        /// @since 1.0
        /// </summary>
        public PreconditionStatusCode PreconditionStatus
        {
            get
            {
                // A FirmwareUpToDate status is reported as Success whenever skipping is turned
                // off, and a Success as FirmwareUpToDate once it is turned on for an up-to-date
                // device; the stored status is changed to match.
                if (preconditionStatus == PreconditionStatusCode.FirmwareUpToDate && !SkipSubtargetUpdateIfUpToDate)
                {
                    preconditionStatus = PreconditionStatusCode.Success;
                }
                else if (preconditionStatus == PreconditionStatusCode.Success && IsFirmwareUpToDate)
                {
                    preconditionStatus = PreconditionStatusCode.FirmwareUpToDate;
                }

                return preconditionStatus;
            }
        }

        /// <summary>
        /// The version read from the supplied firmware file name, in the format major.minor.build.
        /// @since 1.0
        /// </summary>
        public Version FirmwareFileVersion { get; private set; }

        /// <summary>
        /// The firmware version on the Fenlario device, in the format major.minor.build.
        /// @since 1.0
        /// </summary>
        public Version DeviceFirmwareVersion { get; private set; }

        /// <summary>
        /// Gets or sets the language pack region to use for update.
        /// @since 1.0.0.
        /// </summary>
        public int LanguagePackRegion
        {
            get; set; 
        }

        /// <summary>
        /// Gets or sets the tune pack region.
        /// @since 1.1.0
        /// </summary>
        public int TunePackRegion
        {
            get; set;
        }

        /// <summary>
        /// Gets the build vector info about the set firmware file
        /// </summary>
        public FirmwareBuildVector BuildVectorInfo
        {
            get { return buildVector; }
        }

        /// <summary>
        /// Gets or sets the LanguageCode of the language to update. Only used if firmware file contains language specific content. Language codes found in FW zip file content_info.xml will be parsed as integers, e.g. "2057"
        /// @since 1.0
        /// </summary>
        public int LanguageCode
        {
            get { return languageCode; }
            set
            {
                languageCode = value;

                // A language that was missing earlier can be cleared by choosing one present in
                // the build vector; LanguageId null is treated as language 0.
                if (preconditionStatus == PreconditionStatusCode.LanguageNotFoundInFirmwareFile)
                {
                    if (buildVector != null && buildVector.FirmwareFiles.Any(x => x.LanguageId.GetValueOrDefault(0) == LanguageCode))
                    {
                        preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FirmwareUpToDate : PreconditionStatusCode.Success;
                    }
                }

                // Try to update the preconditions status based on the new input.
                else if (preconditionStatus == PreconditionStatusCode.Success || preconditionStatus == PreconditionStatusCode.FirmwareUpToDate)
                {
                    preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FirmwareUpToDate : PreconditionStatusCode.Success;
                }
            }
        }

        /// <summary>
        /// Gets whether the DeviceFirmwareVersion equals the FirmwareFileVersion.
        /// </summary>
        public bool IsFirmwareUpToDate
        {
            get
            {
                if (DeviceFirmwareVersion == null || FirmwareFileVersion == null)
                {
                    return false;
                }

                // A known current language that differs from the requested one means the device is
                // not up to date, even when the versions match. Zero on either side means unknown
                // and is ignored.
                if(currentLanguageCode != 0 && LanguageCode != 0 && currentLanguageCode != LanguageCode)
                {
                    return false;
                }

                // With skipping disabled, this is always false, so an update is always allowed.
                return DeviceFirmwareVersion.CompareTo(FirmwareFileVersion) == 0 && SkipSubtargetUpdateIfUpToDate;
            }
        }
        
        public bool IsFirmwareUpToDateButDesiredLanguageIsWrong
        {
            get
            {
                if (DeviceFirmwareVersion == null || FirmwareFileVersion == null)
                {
                    return false;
                }

                if(DeviceFirmwareVersion.CompareTo(FirmwareFileVersion) != 0)
                {
                    return false;
                }

                if (currentLanguageCode != 0 && LanguageCode != 0 && currentLanguageCode != LanguageCode)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Sets whether to skip the subtarget update if it is already at the required version.
        /// @since 1.0
        /// </summary>
        public bool SkipSubtargetUpdateIfUpToDate { get; set; }

        /// <summary>
        /// Gets or sets whether to create update log files on the local disk.
        /// @since 1.0
        /// </summary>
        public bool CreateLogFile { get; set; }

        /// <summary>
        /// Gets whether a custom USB driver must be installed before secondary firmware update can be used.
        /// This is true for some of the early generation 5xx products.
        /// @since 1.0
        /// </summary>
        public bool IsCustomDriverRequired
        {
            get { return false; }
        }

        /// <summary>
        /// Gets whether administrator access rights are required before custom USB driver can be installed.
        /// For products without custom driver requirements (all current products) this is false.
        /// @since 1.0
        /// </summary>
        public bool IsAdminRightsRequiredForDriverInstallation
        {
            get { return false; }
        }

        /// <summary>
        /// Gets or sets whether firmware update should proceed even if headset is not in the USB cradle.
        /// @since 1.0
        /// </summary>
        public bool AllowNoDockedHeadset { get; set; }

        /// <summary>
        /// Gets whether the headset must be undocked from the station by the user so the device can enter a firmware recovery
        /// mode used when performing large updates over-the-air. This returns FALSE for all devices certified for over-the-air updates.
        /// @since 1.0
        /// </summary>
        public bool HeadsetMustBeUndockedBeforeRecovery
        {
            get { return false; }
        }

        /// <summary>
        /// Gets the native (typically USB) library error code for the previous operation or exception.
        /// The error code can help identify exactly which error occurred and is especially useful for error reporting.
        /// @since 1.0
        /// </summary>
        public int LibraryErrorCode
        {
            get { return 0; }
        }

        /// <summary>
        /// Asynchronously starts firmware update. Completion is indicated via ProgressChangedEvent callback.
        /// @since 1.0
        /// </summary>
        public bool StartUpdate()
        {
            // Version matches but language differs: only the distinct partitions of the chosen
            // language's Primary files are counted, so the partition loop stops after the
            // language content.
            if (IsFirmwareUpToDateButDesiredLanguageIsWrong && buildVector != null && buildVector.FirmwareFiles.Any(x => x.ContentId == FirmwareBuildVector.ContentID.Primary && x.LanguageId == LanguageCode))
            {
                numberOfPartitionsToUpdate = buildVector.FirmwareFiles
                    .Where(file => file.Partition.HasValue && file.ContentId == FirmwareBuildVector.ContentID.Primary
                        && file.TargetId == FirmwareBuildVector.TargetID.Internal && file.LanguageId.GetValueOrDefault(0) == LanguageCode)
                    .Select(file => file.Partition.Value)
                    .Distinct()
                    .Count();
            }
            

            // One update per instance; a second call after a run has started is refused, and an
            // update that is still running is left to go on.
            if (currentState != UpdateState.IDLE)
            {
                preconditionStatus = PreconditionStatusCode.NotAllowedNow;
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.NotAllowed, true, "New instance required to start firmware update again");
                }

                return false;
            }

            // Language-specific builds must contain an internal Configuration or Primary file for
            // the chosen language.
            if (buildVector != null && buildVector.HasLanguageSpecificFirmwareFiles && buildVector.FirmwareFiles.FirstOrDefault(file => (file.ContentId == FirmwareBuildVector.ContentID.Configuration || file.ContentId == FirmwareBuildVector.ContentID.Primary)
                            && file.TargetId == FirmwareBuildVector.TargetID.Internal && file.LanguageId.GetValueOrDefault(0) == LanguageCode) == null)
            {
                preconditionStatus = PreconditionStatusCode.LanguageNotFoundInFirmwareFile;
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.NotAllowed, true, "Language not found in firmware file");
                }

                Cleanup();
                return false;
            }
            
            // Check that the battery level is above the minimum threshold. After a failed
            // initialization the dongle is gone, and the precondition status below tells why.
            if (!otaDevice.IsSelfPowered && dongleDevice != null)
            {
                try
                {
                    // Battery percentage is read from byte 2 of the GNP read reply. A failed read
                    // is treated the same as a low battery.
                    if (dongleDevice.SendGnpReadPacket(otaTargetGnpAddress, 18, new byte[] { 2 })[2] < MINIMUM_BATTERY_PERCENTAGE)
                    {
                        throw new Exception("Battery level too low.");
                    }
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.BatteryTooLow;
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.NotAllowed, true, "Battery level is too low to perform over-the-air update");
                    }

                    Cleanup();
                    return false;
                }
            }

            if (PreconditionStatus != PreconditionStatusCode.Success)
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.NotAllowed, true, preconditionStatus == PreconditionStatusCode.FirmwareUpToDate ? "Firmware is already up-to-date" : "Preconditions are not fulfilled");
                }

                Cleanup();
                return false;
            }
            
            long totalLength = 0;

            if(buildVector != null)
            {
                IEnumerable<FirmwareBuildVector.FirmwareFileInfo> list;
                if (IsFirmwareUpToDateButDesiredLanguageIsWrong && buildVector.FirmwareFiles.Any(x => x.ContentId == FirmwareBuildVector.ContentID.Primary && x.LanguageId == LanguageCode))
                {
                    // This file selection must match the one in StartUpdateOfNextPartition, or the
                    // progress totals will not reach 100 percent.
                    list = buildVector.FirmwareFiles.Where(file => file.ContentId == FirmwareBuildVector.ContentID.Primary && file.TargetId == FirmwareBuildVector.TargetID.Internal && (!buildVector.HasLanguageSpecificFirmwareFiles || file.LanguageId.GetValueOrDefault(0) == LanguageCode));
                }else
                {
                    list = buildVector.FirmwareFiles.Where(file => (file.ContentId == FirmwareBuildVector.ContentID.Configuration || file.ContentId == FirmwareBuildVector.ContentID.Primary) 
                            && file.TargetId == FirmwareBuildVector.TargetID.Internal && (!buildVector.HasLanguageSpecificFirmwareFiles || file.LanguageId.GetValueOrDefault(0) == LanguageCode));
                    // Only the partitions of the files sent count toward completion.
                    numberOfPartitionsToUpdate = list.Where(file => file.Partition.HasValue).Select(file => file.Partition.Value).Distinct().Count();
                }

                foreach(var fileInfo in list)
                {
                    totalLength += new FileInfo(fileInfo.Filename).Length;
                }
            }else
            {
                // Single-file DFU. The whole file size is the transfer total.
                dfuFileData = File.ReadAllBytes(firmwareFile);
                totalLength = dfuFileData.Length;
            }
            

            chunksDone = 0;
            // Chunk count is a ceiling division over all files to send, so a partial last chunk
            // still counts: 105 bytes with 52-byte chunks gives (105 + 51) / 52 = 3. The cast to
            // int comes before the division, so the long total is narrowed first.
            chunksTotal = (int)(totalLength + TRANSFER_CHUNK_SIZE - 1) / TRANSFER_CHUNK_SIZE;
            completedPartitions = new List<int>();

            startTime = DateTime.Now;
            Trace.WriteLine("OTA FW update started at " + startTime.ToString("HH:mm:ss.fff"));

            return StartUpdateOfNextPartition();
        }

        public void Dispose()
        { 
            Cleanup(); 
        }

        private void Initialize()
        {
            stateTransitionHandler = EnterState;

            // Initialize finite state machine.
            currentState = UpdateState.IDLE;
            preloadEventReceived.Reset();
            numberOfPartitionsToUpdate = 0;
            // Sent to the device in the CRC packet as the batch size; the batches in
            // TRANSFERRING_DFU_FILE use the same value.
            preloadCount = PRELOAD_COUNT;
            csrDfuApi = new DfuApi();

            // Check if file exists.
            if (!File.Exists(firmwareFile))
            {
                preconditionStatus = PreconditionStatusCode.FirmwareFileNotFound;
                Cleanup();
                return;
            }

            // Get firmware version.
            try
            {
                // A headset that cannot report its version is treated as unsupported, and setup
                // stops here with the timers still unset.
                DeviceFirmwareVersion = dongleDevice.GetFirmwareVersion(otaTargetGnpAddress);
            }
            catch (Exception)
            {
                preconditionStatus = PreconditionStatusCode.HeadsetNotSupported;
                Cleanup();
                return;
            }

            // Get language pack. We don't care if we fail to get it though.
            try
            {
                // currentLanguageCode stays 0 when the headset cannot report it, which turns off
                // the language checks.
                currentLanguageCode = dongleDevice.GetLanguageCode(otaTargetGnpAddress);
            }
            catch(Exception)
            {
                //Don't let it fail the update.
            }
            
            // Check if this is a zip file, in which case it potentially has partitioning etc.
            if (firmwareFile.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
            {
                unzipTempFolder = Path.Combine(Path.GetTempPath(), "FenlarioTempFiles");
                try
                {
                    buildVector = BuildVectorReader.Load(firmwareFile, unzipTempFolder);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("BuildVectorReader.Load exception: " + ex.Message);
                    preconditionStatus = PreconditionStatusCode.InvalidFirmwareFileFormat;
                    Cleanup();
                    return;
                }

                // The zip must list the device's firmware update mode product id.
                if (!buildVector.TargetUsbProductIds.Contains(fwUpdateModePid))
                {
                    preconditionStatus = PreconditionStatusCode.WrongFirmwareFileName;
                    Cleanup();
                    return;
                }

                // Counts distinct partition ids. Zero means files are picked without tracking
                // partitions. StartUpdate counts again over the files it sends, once the language
                // code is known.
                numberOfPartitionsToUpdate = buildVector.FirmwareFiles
                    .Where(file => file.Partition.HasValue)
                    .Select(file => file.Partition.Value)
                    .Distinct()
                    .Count();

                FirmwareFileVersion = buildVector.MainVersion;
            }
            
            else
            {
                // Single partition device
                if (!IsValidDfuFile())
                {
                    Cleanup();
                    return;
                }
            }

            timerFlashErasedEventTimeout = new Timer(TimerFlashErasedEventTimeoutTick);
            timerTransferVerifiedEventTimeout = new Timer(TimerTransferVerifiedEventTimeoutTick);
            timerPreloadEventTimeout = new Timer(TimerPreloadEventTimeoutTick);
            // The timers are created only on this full success path, so every earlier return
            // leaves them null.
            preconditionStatus = IsFirmwareUpToDate ? PreconditionStatusCode.FirmwareUpToDate : PreconditionStatusCode.Success;
        }

        #region Finite state machine

        private void EnterStateAsync(UpdateState newState)
        {
            // Runs the transition on a thread pool thread; state changes queued this way can
            // interleave with device events.
            stateTransitionHandler.BeginInvoke(newState, null, null);
        }

        private void EnterState(UpdateState newState)
        {
            lock (stateTransitionHandlerLock)
            {
                Trace.WriteLine("CsrOtaFirmwareUpdater - Entering state: " + newState.ToString());
                // Once ERROR is reached, every later transition is ignored, including late device
                // events and timer ticks.
                if (currentState == UpdateState.ERROR)
                {
                    return;
                }

                currentState = newState;

                switch (newState)
                {
                    case UpdateState.DONGLE_DISCONNECTED:
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.HeadsetNotFound, true, "Dongle disconnected");
                        }

                        // The state is set to ERROR straight away, without an asynchronous
                        // transition, so nothing queued after this can move the machine on.
                        currentState = UpdateState.ERROR;
                        Cleanup();
                        break;

                    case UpdateState.HEADSET_DISCONNECTED:
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.HeadsetNotFound, true, "Device disconnected");
                        }

                        currentState = UpdateState.ERROR;
                        Cleanup();
                        break;

                    case UpdateState.WRITE_CRC_INFO_TO_DEVICE:
                        WriteCrcInfoToDevice();
                        break;

                    case UpdateState.TRANSFERRING_DFU_FILE:
                        {
                            try
                            {
                                // The first chunk of a partition is sent alone, and the loop waits
                                // for the device's preload acknowledgement before sending the main
                                // batch of chunks.
                                if (partitionChunksDone == 0)
                                {
                                    TransferNextFileChunk();

                                    // Transmit first chunk and wait for preload event.
                                    currentState = UpdateState.WAITING_FOR_PRELOAD_EVENT;

                                    Trace.WriteLine("CsrOtaFirmwareUpdater: Waiting for FWU_BC_OTA_WRITE_BLOCK_PRELOAD event. Chunks sent:" + partitionChunksDone);
                                    if (!preloadEventReceived.WaitOne(PRELOAD_EVENT_TIMEOUT_MS))
                                    {
                                        if (ProgressChanged != null)
                                        {
                                            ProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true, "Firmware update timeout");
                                        }

                                        EnterStateAsync(UpdateState.ERROR);
                                        break;
                                    }
                                }

                                // Transmit chunks either until 'preload count' is reached or we're done transferring
                                int preloadChunksToSend = Math.Min(preloadCount, partitionChunksTotal - partitionChunksDone);
                                for (int i = 0; i < preloadChunksToSend; i++)
                                {
                                    TransferNextFileChunk();
                                }

                                // Wait for communication to finish (all chunks sent)
                                if (partitionChunksDone == partitionChunksTotal)
                                {
                                    // Once every chunk is out, the next device event expected is
                                    // VERIFY_STATUS, not another preload event. The timer bounds
                                    // that wait.
                                    currentState = UpdateState.WAITING_FOR_VERIFY_STATUS;

                                    // Start watchdog timer.
                                    timerTransferVerifiedEventTimeout.Change(TRANSFER_VERIFIED_EVENT_TIMEOUT_MS, -1);
                                    if (ProgressChanged != null)
                                    {
                                        // PRELOAD_COUNT (100) doubles as the percentage value 100
                                        // in progress reports.
                                        ProgressChanged(PRELOAD_COUNT, FirmwareUpdateProgressStatus.Verifying, false, "Verifying new firmware");
                                    }
                                }
                                else
                                {
                                    currentState = UpdateState.WAITING_FOR_PRELOAD_EVENT;
                                    if (ProgressChanged != null)
                                    {
                                        // Progress covers all partitions: with 40 of 200 total
                                        // chunks done, 100 * 40 / 200 = 20 percent.
                                        ProgressChanged(PRELOAD_COUNT * chunksDone / chunksTotal, FirmwareUpdateProgressStatus.InProgress, false, "Transferring firmware");
                                    }

                                    Trace.WriteLine(string.Format("CsrOtaFirmwareUpdater: Waiting for FWU_BC_OTA_WRITE_BLOCK_PRELOAD event. Chunks sent: {0} of {1}", partitionChunksDone, chunksTotal));
                                    // preloadEventReceived is an AutoResetEvent, so each
                                    // successful wait consumes one preload signal from the device.
                                    if (!preloadEventReceived.WaitOne(PRELOAD_EVENT_TIMEOUT_MS))
                                    {
                                        Trace.WriteLine("CsrOtaFirmwareUpdater: FWU_BC_OTA_WRITE_BLOCK_PRELOAD event timeout");
                                        if (ProgressChanged != null)
                                        {
                                            ProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true, "Firmware update timeout");
                                        }
                                        EnterStateAsync(UpdateState.ERROR);
                                        break;
                                    }

                                    // The next batch is queued on a new asynchronous transition
                                    // rather than by a loop, so the state lock is released between
                                    // batches.
                                    EnterStateAsync(UpdateState.TRANSFERRING_DFU_FILE);
                                }
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine("FWU_BC_OTA_WRITE_BLOCK write exception: " + ex.Message);
                                if (ProgressChanged != null)
                                {
                                    ProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true, "Over-the-air update failed");
                                }
                                EnterStateAsync(UpdateState.ERROR);
                                break;
                            }
                        }
                        break;

                    case UpdateState.VERIFICATION_FAILED:
                        if (ProgressChanged != null)
                        {
                            ProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true, "Firmware verification failed");
                        }
                        EnterStateAsync(UpdateState.ERROR);
                        break;

                    // Reports the new version to the headset after each verified partition. This
                    // throws if FirmwareFileVersion is null.
                    case UpdateState.PARTITION_UPDATED:
                        try
                        {
                            dongleDevice.SendGnpWritePacket(otaTargetGnpAddress, GNP_FWU_CMD, new byte[] { GNP_FWU_BC_OTA_SOFTWARE_VERSION, (byte)FirmwareFileVersion.Major, (byte)FirmwareFileVersion.Minor, (byte)FirmwareFileVersion.Build });
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("CsrOtaFirmwareUpdater exception: " + ex.Message);
                            if (ProgressChanged != null)
                            {
                                ProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true, "Over-the-air update failed");
                            }
                            EnterStateAsync(UpdateState.ERROR);
                            break;
                        }

                        // Start next partition?
                        if (completedPartitions.Count < numberOfPartitionsToUpdate)
                        {
                            if (StartUpdateOfNextPartition())
                            {
                                break;
                            }

                            EnterStateAsync(UpdateState.ERROR);
                            break;
                        }

                        // Called synchronously while the lock is held; the Monitor lock is
                        // reentrant, so the nested EnterState on the same thread does not block.
                        EnterState(UpdateState.TRANSFER_COMPLETED);
                        break;

                    case UpdateState.TRANSFER_COMPLETED:
                        try
                        {
                            Trace.WriteLine("Sending GNP_FWU_BC_OTA_DFU_FROM_SQIF command to headset");
                            // Only after every partition has been verified is the headset told to
                            // apply the image from SQIF.
                            dongleDevice.SendGnpWritePacket(otaTargetGnpAddress, GNP_FWU_CMD, new byte[] { GNP_FWU_BC_OTA_DFU_FROM_SQIF });

                            if (ProgressChanged != null)
                            {
                                ProgressChanged(PRELOAD_COUNT, FirmwareUpdateProgressStatus.SuccessfullyCompleted, true, "Update completed");
                            }
                            var endTime = DateTime.Now;
                            Trace.WriteLine(string.Format("OTA FW update completed at {0}. Duration: {1}", endTime.ToString("HH:mm:ss.fff"), endTime - startTime));

                            // Going back to IDLE marks the run finished. StartUpdate still refuses
                            // to run a second time because earlier runs cleaned up the timers and
                            // dongle references in the error paths; a fresh instance is needed.
                            EnterState(UpdateState.IDLE);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine("CsrOtaFirmwareUpdater exception: " + ex.Message);
                            if (ProgressChanged != null)
                            {
                                ProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true, "Over-the-air update failed");
                            }
                            EnterStateAsync(UpdateState.ERROR);
                            return;
                        }
                        break;

                    case UpdateState.ERROR:
                        Trace.WriteLine("OTA FW update failed at " + DateTime.Now.ToShortTimeString());
                        Cleanup();
                        break;

                    case UpdateState.IDLE:
                    case UpdateState.WAITING_FOR_FLASH_ERASE_COMPLETED:
                    case UpdateState.WAITING_FOR_VERIFY_STATUS:
                    case UpdateState.WAITING_FOR_PRELOAD_EVENT:
                        break;

                    default:
                        Trace.WriteLine("CsrOtaFirmwareUpdater.EnterState: Unknown state: " + newState);
                        break;
                }
            }
        }

        private void TimerFlashErasedEventTimeoutTick(object state)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(0, FirmwareUpdateProgressStatus.FlashEraseFailed, true, "Flash erase timeout");
            }
            EnterState(UpdateState.ERROR);
        }

        // WARNING: This is not as easy as it may seem: OTA firmware update will reset headset and it will take anywhere from 0 to x seconds before gaia responds again.
        // If timeout is stopping, firmware will cause headset disconnect and cleanup callback will occur.
        private void TimerTransferVerifiedEventTimeoutTick(object state)
        {
            // This is checked against the state, because the timer can fire after the verify event
            // has already moved the machine on.
            if (currentState == UpdateState.WAITING_FOR_VERIFY_STATUS)
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true, "Firmware verification timeout");
                }
                EnterState(UpdateState.ERROR);
            }
        }

        private void TimerPreloadEventTimeoutTick(object state)
        {
            // This is checked against the state for the same reason: the preload event may already
            // have arrived.
            if (currentState == UpdateState.WAITING_FOR_PRELOAD_EVENT)
            {
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.Aborted, true, "Firmware update timeout");
                }
                EnterState(UpdateState.ERROR);
            }
        }
        #endregion

        private bool IsValidDfuFile()
        {
            string comment = "";
            int vendorId = 0, productId = 0, firmwareType = 0;

            bool success = csrDfuApi.IsDFUFileValid(firmwareFile, ref comment, ref vendorId, ref productId, ref firmwareType);
            if (!success)
            {
                preconditionStatus = PreconditionStatusCode.InvalidFirmwareFileFormat;
                return false;
            }

            Trace.WriteLine(string.Format("DFU file vendor ID: 0x{0:X04}, product ID: 0x{1:X04}", vendorId, productId));
            Trace.WriteLine("DFU file comment: " + comment);

            if (Constants.CSR_VENDOR_ID != vendorId || fwUpdateModePid != productId)
            {
                preconditionStatus = PreconditionStatusCode.WrongFirmwareFileName;
                return false;
            }

            string[] parts = comment.Split(' ');
            // The DFU comment must start with "1 " followed by a version token, e.g. "1 2.3.45"
            // gives version 2.3.45.
            if (!comment.StartsWith("1 ") || parts.Length < 2)
            {
                preconditionStatus = PreconditionStatusCode.InvalidFirmwareFileFormat;
                return false;
            }

            try
            {
                FirmwareFileVersion = new Version(parts[1]);
            }
            catch (Exception)
            {
                // An unparseable version is reported as HeadsetNotSupported rather than as a bad
                // file format.
                preconditionStatus = PreconditionStatusCode.HeadsetNotSupported;
                return false;
            }

            return true;
        }

        private void OnGnpEventDataReceived(object sender, GnpInputEventArgs args)
        {
            // Only FWU command events that carry a sub command byte are handled; everything else
            // on the GNP stream is ignored.
            if (args.Command != GNP_FWU_CMD || args.Data == null || args.Data.Length == 0)
            {
                return;
            }

            switch (args.Data[0])
            {
                case GNP_FWU_BC_OTA_FLASH_ERASE_DONE:
                    Trace.WriteLine("GNP_FWU_BC_OTA_FLASH_ERASE_DONE event received");
                    timerFlashErasedEventTimeout.Change(Timeout.Infinite, Timeout.Infinite);

                    // Progress state from waiting for flash erase completed event?
                    if (currentState == UpdateState.WAITING_FOR_FLASH_ERASE_COMPLETED)
                    {
                        EnterStateAsync(UpdateState.WRITE_CRC_INFO_TO_DEVICE);
                    }
                    break;

                case GNP_FWU_BC_OTA_WRITE_BLOCK_PRELOAD:
                    // The device echoes this sub command after taking a batch of chunks. The wait
                    // handle wakes whichever thread is blocked in TRANSFERRING_DFU_FILE.
                    timerPreloadEventTimeout.Change(Timeout.Infinite, Timeout.Infinite);
                    Trace.WriteLine("GNP_FWU_BC_OTA_WRITE_BLOCK_PRELOAD event received");
                    preloadEventReceived.Set();
                    break;

                case GNP_FWU_BC_OTA_VERIFY_STATUS:
                    timerTransferVerifiedEventTimeout.Change(Timeout.Infinite, Timeout.Infinite);
                    // Data[1] is read here without a length check. A one-byte payload throws
                    // IndexOutOfRangeException on the event thread.
                    Trace.WriteLine("GNP_FWU_BC_OTA_VERIFY_STATUS event received - status = " + args.Data[1]);
                    if (currentState == UpdateState.WAITING_FOR_VERIFY_STATUS)
                    {
                        // Zero means verified. Any other status fails the update.
                        if (args.Data[1] == 0) // success
                        {
                            EnterStateAsync(UpdateState.PARTITION_UPDATED);
                        }
                        else
                        {
                            EnterStateAsync(UpdateState.VERIFICATION_FAILED);
                        }
                    }
                    break;
            }
        }

        private bool StartUpdateOfNextPartition()
        {
            FirmwareBuildVector.FirmwareFileInfo firmwareFileInfo;
            int partitionId = 0;

            if (buildVector == null)
            {
                firmwareFileInfo = new FirmwareBuildVector.FirmwareFileInfo { Filename = firmwareFile };
            }
            else if (IsFirmwareUpToDateButDesiredLanguageIsWrong && buildVector.FirmwareFiles.Any(file => file.ContentId == FirmwareBuildVector.ContentID.Primary && file.LanguageId == LanguageCode))
            {
                Trace.WriteLine("CsrOtaFirmwareUpdater.StartUpdateOfNextPartition: Update language pack");
                firmwareFileInfo = buildVector.FirmwareFiles.FirstOrDefault(file => (file.ContentId == FirmwareBuildVector.ContentID.Primary)
                    && file.TargetId == FirmwareBuildVector.TargetID.Internal && file.LanguageId.GetValueOrDefault(0) == LanguageCode
                    && (numberOfPartitionsToUpdate == 0 || !completedPartitions.Contains(file.Partition.GetValueOrDefault(-1))));    // Only return files similar to what was found with the LINQ below.

            }
            else
            {
                Trace.WriteLine("CsrOtaFirmwareUpdater.StartUpdateOfNextPartition: Update firmware");
                // Configuration and Primary files for the internal target are picked in the build
                // vector's order. Language-specific builds are limited to the chosen language
                // code.
                firmwareFileInfo = buildVector.FirmwareFiles.FirstOrDefault(file => (file.ContentId == FirmwareBuildVector.ContentID.Configuration || file.ContentId == FirmwareBuildVector.ContentID.Primary) 
                    && file.TargetId == FirmwareBuildVector.TargetID.Internal && (!buildVector.HasLanguageSpecificFirmwareFiles || file.LanguageId.GetValueOrDefault(0) == LanguageCode)
                    && (numberOfPartitionsToUpdate == 0 || !completedPartitions.Contains(file.Partition.GetValueOrDefault(-1))));
            }

            // Early abort if no firmware file of the correct type was found in the zip. This means that the zip does not contain a valid firmware file.
            if (firmwareFileInfo == null)
            {
                preconditionStatus = PreconditionStatusCode.InvalidFirmwareFileFormat;
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.NotAllowed, true, "Invalid firmware file");
                }

                Cleanup();
                return false;
            }
            
            if (firmwareFileInfo.Partition.HasValue)
            {
                partitionId = firmwareFileInfo.Partition.Value;
                // The partition is marked done before it is actually sent, which is what stops the
                // next call from selecting it again.
                completedPartitions.Add(partitionId);
            }
            firmwareFile = firmwareFileInfo.Filename;

            // Sanity check the FW file.
            if (!File.Exists(firmwareFile))
            {
                preconditionStatus = PreconditionStatusCode.FirmwareFileNotFound;
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.NotAllowed, true, "Firmware file not found");
                }

                Cleanup();
                return false;
            }

            // Cache the data.
            dfuFileData = File.ReadAllBytes(firmwareFile);
            crc = ChecksumCalculator.CalculateCrc(dfuFileData);
            partitionChunksDone = 0;
            // Per-partition chunk count, also rounded up: a 1000-byte file gives (1000 + 51) / 52
            // = 20 chunks, the last carrying 1000 - 19 * 52 = 12 bytes.
            partitionChunksTotal = (dfuFileData.Length + TRANSFER_CHUNK_SIZE - 1) / TRANSFER_CHUNK_SIZE;

            Trace.WriteLine(string.Format("CsrOtaFirmwareUpdater.StartUpdateOfNextPartition: Filename: {0}, size: {1}, partition: {2}, chunks to transfer: {3}, file CRC: {4:X}, preload count: {5}",
                firmwareFile, dfuFileData.Length, firmwareFileInfo.Partition.HasValue ? partitionId.ToString() : "N/A", partitionChunksTotal, crc, preloadCount));

            if (firmwareFileInfo.Partition.HasValue)
            {
                try
                {
                    // Select the partition for land update
                    dongleDevice.SendGnpWritePacket(otaTargetGnpAddress, GNP_FWU_CMD, new byte[] { GNP_FWU_BC_OTA_SELECT_PARTITION, (byte)partitionId });
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.HeadsetProtocolError;
                    if (ProgressChanged != null)
                    {
                        ProgressChanged(0, FirmwareUpdateProgressStatus.DFUToInternalFlashFailed, true, "Unable to select partition");
                    }

                    Cleanup();
                    return false;
                }
            }

            // Start watchdog timer. The flash erase event handler acts only while this state is
            // set, so the state must be assigned before the START command is sent.
            timerFlashErasedEventTimeout.Change(FLASH_ERASED_EVENT_TIMEOUT_MS, Timeout.Infinite);
            currentState = UpdateState.WAITING_FOR_FLASH_ERASE_COMPLETED;

            try
            {
                // Now send the "start OTA" command.
                dongleDevice.SendGnpWritePacket(otaTargetGnpAddress, GNP_FWU_CMD, new byte[] { GNP_FWU_BC_OTA_START });
            }
            catch (Exception)
            {
                preconditionStatus = PreconditionStatusCode.HeadsetProtocolError;
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.DFUToInternalFlashFailed, true, "Device is unable to start an update");
                }

                Cleanup();
                return false;
            }

            // Wait for device to add a FWU session - we need that before we can send file data.
            // We don't technically need to erase flash, but it enables us to monitor a significant portion of the update (about 10%).
            if (ProgressChanged != null)
            {
                // For the first partition this reports 0 percent; for later ones it reports the
                // share of chunks already sent.
                ProgressChanged(PRELOAD_COUNT * chunksDone / chunksTotal, FirmwareUpdateProgressStatus.StartingDFU, false, "Erasing flash");
            }

            return true;
        }

        private void WriteCrcInfoToDevice()
        {
            byte[] signal;

            // CRC packet layout: sub command, CRC as four little-endian bytes, partition chunk
            // count as two little-endian bytes, then preload count as two little-endian bytes.
            // Only the low 16 bits of the chunk count are sent.
            signal = new byte[9];
            signal[0] = GNP_FWU_BC_OTA_WRITE_CRC;
            signal[1] = (byte)crc;
            signal[2] = (byte)(crc >> 8);
            signal[3] = (byte)(crc >> 16);
            signal[4] = (byte)(crc >> 24);
            signal[5] = (byte)partitionChunksTotal;
            signal[6] = (byte)(partitionChunksTotal >> 8);
            signal[7] = (byte)preloadCount;
            signal[8] = (byte)(preloadCount >> 8);

            try
            {
                // Send CRC event packet with number of chunks and preload count
                dongleDevice.SendGnpWritePacket(otaTargetGnpAddress, GNP_FWU_CMD, signal);

                // Transfer starts on another thread so this call returns while EnterState still
                // holds the state lock.
                EnterStateAsync(UpdateState.TRANSFERRING_DFU_FILE);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("FWU_BC_OTA_WRITE_CRC write exception: " + ex.Message);
                if (ProgressChanged != null)
                {
                    ProgressChanged(0, FirmwareUpdateProgressStatus.DFUToInternalFlashFailed, true, "Over-the-air update start failed");
                }

                EnterStateAsync(UpdateState.ERROR);
                return;
            }
        }

        private void TransferNextFileChunk()
        {
            // The last chunk is shorter when the file length is not a multiple of 52; every other
            // chunk is exactly TRANSFER_CHUNK_SIZE bytes.
            var chunkLength = Math.Min(dfuFileData.Length - partitionChunksDone * TRANSFER_CHUNK_SIZE, TRANSFER_CHUNK_SIZE);

            // GNP event packet must be constructed with proper sequencing, space for additional info bytes on the caller side
            var dataToSend = new byte[chunkLength + 5];

            dataToSend[0] = GNP_FWU_BC_OTA_WRITE_BLOCK;
            // The sequence number is the zero-based chunk index within the current partition,
            // split little-endian across two bytes, so the headset sees indexes 0 to 65535.
            dataToSend[1] = (byte)(partitionChunksDone % 256); // Write block sequence number low byte
            dataToSend[2] = (byte)(partitionChunksDone / 256); // Write block sequence number high byte
            dataToSend[3] = (byte)chunkLength;      // Write block length
            dataToSend[4] = 0x00; // reserved

            Array.Copy(dfuFileData, partitionChunksDone * TRANSFER_CHUNK_SIZE, dataToSend, 5, chunkLength);

            dongleDevice.SendGnpEventPacket(otaTargetGnpAddress, GNP_FWU_CMD, dataToSend);
            // Both counters advance only after the send returns; if the send throws, the failed
            // chunk is not counted and the caller moves to ERROR.
            partitionChunksDone++;
            chunksDone++;
        }

        private void OnDongleDetached(object sender, System.EventArgs eventArgs)
        {
            Trace.WriteLine("CsrOtaFirmwareUpdater: Dongle detached");
            if (currentState != UpdateState.IDLE)
            {
                EnterStateAsync(UpdateState.DONGLE_DISCONNECTED);
            }
        }

        private void Cleanup()
        {
            // Cleanup can run from several threads (timers, events, StartUpdate); the lock and
            // null checks make repeated calls harmless.
            lock (cleanupLock)
            {
                try
                {
                    // Timers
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

                    // Events
                    if (dongleDevice != null)
                    {
                        dongleDevice.DeviceRemoved -= OnDongleDetached;
                        dongleDevice.GnpEventDataReceived -= OnGnpEventDataReceived;
                        dongleDevice = null;
                    }

                    dfuFileData = null;
                    // csrDfuApi is dereferenced without a null check, so a second Cleanup throws
                    // here. The outer catch swallows that, and the temp folder is not removed.
                    csrDfuApi.Dispose();
                    csrDfuApi = null;
                    firmwareFile = null;

                    if(unzipTempFolder != null)
                    {
                        if (Directory.Exists(unzipTempFolder))
                        {
                            try
                            {
                                // Failure to delete the temp folder is ignored.
                                FileUtilities.DeleteFolder(unzipTempFolder);
                            }
                            catch { }
                        }
                        unzipTempFolder = null;
                    }
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        internal CsrOtaFirmwareUpdater(IDevice dongleDevice, string firmwareFile, IOtaDevice otaDevice)
        {
            if (dongleDevice == null)
            {
                throw new ArgumentNullException("dongleDevice");
            }
            if (firmwareFile == null)
            {
                throw new ArgumentNullException("firmwareFile");
            }

            this.dongleDevice = dongleDevice;
            this.firmwareFile = firmwareFile;
            this.otaDevice = otaDevice;
            // otaDevice is dereferenced without the null check given to the other arguments.
            this.fwUpdateModePid = otaDevice.FirmwareUpdateModeProductId;
            // Every GNP request and command in this class goes to address 4.
            this.otaTargetGnpAddress = 4;

            // Register for dongle disconnection.
            dongleDevice.DeviceRemoved += OnDongleDetached;
            dongleDevice.GnpEventDataReceived += OnGnpEventDataReceived;


            Initialize();
        }

        private delegate void StateTransitionDelegate(UpdateState newState);

        private enum UpdateState
        {
            IDLE = 0,
            WAITING_FOR_FLASH_ERASE_COMPLETED = 1,
            WRITE_CRC_INFO_TO_DEVICE = 2,
            TRANSFERRING_DFU_FILE = 3,
            WAITING_FOR_VERIFY_STATUS = 4,
            WAITING_FOR_PRELOAD_EVENT = 5,
            VERIFICATION_FAILED = 6,
            PARTITION_UPDATED = 7,
            TRANSFER_COMPLETED = 8,
            HEADSET_DISCONNECTED = 9,
            DONGLE_DISCONNECTED = 10,
            ERROR = 11,
        }
    }
}
