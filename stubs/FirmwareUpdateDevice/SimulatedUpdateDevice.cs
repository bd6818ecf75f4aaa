// Stand-in for the device that the firmware updater program hands to FirmwareUpdateApi (its
// IDevice, IOtaDevice and IRecoverableDevice over the device's HID connection), with the firmware
// update side of the device itself. It speaks through a simulated device of
// FenlarioHidDevice.SimulatedDevices, whose GN protocol handler it becomes, so every request is
// kept in that device's ReceivedGnpPackets; GNP write and event packets both travel as Put.
// The device answers as its firmware does:
// - over the air (command 0x0F): select partition, start (erases, then sends FLASH_ERASE_DONE),
//   CRC info, write blocks (WRITE_BLOCK_PRELOAD after the first block and after each preload
//   count of blocks, VERIFY_STATUS after the last one, checking sequence and CRC-32), software
//   version, and apply (the new version is then reported);
// - USB DFU (command 0x0F, [0x10, x]): permission (0xFF) and switching the headset (0x0A), the
//   base's microcontroller (0x02) or the base's Bluetooth processor (0x01) to DFU mode, which
//   plugs their DFU devices in; the base's HID device goes while its Bluetooth processor is in
//   DFU mode and comes back after that processor's manifest step; [0x11] ends the update;
// - the battery level (command 18, [2]).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FenlarioHidDevice;
using FirmwareUpdateApi;
using GnProtocol;

namespace FirmwareUpdateDevice
{
    public class SimulatedUpdateDevice : IDevice, IOtaDevice, IRecoverableDevice, IDisposable
    {
        public const int HEADSET_DFU_PRODUCT_ID = 0x1000;
        public const int BASE_BLUECORE_DFU_PRODUCT_ID = 0x1001;
        public const int BASE_STM_DFU_PRODUCT_ID = 0x1002;

        private const int BATTERY_COMMAND = 18;
        private const int BATTERY_LEVEL = 2;
        private const int FWU_COMMAND = 0x0F;
        private const int FWU_MODE = 0x10;
        private const int FWU_SYSTEM_COMPLETED = 0x11;
        private const int OTA_START = 0x17;
        private const int OTA_FLASH_ERASE_DONE = 0x18;
        private const int OTA_WRITE_CRC = 0x19;
        private const int OTA_WRITE_BLOCK = 0x1a;
        private const int OTA_WRITE_BLOCK_PRELOAD = 0x1b;
        private const int OTA_VERIFY_STATUS = 0x1c;
        private const int OTA_DFU_FROM_SQIF = 0x1d;
        private const int OTA_SOFTWARE_VERSION = 0x1e;
        private const int OTA_SELECT_PARTITION = 0x2d;

        // How long the device takes to erase its flash, to verify an image and to restart.
        private const int ERASE_TIME_MS = 50;
        private const int VERIFY_TIME_MS = 50;
        private const int RESTART_TIME_MS = 200;

        private readonly SimulatedDevice hidDevice;
        private readonly BlockingCollection<KeyValuePair<int, GnpInputEventArgs>> events = new BlockingCollection<KeyValuePair<int, GnpInputEventArgs>>();
        private readonly MemoryStream receivedImage = new MemoryStream();
        private int partition = -1;
        private long expectedCrc;
        private int expectedBlocks;
        private int preloadCount;
        private int receivedBlocks;
        private bool blockSequenceError;
        private Version pendingVersion;

        public SimulatedUpdateDevice(SimulatedDevice hidDevice)
        {
            this.hidDevice = hidDevice;
            this.FirmwareVersions = new Dictionary<int, Version>();
            this.LanguageCodes = new Dictionary<int, int>();
            this.WrittenPartitions = new Dictionary<int, byte[]>();
            this.BatteryLevel = 100;

            hidDevice.GnpHandler = HandleGnpPacket;
            SimulatedDevices.Unplugged += OnUnplugged;
            var thread = new Thread(RaiseEvents) { IsBackground = true };
            thread.Start();
        }

        public event EventHandler DeviceRemoved;

        public event EventHandler<GnpInputEventArgs> GnpEventDataReceived;

        public SimulatedDevice HidDevice
        {
            get { return this.hidDevice; }
        }

        /// <summary>
        /// The firmware version of the main processor, as the HID device reports it.
        /// </summary>
        public Version FirmwareVersion
        {
            get
            {
                EnsureConnected();
                return new Version(this.hidDevice.FirmwareVersion);
            }
        }

        public int FirmwareUpdateModeProductId { get; set; }

        public bool IsSelfPowered { get; set; }

        public int BatteryLevel { get; set; }

