// Stand-in for the DFU engine DLL of the Bluetooth chip's vendor and its .NET wrapper: checks
// .dfu files and runs the reconfigure, download and manifest steps on a device in DFU mode,
// reporting through the started, progress and completed callbacks from its own thread.
// The devices are the simulated devices of FenlarioHidDevice.SimulatedDevices: a device in this
// DFU mode has the state "DfuMode" = "CSR" and its DevicePath is its DFU device name. A download
// adds the file's firmware image to the device's state "DfuImages" (a List<byte[]>); the
// manifest step makes the device leave DFU mode, so it is unplugged.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FenlarioHidDevice;

namespace DfuEngineWrapper
{
    public enum DfuState
    {
        DfuIdle,
        DfuDownloadBusy,
        DfuManifest
    }

    public enum DfuResultCode
    {
        Success,
        DownloadFailed
    }

    public enum DfuOperation
    {
        Reconfigure,
        Download,
        Manifest
    }

    public delegate void DfuCallback(DfuState state, DfuResultCode result, DfuOperation operation);

    public delegate void DfuProgressCallback(DfuState state, DfuResultCode result, DfuOperation operation, int bytesDone, int bytesTotal, int percent);

    public class DfuApi : IDisposable
    {
        public const string DFU_MODE_STATE = "DfuMode";
        public const string DFU_MODE = "CSR";
        public const string DFU_IMAGES_STATE = "DfuImages";

        private const int DFU_SUFFIX_LENGTH = 16;
        private const int DOWNLOAD_BLOCK_SIZE = 1024;
        // The time a device takes to re-enumerate after a reconfigure.
        private const int REENUMERATION_TIME_MS = 50;

        private DfuCallback startedDelegate;
        private DfuCallback completedDelegate;
        private DfuProgressCallback progressDelegate;
        private string deviceName;

        public void SetStartedDelegate(DfuCallback callback)
        {
            this.startedDelegate = callback;
        }

        public void SetCompletedDelegate(DfuCallback callback)
        {
            this.completedDelegate = callback;
        }

        public void SetProgressDelegate(DfuProgressCallback callback)
        {
            this.progressDelegate = callback;
        }

        /// <summary>
        /// Checks the DFU suffix of the file (signature "UFD", length, CRC) and returns the vendor
        /// id, product id and comment it carries. The comment is held in the suffix's extension,
        /// the bytes before its standard 16.
        /// </summary>
        public bool IsDFUFileValid(string file, ref string comment, ref int vendorId, ref int productId, ref int reserved)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(file);
            }
            catch (IOException)
            {
                return false;
            }

            int suffixLength = GetSuffixLength(data);
            if (suffixLength == 0)
            {
                return false;
            }

            int suffix = data.Length - DFU_SUFFIX_LENGTH;
            productId = data[suffix + 2] | (data[suffix + 3] << 8);
            vendorId = data[suffix + 4] | (data[suffix + 5] << 8);
            comment = Encoding.ASCII.GetString(data, data.Length - suffixLength, suffixLength - DFU_SUFFIX_LENGTH).TrimEnd('\0');
            return true;
        }

        /// <summary>
        /// The DFU device names of the devices now in DFU mode.
        /// </summary>
        public string[] GetAvailableDevices()
        {
            return SimulatedDevices.All.Where(IsDfuDevice).Select(device => device.DevicePath).ToArray();
        }

        public bool CreateUSB(string deviceName)
        {
            if (!IsDfuDevice(SimulatedDevices.Find(deviceName)))
            {
                return false;
            }

            this.deviceName = deviceName;
            return true;
        }

        public bool StartReconfigure()
        {
            return Run(DfuOperation.Reconfigure, device =>
            {
                Thread.Sleep(REENUMERATION_TIME_MS);
                return DfuResultCode.Success;
            });
        }

        public bool StartDownload(string file)
        {
            byte[] data = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
            int suffixLength = GetSuffixLength(data);
            if (suffixLength == 0)
            {
                return false;
            }

            var image = new byte[data.Length - suffixLength];
            Array.Copy(data, image, image.Length);

            return Run(DfuOperation.Download, device =>
            {
                for (int done = 0; done < image.Length;)
                {
                    if (SimulatedDevices.Find(device.DevicePath) != device)
                    {
                        return DfuResultCode.DownloadFailed;
                    }

                    done = Math.Min(done + DOWNLOAD_BLOCK_SIZE, image.Length);
                    Callback(() => this.progressDelegate?.Invoke(DfuState.DfuDownloadBusy, DfuResultCode.Success, DfuOperation.Download, done, image.Length, 100 * done / image.Length));
                }

                lock (device.States)
                {
                    object images;
                    if (!device.States.TryGetValue(DFU_IMAGES_STATE, out images))
                    {
                        images = new List<byte[]>();
                        device.States[DFU_IMAGES_STATE] = images;
                    }

                    ((List<byte[]>)images).Add(image);
                }

                return DfuResultCode.Success;
            });
        }

        public bool StartManifest()
        {
            return Run(DfuOperation.Manifest, device =>
            {
                // The device runs its new firmware: it leaves DFU mode.
                SimulatedDevices.Unplug(device.DevicePath);
                return DfuResultCode.Success;
            });
        }

        public void Dispose()
        {
            this.deviceName = null;
        }

        private bool Run(DfuOperation operation, Func<SimulatedDevice, DfuResultCode> work)
        {
            SimulatedDevice device = this.deviceName == null ? null : SimulatedDevices.Find(this.deviceName);
            if (!IsDfuDevice(device))
            {
                return false;
            }

            var thread = new Thread(() =>
            {
                Callback(() => this.startedDelegate?.Invoke(DfuState.DfuIdle, DfuResultCode.Success, operation));
                DfuResultCode result = work(device);
                DfuState state = operation == DfuOperation.Manifest ? DfuState.DfuManifest : DfuState.DfuIdle;
                Callback(() => this.completedDelegate?.Invoke(state, result, operation));
            });
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        private static void Callback(Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("DfuApi: callback threw " + ex);
            }
        }

        private static bool IsDfuDevice(SimulatedDevice device)
        {
            object mode;
            return device != null && device.States.TryGetValue(DFU_MODE_STATE, out mode) && DFU_MODE.Equals(mode);
        }

        /// <summary>
        /// The length of the file's valid DFU suffix, or 0 when it has none.
        /// </summary>
        private static int GetSuffixLength(byte[] data)
        {
            if (data.Length < DFU_SUFFIX_LENGTH)
            {
                return 0;
            }

            int suffix = data.Length - DFU_SUFFIX_LENGTH;
            int length = data[suffix + 11];
            if (data[suffix + 8] != 'U' || data[suffix + 9] != 'F' || data[suffix + 10] != 'D' || length < DFU_SUFFIX_LENGTH || length > data.Length)
            {
                return 0;
            }

            uint storedCrc = BitConverter.ToUInt32(data, data.Length - 4);
            return DfuCrc(data, data.Length - 4) == storedCrc ? length : 0;
        }

        /// <summary>
        /// The CRC of a DFU suffix: CRC-32 over the file up to the CRC field, without the final
        /// inversion.
        /// </summary>
        private static uint DfuCrc(byte[] data, int count)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }

            return crc;
        }
    }
}
