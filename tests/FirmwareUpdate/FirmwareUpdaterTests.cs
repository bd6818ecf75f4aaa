/*
 * Drives each updater from FirmwareUpdaterFactory against simulated update devices. These are the
 * OTA updater with a zip package, the USB OTA updater with a .dfu file or a zip, and the
 * base-station updater with a zip of several targets. Zip writes packages into a per-test
 * temporary folder with a content_info.xml manifest built from File descriptions, and DfuFile
 * appends a DFU suffix to an image. Run attaches Record, starts the update and waits for a
 * progress entry flagged as a message. The tests then check the recorded progress, the partitions
 * or images written and the GN protocol commands received at an address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using FenlarioHidDevice;
using FirmwareUpdateApi;
using FirmwareUpdateDevice;
using GnProtocol;
using Xunit;

namespace Tests.FirmwareUpdate
{
    /// <summary>
    /// Each updater of FirmwareUpdateApi driven as the firmware updater program drives it: created
    /// through the factory, preconditions read, progress followed, against a simulated device.
    /// </summary>
    public class FirmwareUpdaterTests : IDisposable
    {
        /// <summary>
        /// Vendor id of every simulated device and of every .dfu suffix written here.
        /// </summary>
        private const int Vid = 0x0B0E;
        /// <summary>
        /// A fresh folder per test instance, so package names only need to be unique within one
        /// test; Dispose deletes it with its contents.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "FwuTests" + Guid.NewGuid().ToString("N"));
        private readonly List<SimulatedUpdateDevice> devices = new List<SimulatedUpdateDevice>();
        /// <summary>
        /// One entry per ProgressChanged call: percent, status, whether it is a message, and
        /// description. Record adds entries and Descriptions reads them under a lock on this list.
        /// </summary>
        private readonly List<Tuple<int, FirmwareUpdateProgressStatus, bool, string>> progress = new List<Tuple<int, FirmwareUpdateProgressStatus, bool, string>>();
        /// <summary>
        /// Set by the first entry flagged as a message; a test that runs a second update must Reset
        /// it, or the next wait returns at once.
        /// </summary>
        private readonly ManualResetEventSlim finished = new ManualResetEventSlim();

        public FirmwareUpdaterTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            // Each device is disposed before its HID path is unplugged.
            foreach (var device in this.devices)
            {
                device.Dispose();
                SimulatedDevices.Unplug(device.HidDevice.DevicePath);
            }

            Directory.Delete(this.folder, true);
        }

        [Fact]
        public void CsrOtaUpdatesBothPartitionsOfTheHeadsetBehindTheDongle()
        {
            // The update-mode product id 0x0A20 is the one the package lists; the headset behind
            // the dongle answers at address 4 and starts at 1.0.0.
            var device = Plug("ota-dongle", 0x0A20, "1.0.0");
            device.FirmwareVersions[4] = new Version(1, 0, 0);
            // Different seeds give different contents, so the partition checks cannot pass if one
            // partition's data lands in the other.
            byte[] part0 = Bytes(6000, 1), part1 = Bytes(200, 2);
            // The package's third partition holds another language, which is not sent.
            string zip = Zip("ota.zip", "2.0.0", new[] { 0x0A20 },
                File("p0.bin", part0, "Primary", "Internal", "2.0.0", "Partition=\"0\""),
                File("p1.bin", part1, "Configuration", "Internal", "2.0.0", "Partition=\"1\""),
                File("p2.bin", Bytes(100, 3), "Primary", "Internal", "2.0.0", "Partition=\"2\" LanguageId=\"1031\""));

            using (var updater = FirmwareUpdaterFactory.CreateCsrOtaFirmwareUpdater(device, zip, device))
            {
                // This updater reports Success as its ready state, while the USB OTA updater
                // reports Ok and the base-station updater PreconditionOk.
                Assert.Equal(PreconditionStatusCode.Success, updater.PreconditionStatus);
                Assert.Equal(new Version(2, 0, 0), updater.FirmwareFileVersion);
                Run(updater);

                // The final entry is the only message: 100 percent, SuccessfullyCompleted, "Update
                // completed".
                Assert.Equal(Tuple.Create(100, FirmwareUpdateProgressStatus.SuccessfullyCompleted, true, "Update completed"), this.progress.Last());
                // With repeats in a row dropped, partition 0 shows erasing, transferring and
                // verifying, and partition 1 shows erasing and verifying, followed by completion.
                Assert.Equal(new[] { "Erasing flash", "Transferring firmware", "Verifying new firmware", "Erasing flash", "Verifying new firmware", "Update completed" }, Descriptions());
                Assert.Equal(part0, device.WrittenPartitions[0]);
                Assert.Equal(part1, device.WrittenPartitions[1]);
                // After the update the simulated headset reports the package version.
                Assert.Equal(new Version(2, 0, 0), device.GetFirmwareVersion(4));
                // At address 4 there is one 12:02 first. Then each sent partition gets a 0f:2d
                // select with its partition number, followed by 0f:17, 0f:19 and 0f:1e. A single
                // 0f:1d closes the run, and no select for partition 2 appears.
                Assert.Equal("12:02 0f:2d-00 0f:17 0f:19 0f:1e 0f:2d-01 0f:17 0f:19 0f:1e 0f:1d", Commands(device, 4));
            }
        }

        [Fact]
        public void CsrOtaPreconditions()
        {
            var device = Plug("ota-dongle", 0x0A20, "1.0.0");
            // The headset already has the package version 2.0.0.
            device.FirmwareVersions[4] = new Version(2, 0, 0);
            string zip = Zip("ota.zip", "2.0.0", new[] { 0x0A20 }, File("p.bin", Bytes(100, 3), "Primary", "Internal", "2.0.0", ""));
            string otherZip = Zip("other.zip", "2.0.0", new[] { 0x0A21 }, File("p.bin", Bytes(100, 3), "Primary", "Internal", "2.0.0", ""));

            // A missing file and a package for another product id show in PreconditionStatus
            // without any start; this updater names the wrong product WrongFirmwareFileName.
            Assert.Equal(PreconditionStatusCode.FirmwareFileNotFound, Precondition(FirmwareUpdaterFactory.CreateCsrOtaFirmwareUpdater(device, Path.Combine(this.folder, "none.zip"), device)));
            Assert.Equal(PreconditionStatusCode.WrongFirmwareFileName, Precondition(FirmwareUpdaterFactory.CreateCsrOtaFirmwareUpdater(device, otherZip, device)));

            // Equal versions count as up to date only when up-to-date targets are skipped.
            using (var updater = FirmwareUpdaterFactory.CreateCsrOtaFirmwareUpdater(device, zip, device))
            {
                updater.SkipSubtargetUpdateIfUpToDate = true;
                updater.LanguageCode = 0;
                // Equal versions with skipping on give FirmwareUpToDate; StartUpdate then returns
                // false after a single progress entry with the up-to-date text.
                Assert.Equal(PreconditionStatusCode.FirmwareUpToDate, updater.PreconditionStatus);
                updater.ProgressChanged += Record;
                Assert.False(updater.StartUpdate());
                Assert.Equal("Firmware is already up-to-date", this.progress.Single().Item4);
            }

            // Skipping asked for after construction counts with nothing else changed.
            using (var updater = FirmwareUpdaterFactory.CreateCsrOtaFirmwareUpdater(device, zip, device))
            {
                updater.SkipSubtargetUpdateIfUpToDate = true;
                Assert.False(updater.StartUpdate());
                Assert.Equal(PreconditionStatusCode.FirmwareUpToDate, updater.PreconditionStatus);
            }

            // A headset on battery below 25 % is refused before anything is sent to it.
            device.FirmwareVersions[4] = new Version(1, 0, 0);
            device.BatteryLevel = 10;
            // Clearing the received packets limits the command check to this attempt: the 12:02
            // request still reaches address 4, but no partition is selected.
            device.HidDevice.ReceivedGnpPackets.Clear();
            using (var updater = FirmwareUpdaterFactory.CreateCsrOtaFirmwareUpdater(device, zip, device))
            {
                this.progress.Clear();
                updater.ProgressChanged += Record;
                Assert.False(updater.StartUpdate());
                Assert.Equal(PreconditionStatusCode.BatteryTooLow, updater.PreconditionStatus);
                // A refusal is a single message at 0 percent with status NotAllowed.
                Assert.Equal(Tuple.Create(0, FirmwareUpdateProgressStatus.NotAllowed, true, "Battery level is too low to perform over-the-air update"), this.progress.Single());
                Assert.Equal("12:02", Commands(device, 4));
            }

            // With the battery back at 80 the first start succeeds, and a second start on the same
            // instance fails with NotAllowedNow; this run is not waited for.
            device.BatteryLevel = 80;
            using (var updater = FirmwareUpdaterFactory.CreateCsrOtaFirmwareUpdater(device, zip, device))
            {
                Assert.True(updater.StartUpdate());
                Assert.False(updater.StartUpdate());
                Assert.Equal(PreconditionStatusCode.NotAllowedNow, updater.PreconditionStatus);
            }
        }

        [Fact]
        public void CsrUsbOtaUpdatesTheDeviceFromADfuFile()
        {
            // Version 1.0.0 at address 1 is older than the 3.1.0 that the updater takes from the
            // .dfu comment "1 3.1.0".
            var device = Plug("usb-ota", 0x0A30, "1.0.0");
            device.FirmwareVersions[1] = new Version(1, 0, 0);
            // Worked size: 6000 image bytes, the 7-byte comment and 16 suffix bytes give a
            // 6023-byte file.
            string dfu = Write("fw.dfu", DfuFile(Bytes(6000, 4), Vid, 0x0A30, "1 3.1.0"));

            using (var updater = FirmwareUpdaterFactory.CreateCsrUsbOtaFirmwareUpdater(device, dfu, 0x0A30, 1))
            {
                Assert.Equal(PreconditionStatusCode.Ok, updater.PreconditionStatus);
                Assert.Equal(new Version(3, 1, 0), updater.FirmwareFileVersion);
                Run(updater);

                // Here erasing is reported as TransferVerificationOngoing at 0 percent and
                // verification as VerificationStarted at 100, and the final message uses Completed
                // rather than SuccessfullyCompleted.
                Assert.Equal(Tuple.Create(0, FirmwareUpdateProgressStatus.TransferVerificationOngoing, false, "Erasing flash"), this.progress.First());
                Assert.Contains(Tuple.Create(100, FirmwareUpdateProgressStatus.VerificationStarted, false, "Verifying new firmware"), this.progress);
                Assert.Equal(Tuple.Create(100, FirmwareUpdateProgressStatus.Completed, true, "Update completed"), this.progress.Last());
                Assert.Equal(new[] { "Erasing flash", "Transferring firmware", "Verifying new firmware", "Update completed" }, Descriptions());
                // The whole .dfu file is carried to the device.
                Assert.Equal(System.IO.File.ReadAllBytes(dfu), device.WrittenPartitions[-1]);
                // The file was stored under key -1, not under a partition number, and the device
                // now reports the file's version.
                Assert.Equal(new Version(3, 1, 0), device.GetFirmwareVersion(1));
                // Without partitions there is no 12:02 request and no 0f:2d select, only 0f:17,
                // 0f:19, 0f:1e and 0f:1d at address 1.
                Assert.Equal("0f:17 0f:19 0f:1e 0f:1d", Commands(device, 1));
            }
        }

        [Fact]
        public void CsrUsbOtaPreconditions()
        {
            var device = Plug("usb-ota", 0x0A30, "1.0.0");
            // The device already has the file's version 3.1.0, with language 1033.
            device.FirmwareVersions[1] = new Version(3, 1, 0);
            device.LanguageCodes[1] = 1033;
            string dfu = Write("fw.dfu", DfuFile(Bytes(100, 5), Vid, 0x0A30, "1 3.1.0"));
            string otherDfu = Write("other.dfu", DfuFile(Bytes(100, 5), Vid, 0x0A31, "1 3.1.0"));

            Assert.Equal(PreconditionStatusCode.FirmwareFileNotFound, Precondition(FirmwareUpdaterFactory.CreateCsrUsbOtaFirmwareUpdater(device, Path.Combine(this.folder, "none.dfu"), 0x0A30, 1)));
            // A .dfu file whose suffix names product 0x0A31 is refused for target 0x0A30 with
            // TargetProductIdNotSupportedByFirmwareFile.
            Assert.Equal(PreconditionStatusCode.TargetProductIdNotSupportedByFirmwareFile, Precondition(FirmwareUpdaterFactory.CreateCsrUsbOtaFirmwareUpdater(device, otherDfu, 0x0A30, 1)));

            // Skipping asked for after construction counts with nothing else changed.
            using (var updater = FirmwareUpdaterFactory.CreateCsrUsbOtaFirmwareUpdater(device, dfu, 0x0A30, 1))
            {
                updater.SkipSubtargetUpdateIfUpToDate = true;
                Assert.False(updater.StartUpdate());
                Assert.Equal(PreconditionStatusCode.FirmwareAlreadyUpToDate, updater.PreconditionStatus);
            }

            using (var updater = FirmwareUpdaterFactory.CreateCsrUsbOtaFirmwareUpdater(device, dfu, 0x0A30, 1))
            {
                updater.SkipSubtargetUpdateIfUpToDate = true;
                updater.LanguageCode = 0;
                // PreconditionStatus follows the properties as they are at each read: turning
                // skipping off again gives Ok.
                Assert.Equal(PreconditionStatusCode.FirmwareAlreadyUpToDate, updater.PreconditionStatus);
                updater.SkipSubtargetUpdateIfUpToDate = false;
                Assert.Equal(PreconditionStatusCode.Ok, updater.PreconditionStatus);

                // A language other than the device's is flashed from a plain DFU file too.
                updater.LanguageCode = 1031;
                Assert.True(updater.StartUpdate());
                Assert.False(updater.StartUpdate());
                // Restarting this updater is refused with NewInstanceRequiredToStart, where the
                // OTA updater reports NotAllowedNow.
                Assert.Equal(PreconditionStatusCode.NewInstanceRequiredToStart, updater.PreconditionStatus);
            }
        }

        [Fact]
        public void CsrUsbOtaSendsOnlyThePartitionsOfTheChosenLanguage()
        {
            var device = Plug("usb-ota", 0x0A30, "1.0.0");
            device.FirmwareVersions[1] = new Version(1, 0, 0);
            device.LanguageCodes[1] = 1033;
            // Three seeds keep the firmware and the two language partitions distinguishable.
            byte[] firmware = Bytes(300, 11), english = Bytes(200, 12), german = Bytes(100, 13);
            // Partitions 0 and 1 carry LanguageId 1033, and partition 2 carries 1031.
            string zip = Zip("lang.zip", "2.0.0", new[] { 0x0A30 },
                File("fw.bin", firmware, "Firmware", "Headset", "2.0.0", "Partition=\"0\" LanguageId=\"1033\""),
                File("en.bin", english, "Language", "Headset", "2.0.0", "Partition=\"1\" LanguageId=\"1033\""),
                File("de.bin", german, "Language", "Headset", "2.0.0", "Partition=\"2\" LanguageId=\"1031\""));

            // The firmware in the device's language.
            using (var updater = FirmwareUpdaterFactory.CreateCsrUsbOtaFirmwareUpdater(device, zip, 0x0A30, 1))
            {
                updater.LanguageCode = 1033;
                Run(updater);
                Assert.Equal("Update completed", this.progress.Last().Item4);
                // Language 1033 selects both partitions tagged 1033, firmware and English, so keys
                // 0 and 1 are written.
                Assert.Equal(new[] { 0, 1 }, device.WrittenPartitions.Keys.OrderBy(key => key));
            }

            // Then, at the same version, only another language.
            this.progress.Clear();
            // With progress cleared, finished reset and WrittenPartitions cleared, the second Run
            // waits for its own final message and the checks see only its own writes.
            this.finished.Reset();
            device.WrittenPartitions.Clear();
            using (var updater = FirmwareUpdaterFactory.CreateCsrUsbOtaFirmwareUpdater(device, zip, 0x0A30, 1))
            {
                updater.LanguageCode = 1031;
                Run(updater);
                Assert.Equal("Update completed", this.progress.Last().Item4);
                // Language 1031 sends just the German partition.
                Assert.Equal(german, device.WrittenPartitions.Single().Value);
            }
        }

        [Fact]
        public void CsrStmUpdatesEachTargetInTurnAndCompletesWhenTheBaseIsBack()
        {
            // The base starts at 1.0.0, so every target in the 2.0.0 package is older.
            var device = PlugBase("1.0.0");
            // One seed per target lets Images tell the targets apart.
            byte[] headset = Bytes(3000, 6), bluecore = Bytes(2500, 7), graphics = Bytes(5000, 8), language = Bytes(1000, 9), stm = Bytes(4000, 10);
            string zip = StmZip(headset, bluecore, graphics, language, stm);

            using (var updater = FirmwareUpdaterFactory.CreateCsrStmFirmwareUpdater(device, zip))
            {
                Assert.Equal(PreconditionStatusCode.PreconditionOk, updater.PreconditionStatus);
                Assert.True(updater.StartUpdate());
                // A second start while the update runs is refused and leaves the update going.
                Assert.False(updater.StartUpdate());
                // Record is attached only after both starts; the checks below use the final
                // message and the "Updating" texts.
                updater.ProgressChanged += Record;
                Assert.True(this.finished.Wait(TimeSpan.FromSeconds(60)), "No final progress message");
                Assert.Single(this.progress, entry => entry.Item3);

                Assert.Equal(Tuple.Create(100, FirmwareUpdateProgressStatus.Success, true, "Update completed"), this.progress.Last());
                // The targets are updated one after another in exactly this order.
                Assert.Equal(new[] { "Updating headset", "Updating graphics", "Updating language pack", "Updating base processor", "Updating base Bluetooth processor" },
                    Descriptions().Where(text => text.StartsWith("Updating ")));
                // The headset image goes to the headset's DFU device and the Bluecore .dfu to the
                // base Bluetooth device. Graphics, language pack and processor image go, in that
                // order, to the base processor's DFU device.
                Assert.Equal(new[] { headset }, Images(device.HeadsetDfuDevice));
                Assert.Equal(new[] { graphics, language, stm }, Images(device.BaseStmDfuDevice));
                Assert.Equal(new[] { bluecore }, Images(device.BaseBluecoreDfuDevice));

                // Permission, the three switches to DFU mode, then the completion command once the
                // base is back in normal mode.
                Assert.Equal("0f:10-ff 0f:10-0a 0f:10-02 0f:10-01 0f:11", Commands(device, 1));
                // The last packet the base received is the completion command, sent as a Put.
                GnpPacket completion = device.HidDevice.ReceivedGnpPackets.Last();
                Assert.Equal(GnpPacket.PacketType.Put, completion.Type);

                Assert.False(updater.StartUpdate());
                // Once the update has finished, restarting reports UpdateInstanceReusedWithoutNew.
                Assert.Equal(PreconditionStatusCode.UpdateInstanceReusedWithoutNew, updater.PreconditionStatus);
            }
        }

        [Fact]
        public void CsrStmPreconditions()
        {
            // The base is at 2.0.0, the same version as the StmZip package.
            var device = PlugBase("2.0.0");
            string zip = StmZip(Bytes(10, 1), Bytes(10, 2), Bytes(10, 3), Bytes(10, 4), Bytes(10, 5));

            using (var updater = FirmwareUpdaterFactory.CreateCsrStmFirmwareUpdater(device, Path.Combine(this.folder, "none.zip")))
            {
                // A missing file gives FirmwareFileDoesNotExist here, where the two OTA updaters
                // report FirmwareFileNotFound.
                Assert.Equal(PreconditionStatusCode.FirmwareFileDoesNotExist, updater.PreconditionStatus);
                Assert.False(updater.StartUpdate());
            }

            using (var updater = FirmwareUpdaterFactory.CreateCsrStmFirmwareUpdater(device, zip))
            {
                updater.SkipSubtargetUpdateIfUpToDate = true;
                // Every part at the package version with skipping on gives FirmwareUpToDate and
                // IsFirmwareUpToDate true.
                Assert.Equal(PreconditionStatusCode.FirmwareUpToDate, updater.PreconditionStatus);
                Assert.True(updater.IsFirmwareUpToDate);
            }

            // StmZip lists only 0x1001, so an update-mode product id of 0x1234 is refused; the
            // list is matched against this id, not against the base's normal product id 0x1003.
            device.FirmwareUpdateModeProductId = 0x1234;
            Assert.Equal(PreconditionStatusCode.UsbPidNotSupportedInFirmwareFile, Precondition(FirmwareUpdaterFactory.CreateCsrStmFirmwareUpdater(device, zip)));
        }

        /// <summary>
        /// Plugs a device with normal product id 0x0A00 and serial "SN" plus the path. dfuPid
        /// becomes its update-mode product id, which the package's TargetUsbProductId list must
        /// contain: 0x0A21 against 0x0A20 gives WrongFirmwareFileName.
        /// </summary>
        private SimulatedUpdateDevice Plug(string path, int dfuPid, string firmwareVersion)
        {
            var device = new SimulatedUpdateDevice(SimulatedDevices.Plug(path, Vid, 0x0A00, "Headset", firmwareVersion, "SN" + path));
            device.FirmwareUpdateModeProductId = dfuPid;
            this.devices.Add(device);
            return device;
        }

        /// <summary>
        /// A base station in normal mode (0x1003) whose processors, graphics, language pack and
        /// headset are at the version given.
        /// </summary>
        private SimulatedUpdateDevice PlugBase(string version)
        {
            // The version string is parsed by Version and set for addresses 2 and 10 and for
            // graphics and language pack; region 1 matches RegionId="1" in StmZip.
            var device = new SimulatedUpdateDevice(SimulatedDevices.Plug("stm-base", Vid, 0x1003, "Base", version, "S003"));
            // 0x1001 is the update-mode product id that StmZip lists.
            device.FirmwareUpdateModeProductId = 0x1001;
            device.FirmwareVersions[2] = new Version(version);
            device.FirmwareVersions[10] = new Version(version);
            device.GraphicsVersion = new Version(version);
            device.LanguagePackVersion = new Version(version);
            device.LanguagePackRegion = 1;
            this.devices.Add(device);
            return device;
        }

        private string StmZip(byte[] headset, byte[] bluecore, byte[] graphics, byte[] language, byte[] stm)
        {
            // Builds one package at 2.0.0 for update-mode product 0x1001. The headset and Bluecore
            // images are .dfu files naming products 0x1000 and 0x1001. Graphics, language pack and
            // processor image are raw data for the Gpp subtarget.
            return Zip("stm.zip", "2.0.0", new[] { 0x1001 },
                File("headset.dfu", DfuFile(headset, Vid, 0x1000, "1 2.0.0"), "Firmware", "Headset", "2.0.0", ""),
                File("bluecore.dfu", DfuFile(bluecore, Vid, 0x1001, "1 2.0.0"), "Firmware", "Flipper", "2.0.0", "SubtargetId=\"Bluecore\""),
                File("graphics.bin", graphics, "Graphics", "Flipper", "2.0.0", "SubtargetId=\"Gpp\""),
                File("language.bin", language, "LanguagePack", "Flipper", "2.0.0", "SubtargetId=\"Gpp\" RegionId=\"1\""),
                File("stm.bin", stm, "Firmware", "Flipper", "2.0.0", "SubtargetId=\"Gpp\""));
        }

        private void Run(IFirmwareUpdater updater)
        {
            // Record is attached before StartUpdate, so the first entries are recorded.
            updater.ProgressChanged += Record;
            Assert.True(updater.StartUpdate());
            // Waits up to 60 seconds for the final message; afterwards exactly one entry may carry
            // the message flag.
            Assert.True(this.finished.Wait(TimeSpan.FromSeconds(60)), "No final progress message");
            Assert.Single(this.progress, entry => entry.Item3);
        }

        private void Record(int percent, FirmwareUpdateProgressStatus status, bool isMessage, string description)
        {
            lock (this.progress)
            {
                this.progress.Add(Tuple.Create(percent, status, isMessage, description));
            }

            // Only an entry flagged as a message ends the wait; a second such entry would fail the
            // Assert.Single in Run.
            if (isMessage)
            {
                this.finished.Set();
            }
        }

        private static PreconditionStatusCode Precondition(IFirmwareUpdater updater)
        {
            // Disposes the updater once its status is read, for tests that never start it.
            using (updater)
            {
                return updater.PreconditionStatus;
            }
        }

        /// <summary>
        /// The progress descriptions with repeats in a row left out.
        /// </summary>
        private IEnumerable<string> Descriptions()
        {
            lock (this.progress)
            {
                // Where's index counts positions in the whole progress list, so it can be compared
                // with the entry before it there. Worked: "A", "A", "B", "A" gives "A", "B", "A".
                // ToList runs inside the lock, so the result is a snapshot.
                return this.progress.Select(entry => entry.Item4).Where((text, i) => i == 0 || text != this.progress[i - 1].Item4).ToList();
            }
        }

        /// <summary>
        /// The requests the device received at the address, as "command:sub command" ("-" and the
        /// next byte for partition selects and mode switches), write blocks left out.
        /// </summary>
        private static string Commands(SimulatedUpdateDevice device, int address)
        {
            // Packets are picked by destination address, and those whose first data byte is 0x1a
            // are dropped.
            var packets = device.HidDevice.ReceivedGnpPackets.Where(p => p.DestinationAddress == address && p.Data[0] != 0x1a);
            // Worked: command 0x0f with data 0x2d, 0x01 gives "0f:2d-01", and command 0x12 with
            // data 0x02 gives "12:02"; only 0x2d and 0x10 add the second byte.
            return string.Join(" ", packets.Select(p => p.Data[0] == 0x2d || p.Data[0] == 0x10
                ? string.Format("{0:x2}:{1:x2}-{2:x2}", p.Command, p.Data[0], p.Data[1])
                : string.Format("{0:x2}:{1:x2}", p.Command, p.Data[0])));
        }

        private static IEnumerable<byte[]> Images(SimulatedDevice dfuDevice)
        {
            // The images the DFU device received, in order, as the simulation keeps them under
            // "DfuImages".
            return (List<byte[]>)dfuDevice.States["DfuImages"];
        }

        private static byte[] Bytes(int length, int seed)
        {
            var bytes = new byte[length];
            // A seeded Random gives the same bytes for the same seed and length, so the data is
            // repeatable.
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        private static Tuple<string, byte[], string> File(string name, byte[] data, string content, string target, string version, string more)
        {
            // The "more" text is pasted in as extra attributes. Worked: name "p1.bin", content
            // "Configuration", target "Internal", version "2.0.0" and Partition="1" give a File
            // element carrying those five attributes in that order.
            return Tuple.Create(name, data, string.Format("<File Name=\"{0}\" ContentId=\"{1}\" TargetId=\"{2}\" Version=\"{3}\" {4} />", name, content, target, version, more));
        }

        private string Zip(string name, string mainVersion, int[] productIds, params Tuple<string, byte[], string>[] files)
        {
            string path = Path.Combine(this.folder, name);
            // ZipArchiveMode.Create makes a new file and fails if one already exists under that
            // name, so each package name is used once per test.
            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    // Each data entry takes the file's name, which the manifest repeats in its
                    // Name attribute.
                    using (var stream = archive.CreateEntry(file.Item1).Open())
                    {
                        stream.Write(file.Item2, 0, file.Item2.Length);
                    }
                }

                // Product ids are written as "0x" and four upper-case hex digits, e.g. 0x0A20
                // gives "0x0A20"; the File elements follow in the order given.
                string manifest = string.Format("<ContentInfo MainVersion=\"{0}\">{1}{2}</ContentInfo>", mainVersion,
                    string.Concat(productIds.Select(pid => string.Format("<TargetUsbProductId>0x{0:X4}</TargetUsbProductId>", pid))),
                    string.Concat(files.Select(file => file.Item3)));
                // The manifest entry is added after all data entries.
                using (var writer = new StreamWriter(archive.CreateEntry("content_info.xml").Open()))
                {
                    writer.Write(manifest);
                }
            }

            return path;
        }

        private string Write(string name, byte[] data)
        {
            string path = Path.Combine(this.folder, name);
            // Writes raw bytes; the tests use it for .dfu files handed to the updater directly.
            System.IO.File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// A .dfu file: the image, then a DFU suffix whose extension holds the comment.
        /// </summary>
        private static byte[] DfuFile(byte[] image, int vendorId, int productId, string comment)
        {
            byte[] text = Encoding.ASCII.GetBytes(comment);
            // Layout: image, comment, then 16 suffix bytes. Worked: a 100-byte image with comment
            // "1 3.1.0" gives 123 bytes, with the suffix starting at 107.
            var file = new byte[image.Length + text.Length + 16];
            image.CopyTo(file, 0);
            text.CopyTo(file, image.Length);
            int suffix = file.Length - 16;
            // Twelve of the 16 suffix bytes, in DFU suffix order. They are device release 0, then
            // product id and vendor id with the low byte first, then DFU release bytes 0x00 0x01.
            // Next comes the "UFD" signature and a length of 16 plus the comment, so 23 for "1
            // 3.1.0".
            new byte[] { 0, 0, (byte)productId, (byte)(productId >> 8), (byte)vendorId, (byte)(vendorId >> 8), 0x00, 0x01, (byte)'U', (byte)'F', (byte)'D', (byte)(16 + text.Length) }.CopyTo(file, suffix);
            // The last four bytes hold the bitwise complement of CalculateCrc over every byte
            // before them, in BitConverter's byte order.
            uint crc = ~(uint)ChecksumCalculator.CalculateCrc(file.Take(file.Length - 4).ToArray());
            BitConverter.GetBytes(crc).CopyTo(file, file.Length - 4);
            return file;
        }
    }
}