        /// <summary>
        /// The firmware versions of the device's subsystems by GNP address.
        /// </summary>
        public IDictionary<int, Version> FirmwareVersions { get; private set; }

        public IDictionary<int, int> LanguageCodes { get; private set; }

        public Version GraphicsVersion { get; set; }

        public Version LanguagePackVersion { get; set; }

        public int LanguagePackRegion { get; set; }

        /// <summary>
        /// The images received over the air and verified, by partition (-1 without partition).
        /// </summary>
        public IDictionary<int, byte[]> WrittenPartitions { get; private set; }

        /// <summary>
        /// The DFU devices the device has shown while switched to DFU mode; their "DfuImages"
        /// state holds what was written to them.
        /// </summary>
        public SimulatedDevice HeadsetDfuDevice { get; private set; }

        public SimulatedDevice BaseStmDfuDevice { get; private set; }

        public SimulatedDevice BaseBluecoreDfuDevice { get; private set; }

        public Version GetFirmwareVersion(int gnpAddress)
        {
            EnsureConnected();
            Version version;
            if (!this.FirmwareVersions.TryGetValue(gnpAddress, out version))
            {
                throw new IOException("No firmware version at GNP address " + gnpAddress);
            }

            return version;
        }

        public int GetLanguageCode(int gnpAddress)
        {
            EnsureConnected();
            int languageCode;
            if (!this.LanguageCodes.TryGetValue(gnpAddress, out languageCode))
            {
                throw new IOException("No language at GNP address " + gnpAddress);
            }

            return languageCode;
        }

        public Version GetGraphicsFirmwareVersion(int gnpAddress)
        {
            EnsureConnected();
            return this.GraphicsVersion;
        }

        public Version GetLanguagePackFirmwareVersion(int gnpAddress)
        {
            EnsureConnected();
            return this.LanguagePackVersion;
        }

        public int GetLanguagePackRegion(int gnpAddress)
        {
            EnsureConnected();
            return this.LanguagePackRegion;
        }

        public byte[] SendGnpReadPacket(int gnpAddress, int command, byte[] data)
        {
            return Send(GnpPacket.PacketType.C, gnpAddress, command, data).Data;
        }

        public void SendGnpWritePacket(int gnpAddress, int command, byte[] data)
        {
            Send(GnpPacket.PacketType.Put, gnpAddress, command, data);
        }

        public void SendGnpEventPacket(int gnpAddress, int command, byte[] data)
        {
            Send(GnpPacket.PacketType.Put, gnpAddress, command, data);
        }

        public void Dispose()
        {
            SimulatedDevices.Unplugged -= OnUnplugged;
            foreach (SimulatedDevice dfuDevice in new[] { this.HeadsetDfuDevice, this.BaseStmDfuDevice, this.BaseBluecoreDfuDevice })
            {
                if (dfuDevice != null)
                {
                    SimulatedDevices.Unplug(dfuDevice.DevicePath);
                }
            }

            this.events.CompleteAdding();
        }

        private GnpPacket Send(GnpPacket.PacketType type, int gnpAddress, int command, byte[] data)
        {
            EnsureConnected();
            return this.hidDevice.HandleGnpPacket(new GnpPacket { Type = type, DestinationAddress = (byte)gnpAddress, Command = (byte)command, Data = data });
        }

        private void EnsureConnected()
        {
            if (SimulatedDevices.Find(this.hidDevice.DevicePath) != this.hidDevice)
            {
                throw new IOException("Device not connected");
            }
        }

        /// <summary>
        /// Answers with the command, the sub command and a status or value byte.
        /// </summary>
        private GnpPacket HandleGnpPacket(GnpPacket request)
        {
            byte[] data = request.Data ?? new byte[0];
            byte value = 0;
            lock (this.receivedImage)
            {
                if (request.Command == BATTERY_COMMAND && data.Length > 0 && data[0] == BATTERY_LEVEL)
                {
                    value = (byte)this.BatteryLevel;
                }
                else if (request.Command == FWU_COMMAND && data.Length > 0)
                {
                    value = HandleFirmwareUpdateCommand(request.DestinationAddress, data);
                }
            }

            return new GnpPacket
            {
                Type = request.Type == GnpPacket.PacketType.C ? GnpPacket.PacketType.Cack : request.Type,
                DestinationAddress = request.DestinationAddress,
                Command = request.Command,
                Data = new byte[] { request.Command, data.Length > 0 ? data[0] : (byte)0, value }
            };
        }

