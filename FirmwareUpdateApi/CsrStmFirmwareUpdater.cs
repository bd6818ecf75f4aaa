/*
 * Updates the firmware of a base and its headset over USB. It can flash up to five targets: the
 * headset Bluecore, the base Bluecore, the base STM processor, and the graphics and language pack
 * images. Initialize loads the build vector from the firmware file and, when a device object is
 * given, compares each file version with the device to decide which targets need flashing.
 * StartUpdate asks pending targets into DFU mode one at a time, and a one-shot timer polls the bus
 * until every needed DFU device is known. UpdateNextTarget then flashes one target per call, with
 * the CSR and STM library callbacks chaining to the next. On completion a USB scanner waits for
 * the device in normal mode to send the completion command, and Cleanup releases timers, scanner
 * and temp files on failure and at the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using UsbDeviceInfo;
using GnProtocol;
using FwBuildVectorReader;
using System.Linq;
using System.Threading;
using DfuEngineWrapper;
using StDfuWrapper;
using UsbDeviceScanner;
using UsbDeviceScannerInterface;
using UsbHidDevice;
using UsbHidDeviceInterface;
using GnProtocolOverUsbHid;

namespace FirmwareUpdateApi
{
    /// <summary>
    /// State in the fields is shared between StartUpdate on the caller's thread, the two timer
    /// callbacks and the DFU library callbacks. The update runs as a chain of these callbacks
    /// rather than inside one method, so the order in which fields are set before each library call
    /// matters.
    /// </summary>
    public class CsrStmFirmwareUpdater : IFirmwareUpdater, IDisposable
    {
        const int USB_VENDOR_ID = Constants.CSR_VENDOR_ID;
        /// <summary>
        /// Product IDs under the same vendor ID that the headset, base Bluecore and base STM32
        /// report in DFU mode. StartUpdate and the detection timer look for them on the bus, and
        /// the STM one is also passed to the ST library when flashing.
        /// </summary>
        const int APACHE_HEADSET_DFU_USB_PRODUCT_ID = 0x1000;
        const int APACHE_BASE_BC_DFU_USB_PRODUCT_ID = 0x1001;
        const int APACHE_BASE_STM32_DFU_USB_PRODUCT_ID = 0x1002;
        /// <summary>
        /// Product IDs that OnFenlarioUsbHidDeviceAdded accepts as the device back in normal mode
        /// after the update.
        /// </summary>
        const int NORMAL_MODE_USB_PRODUCT_ID_1 = 0x1003;
        const int NORMAL_MODE_USB_PRODUCT_ID_2 = 0x1004;
        const int NORMAL_MODE_USB_PRODUCT_ID_3 = 0x1005;
        /// <summary>
        /// GNP command byte used both for the DFU-mode requests sent with SendGnpReadPacket and for
        /// the final Put packet sent after the update.
        /// </summary>
        const byte FIRMWARE_UPDATE_COMMAND = 0x0F;
        /// <summary>
        /// Delay before the target after the headset is started, counted from the moment the
        /// headset's manifest step completes.
        /// </summary>
        const int UPDATE_NEXT_TARGET_TIMER_INTERVAL = 8000; // [ms]

        /// <summary>
        /// Step of the CSR DFU sequence whose completion OnCsrDfuCompleted is waiting for. The
        /// order is reconfigure, then download, then manifest, then back to Idle.
        /// </summary>
        enum CsrDfuState
        {
            Idle,
            StartReconfigure,
            StartDownload,
            StartManifest
        }

        /// <summary>
        /// Overall phase. EnterState records it, UpdateNextTarget reads it to split the STM update
        /// into two parts, and OnCsrDfuCompleted reads it to tell the headset from the base
        /// Bluecore. Only COMPLETED and ERROR trigger actions on entry.
        /// </summary>
        enum MainState
        {
            IDLE,
            STARTED,
            UPDATING_BASE_BLUECORE,
            UPDATING_BASE_ARM_INTERNAL_FLASH,
            /// <summary>
            /// Marks that the GppBootLoader image has been flashed and the Gpp image is still due.
            /// UpdateNextTarget checks for this state on its next call.
            /// </summary>
            UPDATING_BASE_ARM_EXTERNAL_FLASH,
            UPDATING_BASE_LANGPACK,
            UPDATING_BASE_GRAPHICS,
            UPDATING_HEADSET,
            COMPLETED,
            ERROR
        }

        /// <summary>
        /// Null when the instance is built through the IRecoverableDevice constructor, and set to
        /// null again by Cleanup. Initialize and the PreconditionStatus getter read versions only
        /// when it is not null.
        /// </summary>
        IDevice device;
        /// <summary>
        /// Invoked once from the detection timer when the base Bluecore DFU device is found.
        /// Whenever it is set, the base Bluecore is also put on the update list.
        /// </summary>
        readonly Action dfuModeAction;
        string firmwareFile;
        /// <summary>
        /// Folder the build vector is unpacked into. Cleanup deletes the whole folder.
        /// </summary>
        string unzipTempFolder;
        string currentTargetName;
        /// <summary>
        /// Filled in by the detection timer as each DFU device is found. AreAllDfuDevicesPresent
        /// waits until every needed one is non-null, and UpdateNextTarget opens the devices with
        /// them.
        /// </summary>
        private string headsetDfuDeviceName;
        private string baseBluecoreDfuDeviceName;
        private string baseStmDfuDevicePath;
        /// <summary>
        /// Result of Initialize, later changed by StartUpdate and by the PreconditionStatus getter.
        /// StartUpdate only goes on when it is PreconditionOk, or HeadsetDeviceTypeUnknown with
        /// AllowNoDockedHeadset set.
        /// </summary>
        private PreconditionStatusCode preconditionStatus;
        FirmwareBuildVector buildVector;
        bool isFirmwareUpToDate;
        /// <summary>
        /// One flag per target still to flash. UpdateNextTarget clears each flag as it starts that
        /// target, and GetNumberOfUpdateTargets counts the set flags to compute progress.
        /// </summary>
        bool updateHeadsetBluecore;
        bool updateBaseBluecore;
        bool updateBaseStm;
        bool updateGraphics;
        bool updateLanguagePack;
        /// <summary>
        /// Set once a target has been asked into DFU mode or was found already in it. The detection
        /// timer only looks for a target's DFU device while its flag is set.
        /// </summary>
        bool headsetIsInDfuMode;
        bool baseStmIsInDfuMode;
        bool baseBluecoreInDfuMode;
        /// <summary>
        /// Guards OnDeviceAttachedAfterUpdate. It is set on entering COMPLETED and cleared only
        /// after the completion command succeeds.
        /// </summary>
        bool sendFirmwareUpdateCompletedCmd;
        /// <summary>
        /// Set when a target was added only so that it passes through DFU mode. The CSR targets
        /// then go from reconfigure straight to manifest, and AreAllDfuDevicesPresent drops the STM
        /// flags before any flashing.
        /// </summary>
        bool skipHeadsetDownloadPhase;
        bool skipBaseBluecoreDownloadPhase;
        bool skipStmDownloadPhase;
        bool headsetMustBeRemovedBeforeRecovery;
        /// <summary>
        /// USB product ID of the device in firmware-update mode. The build vector must list it as
        /// supported, or Initialize fails.
        /// </summary>
        int fwUpdateModePid;
        /// <summary>
        /// Number of targets when flashing began. Together with the count still left, it sets the
        /// overall progress step; for example, 4 targets give steps of 25.
        /// </summary>
        int totalDownloads;
        /// <summary>
        /// Percent already reached before the current target. Per-target progress adds percent /
        /// totalDownloads to it.
        /// </summary>
        int overallProgress;
        /// <summary>
        /// Detection ticks that found nothing for the awaited target. It is reset each time another
        /// target is asked into DFU mode, and ten misses end the update.
        /// </summary>
        int dfuDeviceDetectionRetryCount;
        /// <summary>
        /// Together with lastOperation, holds the last CSR progress value that passed the throttle
        /// in OnCsrDfuProgress.
        /// </summary>
        int lastProgressPercent;
        /// <summary>
        /// Language pack region read from the device, or -1 when it was never read. Any other value
        /// that differs from LanguagePackRegion forces the language pack update.
        /// </summary>
        int currentRegionCode;
        DfuOperation lastOperation;
        Version baseProcessorFirmwareVersion;
        Version headsetFirmwareVersion;
        Version secondaryBaseProcessorFirmwareVersion;
        Version currentLanguagePackVersion;
        Version currentGraphicsVersion;
        DfuApi csrDfuApi;
        StDfuApi stDfuApi;
        MainState mainState;
        CsrDfuState currentCsrDfuState;
        /// <summary>
        /// One-shot timers. Both are created with no due time and armed with Change, so each tick
        /// happens only when something rearms it.
        /// </summary>
        Timer dfuDeviceDetectionTimer;
        Timer timerUpdateNextTarget;
        StateTransitionDelegate stateTransitionHandler;
        IUsbDeviceScanner deviceScanner;

        // Public API

        internal CsrStmFirmwareUpdater(IDevice device, string firmwareFile) : this(device, firmwareFile, null)
        {
        }

        /// <summary>
        /// Recovery constructor. It keeps only the product ID from the device and leaves the device
        /// field null, so no versions are read and StartUpdate adds targets only for components
        /// already found in DFU mode on the bus.
        /// </summary>
        internal CsrStmFirmwareUpdater(IRecoverableDevice device, string firmwareFile)
        {
            if (device == null)
            {
                throw new ArgumentNullException("device");
            }

            if (firmwareFile == null)
            {
                throw new ArgumentNullException("firmwareFile");
            }

            this.firmwareFile = firmwareFile;
            this.fwUpdateModePid = device.FirmwareUpdateModeProductId;

            Initialize();
        }

        /// <summary>
        /// Main constructor. A non-null dfuModeAction puts the base Bluecore on the update list and
        /// is called once that target's DFU device is found.
        /// </summary>
        internal CsrStmFirmwareUpdater(IDevice device, string firmwareFile, Action dfuModeAction)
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
            this.dfuModeAction = dfuModeAction;

            Initialize();
        }

        /// <summary>
        /// Raised from the caller's thread, from timer threads and from DFU library callbacks. The
        /// third argument is true on failure and end reports and false on ongoing progress.
        /// </summary>
        public event FirmwareUpdateProgressHandler ProgressChanged;

        /// <summary>
        /// Gets what the Precondition Status is for this firmware update.
        /// </summary>
        public PreconditionStatusCode PreconditionStatus
        {
            get
            {
                // Reading this property can change the stored status. With
                // SkipSubtargetUpdateIfUpToDate false, an up-to-date result becomes
                // PreconditionOk, because StartUpdate then flags every target anyway.
                if (preconditionStatus == PreconditionStatusCode.FirmwareUpToDate && !SkipSubtargetUpdateIfUpToDate)
                {
                    preconditionStatus = PreconditionStatusCode.PreconditionOk;
                }

                if (device != null)
                {
                    if (preconditionStatus == PreconditionStatusCode.PreconditionOk ||
                        preconditionStatus == PreconditionStatusCode.HeadsetDeviceTypeUnknown)
                    {
                        try
                        {
                            // Probes the headset version only to see whether a headset answers;
                            // the version is not stored. Success clears HeadsetDeviceTypeUnknown,
                            // and any failure sets it, even over PreconditionOk.
                            device.GetFirmwareVersion(10);
                            if (preconditionStatus == PreconditionStatusCode.HeadsetDeviceTypeUnknown)
                            {
                                preconditionStatus = PreconditionStatusCode.PreconditionOk;
                            }
                        }
                        catch (Exception)
                        {
                            preconditionStatus = PreconditionStatusCode.HeadsetDeviceTypeUnknown;
                        }
                    }

                    // Reached only with SkipSubtargetUpdateIfUpToDate set, since otherwise
                    // up-to-date was already turned into PreconditionOk above. A region read from
                    // the device (not -1) that differs from the requested one makes the language
                    // pack due.
                    if (preconditionStatus == PreconditionStatusCode.FirmwareUpToDate &&
                        currentRegionCode != -1 && currentRegionCode != LanguagePackRegion)
                    {
                        preconditionStatus = PreconditionStatusCode.PreconditionOk;
                        this.updateLanguagePack = true;
                    }
                }

                return preconditionStatus;
            }
        }

        /// <summary>
        /// Gets the firmware version of the firmware file.
        /// </summary>
        public Version FirmwareFileVersion { get; private set; }

        /// <summary>
        /// Gets the firmware version of the device.
        /// Returns NULL if the device version info was not yet read from the device. This can for example
        /// happen if the USB PID of the device wasn't initially supported by the firmware file.
        /// </summary>
        public Version DeviceFirmwareVersion
        {
            // Null until Initialize reads it from a device object. An instance built by the
            // recovery constructor never sets it.
            get { return baseProcessorFirmwareVersion; }
        }

        /// <summary>
        /// Not used. This value is ignored.
        /// </summary>
        public int LanguageCode { get; set; }

        /// <summary>
        /// Gets or sets the language pack region. Default value is 1.
        /// </summary>
        public int LanguagePackRegion { get; set; }

        /// <summary>
        /// Not used for Apache's firmware file. This value is ignored.
        /// </summary>
        public int TunePackRegion { get; set; }

        /// <summary>
        /// Gets the build vector info.
        /// </summary>
        public FirmwareBuildVector BuildVectorInfo
        {
            get { return buildVector; }
        }

        /// <summary>
        /// Indicates whether the device already has the newest firmware version.
        /// </summary>
        public bool IsFirmwareUpToDate
        {
            get { return isFirmwareUpToDate; }
        }

        /// <summary>
        /// Gets or sets whether sub-targets shall be updated no matter if they are up-to-date or not,
        /// i.e. irrespective of whether the firmware file has same version as currently on the device.
        /// Default is NOT to include sub targets that are up to date.
        /// </summary>
        public bool SkipSubtargetUpdateIfUpToDate { get; set; }

        public bool CreateLogFile { get; set; }

        /// <summary>
        /// Always true.
        /// </summary>
        public bool IsCustomDriverRequired
        {
            get { return true; }
        }

        /// <summary>
        /// Always false.
        /// </summary>
        public bool IsAdminRightsRequiredForDriverInstallation
        {
            get { return false; }
        }

        /// <summary>
        /// Gets or sets whether the update may start when no headset is detected.
        /// </summary>
        public bool AllowNoDockedHeadset { get; set; }

        /// <summary>
        /// A non-docked headset must be removed from its charger cradle before
        /// the recovery process can continue (can only happen for a headset).
        /// This property will return false until such a condition is detected.
        /// </summary>
        public bool HeadsetMustBeUndockedBeforeRecovery { get { return headsetMustBeRemovedBeforeRecovery; } }

        /// <summary>
        /// Returns the error code reported by the underlying DFU library.
        /// </summary>
        public int LibraryErrorCode { get; private set; }

        /// <summary>
        /// Starts a firmware update operation. Registers a handler for receiving progress change events.
        /// Failures are reported asynchronously via the progress change event.
        /// A device needs to support the Firmware Update feature in order to successfully perform this operation.
        /// </summary>
        /// <returns></returns>
        public bool StartUpdate()
        {
            // Cleared here and set again below when a device object is present and the headset is
            // not already in DFU mode.
            headsetMustBeRemovedBeforeRecovery = false;

            // An instance is single-use: once StartUpdate has left IDLE, the timers and DFU APIs
            // have been created or disposed, so a new instance is needed. An update that is still
            // running is left to go on.
            if (mainState != MainState.IDLE)
            {
                preconditionStatus = PreconditionStatusCode.UpdateInstanceReusedWithoutNew;
                if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.Starting, true,
                                                            "New instance required to start firmware update again");
                return false;
            }

            // Without SkipSubtargetUpdateIfUpToDate every target is flagged, whatever Initialize
            // found. With it set, the flags from the version comparisons stand.
            if (device != null && !SkipSubtargetUpdateIfUpToDate)
            {
                updateBaseBluecore = true;
                updateBaseStm = true;
                updateGraphics = true;
                updateLanguagePack = true;
                updateHeadsetBluecore = true;
                isFirmwareUpToDate = false;
            }

            // Covers a LanguagePackRegion changed after Initialize read the device's region.
            if (currentRegionCode != -1 && currentRegionCode != LanguagePackRegion)
            {
                updateLanguagePack = true;
            }

            if (dfuModeAction != null)
            {
                updateBaseBluecore = true;
            }

            // The requested region must exist in the file even when the language pack is not being
            // updated. A file without a RegionId counts as region 0. Without a loaded file the
            // precondition status already tells why the update cannot start.
            if (buildVector != null && !buildVector.FirmwareFiles.Any(
                file =>
                file.ContentId == FirmwareBuildVector.ContentID.LanguagePack &&
                (file.RegionId.GetValueOrDefault(0) == LanguagePackRegion)))
            {
                preconditionStatus = PreconditionStatusCode.LanguagePackRegionDoesNotExist;
            }

            // The field is checked, not the PreconditionStatus property, so the getter's
            // adjustments count only if it was read before this call. It goes on with
            // PreconditionOk, or with HeadsetDeviceTypeUnknown when AllowNoDockedHeadset is set.
            // Anything else ends the attempt with a message and a cleanup.
            if (!(preconditionStatus == PreconditionStatusCode.HeadsetDeviceTypeUnknown && AllowNoDockedHeadset) &&
                preconditionStatus != PreconditionStatusCode.PreconditionOk)
            {
                if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.Starting, true,
                                                             preconditionStatus ==
                                                             PreconditionStatusCode.FirmwareUpToDate
                                                                 ? "Firmware is already up-to-date"
                                                                 : "Preconditions are not fulfilled");

                Cleanup();
                return false;
            }

            // Components already enumerating with a DFU product ID are forced onto the list and
            // treated as already switched, so no DFU request is sent to them.
            if (UsbUtilities.IsUsbDevicePresent(USB_VENDOR_ID, APACHE_HEADSET_DFU_USB_PRODUCT_ID))
            {
                headsetIsInDfuMode = true;
                updateHeadsetBluecore = true;
                isFirmwareUpToDate = false;
            }
            else
            {
                // With no device object and no headset in DFU mode, the headset cannot be reached,
                // so it is dropped from the list.
                if (device == null)
                {
                    updateHeadsetBluecore = false;
                }
            }

            // An STM in DFU mode brings graphics and the language pack with it, since all three
            // are flashed through the same STM DFU device.
            if (UsbUtilities.IsUsbDevicePresent(USB_VENDOR_ID, APACHE_BASE_STM32_DFU_USB_PRODUCT_ID))
            {
                baseStmIsInDfuMode = true;
                updateBaseStm = true;
                updateGraphics = true;
                updateLanguagePack = true;
                isFirmwareUpToDate = false;
            }

            if (UsbUtilities.IsUsbDevicePresent(USB_VENDOR_ID, APACHE_BASE_BC_DFU_USB_PRODUCT_ID))
            {
                baseBluecoreInDfuMode = true;
                updateBaseBluecore = true;
                isFirmwareUpToDate = false;
            }

            // Links the headset and the base. Any base target also sends the headset through DFU
            // mode without a download, and a headset-only update sends the base Bluecore and STM
            // through DFU mode without downloads. For example, if only the language pack differs,
            // the list becomes headset plus language pack, with the headset download skipped.
            if (device != null)
            {
                if (!updateHeadsetBluecore)
                {
                    if (updateBaseBluecore || updateBaseStm || updateGraphics || updateLanguagePack)
                    {
                        updateHeadsetBluecore = true;
                        skipHeadsetDownloadPhase = true;
                        isFirmwareUpToDate = false;
                    }
                }

                if (updateHeadsetBluecore && !updateBaseBluecore && !updateBaseStm && !updateGraphics &&
                    !updateLanguagePack)
                {
                    updateBaseBluecore = true;
                    updateBaseStm = true;
                    skipStmDownloadPhase = true;
                    skipBaseBluecoreDownloadPhase = true;
                    isFirmwareUpToDate = false;
                }
            }

            // With no target flagged, the status becomes up to date, but the method still
            // continues into STARTED.
            if (GetNumberOfUpdateTargets() == 0)
            {
                isFirmwareUpToDate = true;
                preconditionStatus = PreconditionStatusCode.FirmwareUpToDate;
            }

            mainState = MainState.STARTED;

            // The DFU APIs and timers exist only from here on. Each library reports through the
            // callbacks registered here, and those callbacks drive the rest of the update.
            csrDfuApi = new DfuApi();
            csrDfuApi.SetStartedDelegate(OnCsrDfuStarted);
            csrDfuApi.SetProgressDelegate(OnCsrDfuProgress);
            csrDfuApi.SetCompletedDelegate(OnCsrDfuCompleted);

            stDfuApi = new StDfuApi();
            stDfuApi.SetProgressHandler(OnSTM32Progress);

            dfuDeviceDetectionTimer = new Timer(DfuDeviceDetectionTimerTick);
            timerUpdateNextTarget = new Timer(UpdateNextTargetTimerTick);

            // With a component already in DFU mode, no permission query or DFU request is made
            // here. Detection starts after 5 seconds, and the timer tick may ask the remaining
            // targets into DFU mode as their devices are found.
            if (headsetIsInDfuMode || baseStmIsInDfuMode || baseBluecoreInDfuMode)
            {
                if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.RecoveryUpdateStarted, false, "Recovery update started");
                dfuDeviceDetectionTimer.Change(5000, Timeout.Infinite);
            }
            else
            {
                if (device != null)
                {
                    // Check if the device supports firmware update.
                    try
                    {
                        // Asks whether a firmware update is permitted. A reply whose third byte is
                        // non-zero counts as a refusal, and a failed exchange is reported with the
                        // exception's message. Either way the instance is cleaned up and the start
                        // fails.
                        var packet = device.SendGnpReadPacket(1, FIRMWARE_UPDATE_COMMAND,
                                                              new byte[] { 0x10, 0xFF });
                        if (packet[2] != 0)
                        {
                            if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.Error, true,
                                                                         "Firmware update permission denied");
                            Cleanup();
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.Error, true, ex.Message);
                        Cleanup();
                        return false;
                    }

                    // Stays set until OnCsrDfuCompleted sees the headset download start.
                    if (!headsetIsInDfuMode)
                    {
                        this.headsetMustBeRemovedBeforeRecovery = true;
                    }

                    // Only the first pending target is asked into DFU mode here. The detection
                    // timer asks for the next one after each DFU device appears. A false return
                    // means an error has already been reported and cleaned up.
                    if (!SwitchNextTargetToDfuMode())
                    {
                        return false;
                    }

                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.RecoveryUpdateStarted, false, "Update started");

                    // First detection tick after 5 seconds. The timer is one-shot, and each tick
                    // rearms it while devices are still missing.
                    dfuDeviceDetectionTimer.Change(5000, Timeout.Infinite);
                }
            }

            return true;
        }

        // Private methods

        void Initialize()
        {
            // Sets the defaults that every constructor relies on. The scanner is created now but
            // only subscribed and started on COMPLETED.
            stateTransitionHandler = EnterState;
            mainState = MainState.IDLE;
            currentCsrDfuState = CsrDfuState.Idle;

            // -1 marks the region as not read, which turns off the region-mismatch checks in
            // StartUpdate and the PreconditionStatus getter.
            currentRegionCode = -1;
            LanguagePackRegion = 1; // Set appropriate default value

            deviceScanner = new UsbDeviceScanner.UsbDeviceScanner();

            // Each failure below records its reason in preconditionStatus, cleans up and returns,
            // leaving StartUpdate to refuse with that status.
            if (!File.Exists(firmwareFile))
            {
                preconditionStatus = PreconditionStatusCode.FirmwareFileDoesNotExist;
                Cleanup();
                return;
            }

            // The build vector is unpacked into a fixed folder under the user's temp path, and
            // Cleanup later deletes that whole folder.
            unzipTempFolder = Path.Combine(Path.GetTempPath(), "FenlarioTempFiles");
            try
            {
                buildVector = BuildVectorReader.Load(firmwareFile, unzipTempFolder);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("BuildVectorReader.Load exception: " + ex.Message);
                preconditionStatus = PreconditionStatusCode.FirmwareFileInvalid;
                Cleanup();
                return;
            }
            FirmwareFileVersion = buildVector.MainVersion;

            isFirmwareUpToDate = false;

            if (dfuModeAction != null)
            {
                updateBaseBluecore = true;
            }

            // Version checks run only with a device object. For each target, the matching file is
            // looked up in the build vector by content, target and subtarget IDs. A missing file
            // makes the firmware file invalid, and any version that differs, higher or lower,
            // flags the target.
            if (device != null)
            {
                try
                {
                    // A throw while reading the product ID is taken to mean the device lacks the
                    // firmware update feature.
                    this.fwUpdateModePid = device.FirmwareUpdateModeProductId;
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.HeadsetDoesntSupportFwuFeature;
                    Cleanup();
                    return;
                }

                if (!buildVector.IsUsbPidSupported(fwUpdateModePid))
                {
                    preconditionStatus = PreconditionStatusCode.UsbPidNotSupportedInFirmwareFile;
                    Cleanup();
                    return;
                }

                //BASE BLUECORE
                try
                {
                    // The device's main firmware version is compared with the Bluecore file of the
                    // Flipper target.
                    this.baseProcessorFirmwareVersion = device.FirmwareVersion;
                    var bluecoreFile = buildVector.FirmwareFiles.FirstOrDefault(file =>
                                    file.ContentId == FirmwareBuildVector.ContentID.Firmware &&
                                    file.TargetId == FirmwareBuildVector.TargetID.Flipper &&
                                    file.SubtargetId == FirmwareBuildVector.SubtargetID.Bluecore);
                    if (bluecoreFile == null)
                    {
                        preconditionStatus = PreconditionStatusCode.FirmwareFileInvalid;
                        Cleanup();
                        return;
                    }

                    if (bluecoreFile.Version.CompareTo(this.baseProcessorFirmwareVersion) != 0)
                    {
                        updateBaseBluecore = true;
                    }
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.ReadingFirmwareVersionFromResourceFileFailed;
                    Cleanup();
                    return;
                }

                //BASE GRAPHICS
                try
                {
                    // Graphics, language pack and region are all read with argument 1. A failure
                    // in any of these reads or lookups is reported as a graphics reading failure.
                    this.currentGraphicsVersion = device.GetGraphicsFirmwareVersion(1);
                    var graphicsFile = buildVector.FirmwareFiles.FirstOrDefault(file =>
                                    file.ContentId == FirmwareBuildVector.ContentID.Graphics &&
                                    file.TargetId == FirmwareBuildVector.TargetID.Flipper &&
                                    file.SubtargetId == FirmwareBuildVector.SubtargetID.Gpp);
                    if (graphicsFile != null)
                    {
                        if (graphicsFile.Version.CompareTo(this.currentGraphicsVersion) != 0)
                        {
                            updateGraphics = true;
                        }
                    }
                    else
                    {
                        preconditionStatus = PreconditionStatusCode.FirmwareFileInvalid;
                        Cleanup();
                        return;
                    }

                    //GRAPHICS LANGUAGE
                    this.currentLanguagePackVersion = device.GetLanguagePackFirmwareVersion(1);
                    this.currentRegionCode = device.GetLanguagePackRegion(1);
                    // The language pack file must match the requested region, and a file without
                    // RegionId counts as region 0. For example, LanguagePackRegion 1 with files
                    // only for regions 0 and 2 fails here with LanguagePackRegionDoesNotExist. A
                    // region change alone, with equal versions, also flags the update.
                    graphicsFile = buildVector.FirmwareFiles.FirstOrDefault(file =>
                                    file.ContentId == FirmwareBuildVector.ContentID.LanguagePack &&
                                    file.TargetId == FirmwareBuildVector.TargetID.Flipper &&
                                    file.SubtargetId == FirmwareBuildVector.SubtargetID.Gpp &&
                                    (file.RegionId.GetValueOrDefault(0) == LanguagePackRegion));
                    if (graphicsFile != null)
                    {
                        if (graphicsFile.Version.CompareTo(this.currentLanguagePackVersion) != 0 || this.currentRegionCode != LanguagePackRegion)
                        {
                            updateLanguagePack = true;
                        }
                    }
                    else
                    {
                        preconditionStatus = PreconditionStatusCode.LanguagePackRegionDoesNotExist;
                        Cleanup();
                        return;
                    }
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.ReadingGraphicsVersionFromResourceFileFailed;
                    Cleanup();
                    return;
                }

                //BASE STM
                try
                {
                    // The STM version is read with argument 2 and compared with the Flipper Gpp
                    // firmware file. A failed read here reuses the graphics failure code.
                    this.secondaryBaseProcessorFirmwareVersion = device.GetFirmwareVersion(2);
                    var stmFile = buildVector.FirmwareFiles.FirstOrDefault(file =>
                                    file.ContentId == FirmwareBuildVector.ContentID.Firmware &&
                                    file.TargetId == FirmwareBuildVector.TargetID.Flipper &&
                                    file.SubtargetId == FirmwareBuildVector.SubtargetID.Gpp);
                    if (stmFile != null)
                    {
                        if (stmFile.Version.CompareTo(this.secondaryBaseProcessorFirmwareVersion) != 0)
                        {
                            updateBaseStm = true;
                        }
                    }
                    else
                    {
                        preconditionStatus = PreconditionStatusCode.FirmwareFileInvalid;
                        Cleanup();
                        return;
                    }
                }
                catch (Exception)
                {
                    preconditionStatus = PreconditionStatusCode.ReadingGraphicsVersionFromResourceFileFailed;
                    Cleanup();
                    return;
                }

                //HEADSET BLUECORE
                try
                {
                    // The headset version is read with argument 10. If anything in this block
                    // throws, the headset is treated as absent: the status becomes
                    // HeadsetDeviceTypeUnknown, but unlike the other targets, initialization goes
                    // on.
                    this.headsetFirmwareVersion = device.GetFirmwareVersion(10);
                    var headsetBluecoreFile = buildVector.FirmwareFiles.FirstOrDefault(file =>
                                        file.ContentId == FirmwareBuildVector.ContentID.Firmware &&
                                        file.TargetId == FirmwareBuildVector.TargetID.Headset);
                    if (headsetBluecoreFile != null)
                    {
                        if (headsetBluecoreFile.Version.CompareTo(this.headsetFirmwareVersion) != 0)
                        {
                            updateHeadsetBluecore = true;
                        }
                    }
                    else
                    {
                        preconditionStatus = PreconditionStatusCode.FirmwareFileInvalid;
                        Cleanup();
                        return;
                    }
                }
                catch (Exception)
                {
                    this.headsetFirmwareVersion = null;
                    preconditionStatus = PreconditionStatusCode.HeadsetDeviceTypeUnknown;
                }
                // Nothing differs, so isFirmwareUpToDate feeds the final status below.
                if (GetNumberOfUpdateTargets() == 0)
                {
                    isFirmwareUpToDate = true;
                }
            }

            // Also reached by the recovery constructor, which skips the device branch, so its
            // product ID is checked here.
            if (!buildVector.IsUsbPidSupported(fwUpdateModePid))
            {
                preconditionStatus = PreconditionStatusCode.UsbPidNotSupportedInFirmwareFile;
                Cleanup();
                return;
            }
            // Up to date only when no target was flagged. This line overwrites a
            // HeadsetDeviceTypeUnknown set by the headset block, and the PreconditionStatus getter
            // probes the headset again when read.
            preconditionStatus = isFirmwareUpToDate ? PreconditionStatusCode.FirmwareUpToDate : PreconditionStatusCode.PreconditionOk;
        }

        /// <summary>
        /// Sends a DFU-mode request to the first target, in the order headset, base STM (which also
        /// serves graphics and language pack), base Bluecore, that still needs an update and has
        /// not been switched. At most one request goes out per call, and the method returns true
        /// without a request when every needed target is switched. A refusal or a failed exchange
        /// reports an error, cleans up and returns false.
        /// </summary>
        bool SwitchNextTargetToDfuMode()
        {
            // Gives the newly requested target a fresh detection budget of ten ticks.
            dfuDeviceDetectionRetryCount = 0;

            if (updateHeadsetBluecore && !headsetIsInDfuMode)
            {
                try
                {
                    // Each target has its own second data byte in the request. The reply is
                    // checked the same way as the permission query in StartUpdate.
                    var packet = device.SendGnpReadPacket(1, FIRMWARE_UPDATE_COMMAND, new byte[] { 0x10, 0x0A});
                    if (packet[2] != 0)
                    {
                        if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.Error, true,
                                                                        "Headset firmware update permission denied");
                        Cleanup();
                        return false;
                    }
                    headsetIsInDfuMode = true;
                }
                catch (Exception)
                {
                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.Error, true,
                                                                    "Headset firmware update permission failed");
                    Cleanup();
                    return false;
                }
            }
            else if ((updateBaseStm || updateLanguagePack || updateGraphics) && !baseStmIsInDfuMode)
            {
                try
                {
                    var packet = device.SendGnpReadPacket(1, FIRMWARE_UPDATE_COMMAND, new byte[] { 0x10, 0x02});
                    if (packet[2] != 0)
                    {
                        if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.Error, true,
                                                                        "Base STM firmware update permission denied");
                        Cleanup();
                        return false;
                    }
                    baseStmIsInDfuMode = true;
                }
                catch (Exception)
                {
                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.Error, true,
                                                                    "Base STM firmware update permission failed");
                    Cleanup();
                    return false;
                }
            }
            else if (updateBaseBluecore && !baseBluecoreInDfuMode)
            {
                try
                {
                    var packet = device.SendGnpReadPacket(1, FIRMWARE_UPDATE_COMMAND, new byte[] { 0x10, 0x01});
                    if (packet[2] != 0)
                    {
                        if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.Error, true,
                                                                    "Base Bluecore firmware update permission denied");
                        Cleanup();
                        return false;
                    }
                    baseBluecoreInDfuMode = true;
                }
                catch (Exception)
                {
                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.Error, true,
                                                                    "Base Bluecore firmware update permission failed");
                    Cleanup();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Starts flashing the first pending target in the fixed order headset, graphics, language
        /// pack, base STM, base Bluecore, and clears its flag once started. It enters COMPLETED
        /// when nothing is left. It runs first from the detection timer and afterwards from
        /// completion callbacks, starting at most one target per call. Any start failure reports
        /// and cleans up.
        /// </summary>
        void UpdateNextTarget()
        {
            // Counted before the chosen flag is cleared, so the progress below is the share
            // finished before this target. For example, with totalDownloads 4, the first call
            // counts 4 and gives 0%, and the next counts 3 and gives 25%.
            int numberOfUpdateTargets = GetNumberOfUpdateTargets();
            if (updateHeadsetBluecore)
            {
                EnterState(MainState.UPDATING_HEADSET);
                currentTargetName = "headset";
                // CSR targets run in steps. The device is opened by the name found during
                // detection, reconfigure starts, and OnCsrDfuCompleted continues with download and
                // manifest. currentCsrDfuState is set before the call so the callback knows which
                // step finished.
                if (!csrDfuApi.CreateUSB(headsetDfuDeviceName))
                {
                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true,
                                                                 "CreateUSB() failed for headset");
                    Cleanup();
                    return;
                }
                currentCsrDfuState = CsrDfuState.StartReconfigure;
                if (!csrDfuApi.StartReconfigure())
                {
                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true,
                                                                 "StartReconfigure() failed for headset");
                    Cleanup();
                    return;
                }
                updateHeadsetBluecore = false;
            }
            else if (updateGraphics)
            {
                EnterState(MainState.UPDATING_BASE_GRAPHICS);
                currentTargetName = "graphics";
                FirmwareBuildVector.FirmwareFileInfo file = buildVector.FirmwareFiles.FirstOrDefault(
                        x => x.ContentId == FirmwareBuildVector.ContentID.Graphics &&
                        x.TargetId == FirmwareBuildVector.TargetID.Flipper &&
                        x.SubtargetId == FirmwareBuildVector.SubtargetID.Gpp);
                // Graphics and the language pack are flashed through the same STM DFU device path
                // as the base processor firmware. The ST library reports through OnSTM32Progress,
                // whose Finished status leads back here.
                if (stDfuApi.FirmwareUpdate(USB_VENDOR_ID, APACHE_BASE_STM32_DFU_USB_PRODUCT_ID, baseStmDfuDevicePath, file.Filename) != ReturnCode.OK)
                {
                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true,
                                                                 "Start firmware update failed for graphics");
                    Cleanup();
                    return;
                }
                updateGraphics = false;
            }
            else if (updateLanguagePack)
            {
                EnterState(MainState.UPDATING_BASE_LANGPACK);
                currentTargetName = "language pack";
                FirmwareBuildVector.FirmwareFileInfo file = buildVector.FirmwareFiles.FirstOrDefault(
                        x => x.ContentId == FirmwareBuildVector.ContentID.LanguagePack &&
                        x.TargetId == FirmwareBuildVector.TargetID.Flipper &&
                        x.SubtargetId == FirmwareBuildVector.SubtargetID.Gpp &&
                        (x.RegionId.GetValueOrDefault(0) == LanguagePackRegion));
                // Checked again here because LanguagePackRegion can be changed after Initialize.
                if (file == null)
                {
                    preconditionStatus = PreconditionStatusCode.LanguagePackRegionDoesNotExist;
                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.Starting, true,
                                                                "Region not found in build vector");
                    Cleanup();
                    return;
                }
                if (stDfuApi.FirmwareUpdate(USB_VENDOR_ID, APACHE_BASE_STM32_DFU_USB_PRODUCT_ID, baseStmDfuDevicePath, file.Filename) != ReturnCode.OK)
                {
                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true,
                                                                "Start firmware update failed for language pack");
                    Cleanup();
                    return;
                }
                updateLanguagePack = false;
            }
            else if (updateBaseStm)
            {
                // The STM firmware may come in two parts. When a GppBootLoader file exists, it is
                // flashed first and the state moves to the external flash state with updateBaseStm
                // still set. The next call sees that state, flashes the Gpp image, enters the
                // internal flash state and clears the flag. Without that file, only the Gpp image
                // is flashed.
                FirmwareBuildVector.FirmwareFileInfo file;
                string filename;
                if (mainState == MainState.UPDATING_BASE_ARM_EXTERNAL_FLASH)
                {
                    currentTargetName = "base processor (part 2 of 2)";
                    file = buildVector.FirmwareFiles.FirstOrDefault(
                        x => x.ContentId == FirmwareBuildVector.ContentID.Firmware &&
                        x.TargetId == FirmwareBuildVector.TargetID.Flipper &&
                        x.SubtargetId == FirmwareBuildVector.SubtargetID.Gpp);
                    filename = file.Filename;
                    EnterState(MainState.UPDATING_BASE_ARM_INTERNAL_FLASH);
                    updateBaseStm = false;
                }
                else
                {
                    file = buildVector.FirmwareFiles.FirstOrDefault(
                    x => x.ContentId == FirmwareBuildVector.ContentID.Firmware &&
                    x.TargetId == FirmwareBuildVector.TargetID.Flipper &&
                    x.SubtargetId == FirmwareBuildVector.SubtargetID.GppBootLoader);
                    if (file != null)
                    {
                        currentTargetName = "base processor (part 1 of 2)";
                        filename = file.Filename;
                        EnterState(MainState.UPDATING_BASE_ARM_EXTERNAL_FLASH);
                    }
                    else
                    {
                        currentTargetName = "base processor";
                        file = buildVector.FirmwareFiles.FirstOrDefault(
                        x => x.ContentId == FirmwareBuildVector.ContentID.Firmware &&
                        x.TargetId == FirmwareBuildVector.TargetID.Flipper &&
                        x.SubtargetId == FirmwareBuildVector.SubtargetID.Gpp);
                        filename = file.Filename;
                        EnterState(MainState.UPDATING_BASE_ARM_INTERNAL_FLASH);
                        updateBaseStm = false;
                    }
                }
                if (stDfuApi.FirmwareUpdate(USB_VENDOR_ID, APACHE_BASE_STM32_DFU_USB_PRODUCT_ID, baseStmDfuDevicePath, filename) != ReturnCode.OK)
                {
                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true,
                                                                "Start firmware update failed for base processor");
                    Cleanup();
                    return;
                }
            }
            else if (updateBaseBluecore)
            {
                // Same reconfigure, download and manifest sequence as the headset, using the
                // device name found for the base Bluecore.
                EnterState(MainState.UPDATING_BASE_BLUECORE);
                currentTargetName = "base Bluetooth processor";
                if (!csrDfuApi.CreateUSB(baseBluecoreDfuDeviceName))
                {
                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true,
                                                                 "CreateUSB() failed for base Bluecore");
                    Cleanup();
                    return;
                }
                currentCsrDfuState = CsrDfuState.StartReconfigure;
                if (!csrDfuApi.StartReconfigure())
                {
                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true,
                                                                 "StartReconfigure() failed for base Bluecore");
                    Cleanup();
                    return;
                }
                updateBaseBluecore = false;
            }
            else
            {
                // Nothing is left, so COMPLETED starts waiting for the device in normal mode. No
                // progress step is reported from here.
                EnterState(MainState.COMPLETED);
                return;
            }

            // Integer share of targets already finished. For example, 4 total with 2 left gives
            // 50.
            overallProgress = (100 * (totalDownloads - numberOfUpdateTargets)) / totalDownloads;
            if (ProgressChanged != null) ProgressChanged(overallProgress, FirmwareUpdateProgressStatus.RecoveryUpdateStarted, false,
                                                         "Updating " + currentTargetName);
        }

        /// <summary>
        /// Returns true when every flagged target has its DFU device identifier; graphics and the
        /// language pack need the STM path too. On success it also drops the STM, graphics and
        /// language pack flags when skipStmDownloadPhase is set. Those components are then only
        /// cycled through DFU mode, and totalDownloads, counted after this call, leaves them out.
        /// </summary>
        bool AreAllDfuDevicesPresent()
        {
            if (updateHeadsetBluecore && headsetDfuDeviceName == null) return false;
            if (updateBaseStm || updateLanguagePack || updateGraphics)
            {
                if (baseStmDfuDevicePath == null) return false;
            }
            if (updateBaseBluecore && baseBluecoreDfuDeviceName == null) return false;

            if (skipStmDownloadPhase)
            {
                updateBaseStm = false;
                updateLanguagePack = false;
                updateGraphics = false;
            }

            return true;
        }

        /// <summary>
        /// Counts the set flags; for example, headset and language pack flagged gives 2. The count
        /// feeds totalDownloads and the progress step, and zero marks the firmware as up to date.
        /// </summary>
        int GetNumberOfUpdateTargets()
        {
            int num = 0;
            if (updateHeadsetBluecore) num++;
            if (updateBaseStm) num++;
            if (updateLanguagePack) num++;
            if (updateGraphics) num++;
            if (updateBaseBluecore) num++;
            return num;
        }

        /// <summary>
        /// One-shot tick that looks for one awaited DFU device per run, in the order headset, base
        /// STM, base Bluecore, and only among targets already asked into DFU mode. When a device is
        /// found, the next target is asked into DFU mode. When all needed devices are known,
        /// flashing starts; otherwise the tick rearms itself for 5 seconds.
        /// </summary>
        void DfuDeviceDetectionTimerTick(object state)
        {
            Trace.WriteLine("DfuDeviceDetectionTimerTick called");
            // While a driver is installing, the tick rearms without counting a retry.
            if (UsbUtilities.IsDriverInstallationInProgress())
            {
                if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.StartupRetry, false,
                                                             "Loading firmware update driver");
                dfuDeviceDetectionTimer.Change(5000, Timeout.Infinite);
                return;
            }
            if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceDetectionRunning, false,
                                                         "Detecting components in firmware update mode");
            if (updateHeadsetBluecore && headsetIsInDfuMode && headsetDfuDeviceName == null)
            {
                // The headset's name is taken from the CSR library's list only once its DFU
                // product ID is on the bus. If no listed name matches, this tick ends without
                // counting a retry.
                if (UsbUtilities.IsUsbDevicePresent(USB_VENDOR_ID, APACHE_HEADSET_DFU_USB_PRODUCT_ID))
                {
                    string[] deviceNames = csrDfuApi.GetAvailableDevices();
                    foreach (string deviceName in deviceNames)
                    {
                        Trace.WriteLine("CSR DFU device name: " + deviceName);
                        if (deviceName.StartsWith("CSR") && deviceName.Contains("PORT3"))
                        {
                            Trace.WriteLine("Headset Bluecore DFU device name: " + deviceName);
                            headsetDfuDeviceName = deviceName;
                            if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceDetectionRunning, false,
                                                                         "Headset detected in firmware update mode");
                            // Asks the next pending target to enter DFU mode now that the
                            // headset's device is known. A refusal has already cleaned up.
                            if (!SwitchNextTargetToDfuMode())
                            {
                                return;
                            }
                            break;
                        }
                    }
                }
                else
                {
                    // Counts a missed tick. At 5-second intervals, ten misses are about 50 seconds
                    // before giving up.
                    if (++dfuDeviceDetectionRetryCount >= 10)
                    {
                        if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceDetectionFailed, true,
                                                                     "Detection of headset in DFU mode timeout");
                        Cleanup();
                        return;
                    }
                }
            }
            else
            {
                if ((updateBaseStm || updateLanguagePack || updateGraphics) && baseStmIsInDfuMode && baseStmDfuDevicePath == null)
                {
                    // The STM path comes straight from the ST library, and a null path counts as a
                    // missed tick.
                    baseStmDfuDevicePath = stDfuApi.GetUsbDevicePath(USB_VENDOR_ID, APACHE_BASE_STM32_DFU_USB_PRODUCT_ID);
                    if (baseStmDfuDevicePath == null)
                    {
                        if (++dfuDeviceDetectionRetryCount >= 10)
                        {
                            if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceDetectionFailed, true,
                                                                         "Detection of STM in DFU mode timeout");
                            Cleanup();
                            return;
                        }
                    }
                    else
                    {
                        Trace.WriteLine("Base STM DFU mode device path: " + baseStmDfuDevicePath);
                        if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceDetectionRunning, false,
                                                                    "Graphics processor detected in firmware update mode");
                        // The STM device is found, so the base Bluecore target is asked to enter
                        // DFU mode next, if it is pending. A refusal has already cleaned up.
                        if (!SwitchNextTargetToDfuMode())
                        {
                            return;
                        }
                    }
                }
                else if (updateBaseBluecore && baseBluecoreInDfuMode && baseBluecoreDfuDeviceName == null)
                {
                    if (UsbUtilities.IsUsbDevicePresent(USB_VENDOR_ID, APACHE_BASE_BC_DFU_USB_PRODUCT_ID))
                    {
                        string[] deviceNames = csrDfuApi.GetAvailableDevices();
                        foreach (string deviceName in deviceNames)
                        {
                            Trace.WriteLine("CSR DFU device name: " + deviceName);
                            // Any CSR device other than the headset's is taken as the base
                            // Bluecore. While headsetDfuDeviceName is still null, every CSR name
                            // matches.
                            if (deviceName.StartsWith("CSR") &&
                                !deviceName.Equals(headsetDfuDeviceName))
                            {
                                Trace.WriteLine("Base Bluecore DFU device name: " + deviceName);
                                baseBluecoreDfuDeviceName = deviceName;
                                if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceDetectionRunning, false,
                                                                             "Base processor detected in firmware update mode");
                                // The DFU mode action runs once here. Its exceptions are ignored
                                // so that detection carries on.
                                if (dfuModeAction != null)
                                {
                                    Trace.WriteLine("Invoking DFU mode action");
                                    try
                                    {
                                        dfuModeAction.Invoke();
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                break;
                            }
                        }
                    }
                    else
                    {
                        if (++dfuDeviceDetectionRetryCount >= 10)
                        {
                            if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceDetectionFailed, true,
                                                                         "Detection of base Bluecore in DFU mode timeout");
                            Cleanup();
                            return;
                        }
                    }
                }
            }

            // Checked on every tick, even one that found nothing, so flashing starts as soon as
            // the last needed device is known.
            if (AreAllDfuDevicesPresent())
            {
                if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceDetectionSucceeded, false,
                                                             "All processors detected in firmware update mode");
                // totalDownloads is fixed here, after AreAllDfuDevicesPresent may have dropped the
                // STM flags, and it stays the divisor for all later progress.
                this.totalDownloads = GetNumberOfUpdateTargets();
                UpdateNextTarget();
            }
            else
            {
                dfuDeviceDetectionTimer.Change(5000, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs UpdateNextTarget on a timer thread. It is used for the 8-second delay after the
        /// headset and the 100 ms delay after an STM image.
        /// </summary>
        void UpdateNextTargetTimerTick(object state)
        {
            UpdateNextTarget();
        }

        void EnterStateAsync(MainState newState)
        {
            stateTransitionHandler.BeginInvoke(newState, null, null);
        }

        /// <summary>
        /// Records the new phase. COMPLETED subscribes to the scanner and starts it, so the
        /// device's return in normal mode continues the flow in OnFenlarioUsbHidDeviceAdded. ERROR
        /// reports failure and cleans up. Other states only change mainState, which
        /// UpdateNextTarget and OnCsrDfuCompleted read.
        /// </summary>
        void EnterState(MainState newState)
        {
            Trace.WriteLine("Entering state: " + newState.ToString());
            mainState = newState;

            switch (newState)
            {
                case MainState.COMPLETED:
                    // Set before the scanner starts, so an arrival reported right away is already
                    // accepted.
                    sendFirmwareUpdateCompletedCmd = true;
                    // Wait for the USB HID device to appear. It may not be the same model as before FW update.
                    deviceScanner.FenlarioUsbHidDeviceAdded += OnFenlarioUsbHidDeviceAdded;
                    deviceScanner.Start();
                    if (ProgressChanged != null) ProgressChanged(100, FirmwareUpdateProgressStatus.PostUpdateDeviceDetection, false,
                                                                 "Detecting device in normal mode");
                    break;

                case MainState.ERROR:
                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateFailed, true,
                                                                 "Firmware update failed");
                    Cleanup();
                    break;
            }
        }

        /// <summary>
        /// Only traces; the flow is driven by the progress and completion callbacks.
        /// </summary>
        void OnCsrDfuStarted(DfuState state, DfuResultCode result, DfuOperation operation)
        {
            Trace.WriteLine(string.Format("OnCsrDfuStarted: state: {0}, result: {1}, operation: {2}", state, result, operation));
        }

        void OnCsrDfuProgress(DfuState state, DfuResultCode result, DfuOperation operation, int bytesDone, int bytesTotal, int percent)
        {
            Trace.WriteLine(string.Format("OnCsrDfuProgress: state: {0}, result: {1}, operation: {2}, percent: {3}", state, result, operation, percent));
            // Throttles reports. A value for the same operation, below 100 and less than 3 points
            // from the last value that passed is dropped. For example, after 40, the values 41 and
            // 42 are dropped and 43 goes through.
            if (operation == lastOperation && percent != 100 && Math.Abs(percent - lastProgressPercent) < 3)
            {
                return;
            }
            // Only download progress is reported, scaled into this target's share. For example,
            // overallProgress 25, percent 60 and 4 targets give 25 + 15 = 40. Reconfigure and
            // manifest progress only update the throttle state below.
            if (ProgressChanged != null && operation == DfuOperation.Download && currentCsrDfuState == CsrDfuState.StartDownload && bytesTotal != 0)
            {
                ProgressChanged(overallProgress + (percent / totalDownloads), FirmwareUpdateProgressStatus.RecoveryUpdateStarted, false,
                                "Updating " + currentTargetName);
            }
            lastOperation = operation;
            lastProgressPercent = percent;
        }

        /// <summary>
        /// Advances the CSR sequence by one step each time the library reports that an operation
        /// finished, with currentCsrDfuState saying which step that was. Any non-success result
        /// stores the library code in LibraryErrorCode, reports failure and cleans up.
        /// </summary>
        void OnCsrDfuCompleted(DfuState state, DfuResultCode result, DfuOperation operation)
        {
            Trace.WriteLine(string.Format("OnCsrDfuCompleted: state: {0}, result: {1}, operation: {2}", state, result, operation));
            if (result != DfuResultCode.Success)
            {
                this.LibraryErrorCode = (int)result;
                if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateFailed, true, "Update failed");
                Cleanup();
                return;
            }

            switch (currentCsrDfuState)
            {
                // Reconfigure is done, so the next step is download. A target that only passes
                // through DFU mode jumps to manifest instead. The state is changed before each
                // call so the following completion lands in the right case.
                case CsrDfuState.StartReconfigure:
                    currentCsrDfuState = CsrDfuState.StartDownload;
                    switch (mainState)
                    {
                        case MainState.UPDATING_BASE_BLUECORE:
                            if (skipBaseBluecoreDownloadPhase)
                            {
                                currentCsrDfuState = CsrDfuState.StartManifest;
                                if (!csrDfuApi.StartManifest())
                                {
                                    Trace.WriteLine("StartManifest() failed for base Bluecore");
                                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceReconfigureFailed, true,
                                                                                "StartManifest() failed for base Bluecore");
                                    Cleanup();
                                }
                            }
                            else
                            {
                                var file = this.buildVector.FirmwareFiles.FirstOrDefault(
                                    x => x.ContentId == FirmwareBuildVector.ContentID.Firmware &&
                                        x.TargetId == FirmwareBuildVector.TargetID.Flipper &&
                                        x.SubtargetId == FirmwareBuildVector.SubtargetID.Bluecore);
                                if (!csrDfuApi.StartDownload(file.Filename))
                                {
                                    Trace.WriteLine("StartDownload() failed for base Bluecore");
                                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true,
                                                                                 "Start of update failed for base");
                                    Cleanup();
                                }
                            }
                            break;
                        case MainState.UPDATING_HEADSET:
                            if (skipHeadsetDownloadPhase)
                            {
                                currentCsrDfuState = CsrDfuState.StartManifest;
                                if (!csrDfuApi.StartManifest())
                                {
                                    Trace.WriteLine("StartManifest() failed for headset");
                                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceReconfigureFailed, true,
                                                                                "StartManifest() failed for headset");
                                    Cleanup();
                                }
                            }
                            else
                            {
                                var file = this.buildVector.FirmwareFiles.FirstOrDefault(
                                    x => x.ContentId == FirmwareBuildVector.ContentID.Firmware &&
                                        x.TargetId == FirmwareBuildVector.TargetID.Headset);
                                if (!csrDfuApi.StartDownload(file.Filename))
                                {
                                    Trace.WriteLine("StartDownload() failed for base headset");
                                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.UpdateStartFailed, true,
                                                                                 "Start of update failed for headset");
                                    Cleanup();
                                }
                                else
                                {
                                    // The headset download has started, so the headset no longer
                                    // has to be removed for recovery.
                                    this.headsetMustBeRemovedBeforeRecovery = false;
                                }
                            }
                            break;
                    }
                    break;
                // Download is done, so manifest is started for either CSR target. Only the base
                // path reports that the device is returning to normal mode.
                case CsrDfuState.StartDownload:
                    currentCsrDfuState = CsrDfuState.StartManifest;
                    switch (mainState)
                    {
                        case MainState.UPDATING_BASE_BLUECORE:
                            if (!csrDfuApi.StartManifest())
                            {
                                Trace.WriteLine("StartManifest() failed for base Bluecore");
                                if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceReconfigureFailed, true,
                                                                            "StartManifest() failed for base");
                                Cleanup();
                            }
                            else
                            {
                                if (ProgressChanged != null) ProgressChanged(100, FirmwareUpdateProgressStatus.PostUpdateDeviceDetection, false,
                                                                             "Returning device to normal mode");
                            }
                            break;
                        case MainState.UPDATING_HEADSET:
                            if (!csrDfuApi.StartManifest())
                            {
                                Trace.WriteLine("StartManifest() failed for headset");
                                if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceReconfigureFailed, true,
                                                                            "StartManifest() failed for headset");
                                Cleanup();
                            }
                            break;
                    }
                    break;
                // Manifest is done and the target is finished. After the headset, the next target
                // waits 8 seconds on the timer and removal before recovery is flagged again. After
                // the base Bluecore, UpdateNextTarget is called at once.
                case CsrDfuState.StartManifest:
                    currentCsrDfuState = CsrDfuState.Idle;

                    if (mainState == MainState.UPDATING_HEADSET)
                    {
                        this.headsetMustBeRemovedBeforeRecovery = true;
                        this.timerUpdateNextTarget.Change(UPDATE_NEXT_TARGET_TIMER_INTERVAL, Timeout.Infinite);
                    }
                    else
                    {
                        UpdateNextTarget();
                    }
                    break;
            }
        }

        /// <summary>
        /// Maps the ST library status to actions. Erase/write progress is reported scaled into the
        /// current target's share, Finished schedules the next target and Idle is ignored. Every
        /// other status, including erase, write and HAL failures, enters ERROR, and HAL and
        /// unrecognised statuses also store the ST error code in LibraryErrorCode.
        /// </summary>
        void OnSTM32Progress(Status status, int percent, uint stErrorCode)
        {
            Trace.WriteLine(string.Format("OnSTM32Progress: {0} {1}%", status, percent));
            switch (status)
            {
                case Status.EraseWrite_InProgress:
                    if (ProgressChanged != null) ProgressChanged(overallProgress + (percent / totalDownloads), FirmwareUpdateProgressStatus.RecoveryUpdateStarted, false,
                                                                "Updating " + currentTargetName);
                    break;

                // Starting from a timer means the next FirmwareUpdate call runs on the timer's
                // thread rather than inside this callback.
                case Status.Finished:
                    // Update next target after a 100ms delay.
                    timerUpdateNextTarget.Change(100, Timeout.Infinite);
                    break;

                case Status.Erase_Failed:
                    Trace.WriteLine("STM flash erase failed");
                    EnterState(MainState.ERROR);
                    break;

                case Status.Write_Failed:
                    Trace.WriteLine("STM flash write failed");
                    EnterState(MainState.ERROR);
                    break;

                case Status.HAL_Error:
                    LibraryErrorCode = (int)stErrorCode;
                    Trace.WriteLine("OnSTM32Progress: stErrorCode=" + stErrorCode);
                    EnterState(MainState.ERROR);
                    break;

                case Status.Idle:
                    break;

                default:
                    LibraryErrorCode = (int)stErrorCode;
                    Trace.WriteLine("OnSTM32Progress: stErrorCode=" + stErrorCode);
                    EnterState(MainState.ERROR);
                    break;
            }
        }

        void OnFenlarioUsbHidDeviceAdded(UsbHidDeviceInfo deviceInfo)
        {
            // Arrivals with other product IDs are only traced, and the scanner stays subscribed
            // for the next arrival.
            Trace.WriteLine(string.Format("OnFenlarioUsbHidDeviceAdded: {0}, PID: 0x{1:X04}", deviceInfo.Name, deviceInfo.ProductId));
            // Accept the normal mode USB PIDs
            if (deviceInfo.ProductId == NORMAL_MODE_USB_PRODUCT_ID_1 ||
                deviceInfo.ProductId == NORMAL_MODE_USB_PRODUCT_ID_2 ||
                deviceInfo.ProductId == NORMAL_MODE_USB_PRODUCT_ID_3)
            {
                Trace.WriteLine("Calling OnDeviceAttachedAfterUpdate");
                OnDeviceAttachedAfterUpdate(deviceInfo);
            }
        }

        /// <summary>
        /// Sends the completion Put packet once to the returned device over a new HID connection,
        /// then reports success. The flag is cleared only after the command went through. On
        /// success or failure, Cleanup follows and unsubscribes the scanner, so later arrivals do
        /// nothing.
        /// </summary>
        void OnDeviceAttachedAfterUpdate(UsbHidDeviceInfo deviceInfo)
        {
            if (sendFirmwareUpdateCompletedCmd)
            {
                IUsbHidDevice usbHidDevice = null;
                IGnProtocol gnProtocol = null;
                try
                {
                    usbHidDevice = new UsbHidDevice.UsbHidDevice(deviceInfo);
                    gnProtocol = new GnProtocolOverUsbHid.GnProtocolOverUsbHid(usbHidDevice);
                    GnpPacket packet = new GnpPacket
                    {
                        DestinationAddress = 1,
                        Type = GnpPacket.PacketType.Put,
                        Command = FIRMWARE_UPDATE_COMMAND,
                        Data = new Byte[] { 0x11 }
                    };
                    Trace.WriteLine("Sending GNP_FWU_SYS_COMPL command");
                    // Waits for the response. An exception here skips the success report and lands
                    // in the catch.
                    gnProtocol.SendGnProtocolPacketAndWaitForResponse(packet);
                    ((IDisposable)gnProtocol).Dispose();
                    ((IDisposable)usbHidDevice).Dispose();
                    sendFirmwareUpdateCompletedCmd = false;
                    if (ProgressChanged != null) ProgressChanged(100, FirmwareUpdateProgressStatus.Success, true,
                                                                 "Update completed");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("GNP_FWU_SYS_COMPL command failed with exception:" + ex.Message);
                    // Disposes whichever connection objects were created, protocol before HID
                    // device.
                    if (gnProtocol != null) ((IDisposable)gnProtocol).Dispose();
                    if (usbHidDevice != null) ((IDisposable)usbHidDevice).Dispose();
                    if (ProgressChanged != null) ProgressChanged(0, FirmwareUpdateProgressStatus.DeviceReconfigureFailed, true,
                                                                "System update complete command failed");
                }
                Cleanup();
            }
        }

        /// <summary>
        /// Releases everything the update holds. It can run more than once, since each release
        /// checks for null first. It does not reset mainState, so once StartUpdate has begun, a new
        /// instance is needed. Clearing device also makes the PreconditionStatus getter skip its
        /// device probes.
        /// </summary>
        void Cleanup()
        {
            Trace.WriteLine("Cleanup() called");
            if (dfuDeviceDetectionTimer != null)
            {
                dfuDeviceDetectionTimer.Dispose();
                dfuDeviceDetectionTimer = null;
            }
            if (timerUpdateNextTarget != null)
            {
                timerUpdateNextTarget.Dispose();
                timerUpdateNextTarget = null;
            }
            if (deviceScanner != null)
            {
                // Unsubscribing first means no further device arrival can reach
                // OnFenlarioUsbHidDeviceAdded.
                deviceScanner.FenlarioUsbHidDeviceAdded -= OnFenlarioUsbHidDeviceAdded;
                ((IDisposable)deviceScanner).Dispose();
                deviceScanner = null;
            }
            device = null;
            firmwareFile = null;
            csrDfuApi = null;
            stDfuApi = null;
            if (unzipTempFolder != null)
            {
                if (Directory.Exists(unzipTempFolder))
                {
                    // Errors while deleting the temp folder are ignored so the rest of the cleanup
                    // completes.
                    try
                    {
                        FileUtilities.DeleteFolder(unzipTempFolder);
                    }
                    catch
                    {
                    }
                }
                unzipTempFolder = null;
            }
        }

        /// <summary>
        /// Only runs Cleanup, so disposing during an update stops the timers and the scanner and
        /// drops the DFU API references.
        /// </summary>
        public void Dispose()
        {
            Cleanup();
        }

        /// <summary>
        /// Matches EnterState; stateTransitionHandler holds it so the transition can be invoked
        /// asynchronously.
        /// </summary>
        delegate void StateTransitionDelegate(MainState newState);
    }
}