        private byte HandleFirmwareUpdateCommand(int gnpAddress, byte[] data)
        {
            switch (data[0])
            {
                case FWU_MODE:
                    SwitchToDfuMode(data[1]);
                    break;

                case OTA_SELECT_PARTITION:
                    this.partition = data[1];
                    break;

                case OTA_START:
                    this.receivedImage.SetLength(0);
                    this.receivedBlocks = 0;
                    this.blockSequenceError = false;
                    Post(ERASE_TIME_MS, OTA_FLASH_ERASE_DONE);
                    break;

                case OTA_WRITE_CRC:
                    this.expectedCrc = BitConverter.ToUInt32(data, 1);
                    this.expectedBlocks = data[5] | (data[6] << 8);
                    this.preloadCount = data[7] | (data[8] << 8);
                    break;

                case OTA_WRITE_BLOCK:
                    ReceiveBlock(data);
                    break;

                case OTA_SOFTWARE_VERSION:
                    this.pendingVersion = new Version(data[1], data[2], data[3]);
                    break;

                case OTA_DFU_FROM_SQIF:
                    this.FirmwareVersions[gnpAddress] = this.pendingVersion;
                    break;
            }

            return 0;
        }

        private void ReceiveBlock(byte[] data)
        {
            int sequenceNumber = data[1] | (data[2] << 8);
            this.blockSequenceError |= sequenceNumber != this.receivedBlocks;
            this.receivedImage.Write(data, 5, data[3]);
            this.receivedBlocks++;

            if (this.receivedBlocks == 1 || ((this.receivedBlocks - 1) % this.preloadCount == 0 && this.receivedBlocks < this.expectedBlocks))
            {
                Post(0, OTA_WRITE_BLOCK_PRELOAD);
            }

            if (this.receivedBlocks == this.expectedBlocks)
            {
                byte[] image = this.receivedImage.ToArray();
                bool verified = !this.blockSequenceError && Crc32(image) == this.expectedCrc;
                if (verified)
                {
                    this.WrittenPartitions[this.partition] = image;
                }

                this.partition = -1;
                Post(VERIFY_TIME_MS, OTA_VERIFY_STATUS, verified ? (byte)0 : (byte)1);
            }
        }

        private void SwitchToDfuMode(byte target)
        {
            string serialNumber = this.hidDevice.SerialNumber;
            switch (target)
            {
                case 0x0A:
                    this.HeadsetDfuDevice = PlugDfuDevice("CSR", "CSR DFU " + serialNumber + " PORT3", HEADSET_DFU_PRODUCT_ID);
                    break;

                case 0x02:
                    this.BaseStmDfuDevice = PlugDfuDevice("STM", @"\\?\usb#vid_0b0e&pid_1002#" + serialNumber, BASE_STM_DFU_PRODUCT_ID);
                    break;

                case 0x01:
                    this.BaseBluecoreDfuDevice = PlugDfuDevice("CSR", "CSR DFU " + serialNumber + " PORT1", BASE_BLUECORE_DFU_PRODUCT_ID);
                    // The base's HID interface is served by its Bluetooth processor.
                    SimulatedDevices.Unplug(this.hidDevice.DevicePath);
                    break;
            }
        }

        private SimulatedDevice PlugDfuDevice(string dfuMode, string devicePath, int productId)
        {
            var device = new SimulatedDevice { DevicePath = devicePath, VendorId = this.hidDevice.VendorId, ProductId = productId, ProductName = this.hidDevice.ProductName, SerialNumber = this.hidDevice.SerialNumber };
            device.States["DfuMode"] = dfuMode;
            return SimulatedDevices.Plug(device);
        }

        private void OnUnplugged(SimulatedDevice device)
        {
            if (device == this.hidDevice)
            {
                this.DeviceRemoved?.Invoke(this, EventArgs.Empty);
            }
            else if (device == this.BaseBluecoreDfuDevice)
            {
                // The base restarts with its new firmware and shows its HID device again.
                if (this.BaseStmDfuDevice != null)
                {
                    SimulatedDevices.Unplug(this.BaseStmDfuDevice.DevicePath);
                }

                Task.Delay(RESTART_TIME_MS).ContinueWith(task => SimulatedDevices.Plug(this.hidDevice));
            }
        }

        private void Post(int delay, params byte[] data)
        {
            this.events.Add(new KeyValuePair<int, GnpInputEventArgs>(delay, new GnpInputEventArgs(FWU_COMMAND, data)));
        }

        private void RaiseEvents()
        {
            foreach (KeyValuePair<int, GnpInputEventArgs> gnpEvent in this.events.GetConsumingEnumerable())
            {
                Thread.Sleep(gnpEvent.Key);
                try
                {
                    this.GnpEventDataReceived?.Invoke(this, gnpEvent.Value);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("SimulatedUpdateDevice: event handler threw " + ex);
                }
            }
        }

        private static long Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }

            return ~crc;
        }
    }
}
