// Stand-in for the STM32 DFU library of the microcontroller's vendor and its .NET wrapper: finds
// a device in the microcontroller's DFU mode and erases and writes a firmware file to it on its
// own thread, reporting through the progress handler.
// The devices are the simulated devices of FenlarioHidDevice.SimulatedDevices: a device in this
// DFU mode has the state "DfuMode" = "STM". Each file written is added to the device's state
// "DfuImages" (a List<byte[]>).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FenlarioHidDevice;

namespace StDfuWrapper
{
    public enum Status
    {
        Idle,
        EraseWrite_InProgress,
        Finished,
        Erase_Failed,
        Write_Failed,
        HAL_Error
    }

    public enum ReturnCode
    {
        OK,
        DeviceNotFound,
        FileNotFound
    }

    public delegate void ProgressHandler(Status status, int percent, uint stErrorCode);

    public class StDfuApi
    {
        public const string DFU_MODE_STATE = "DfuMode";
        public const string DFU_MODE = "STM";
        public const string DFU_IMAGES_STATE = "DfuImages";

        private const int PAGE_SIZE = 2048;
        // The time the flash takes to erase.
        private const int ERASE_TIME_MS = 50;

        private ProgressHandler progressHandler;

        public void SetProgressHandler(ProgressHandler handler)
        {
            this.progressHandler = handler;
        }

        /// <summary>
        /// The device path of the device in DFU mode with these ids, or null when there is none.
        /// </summary>
        public string GetUsbDevicePath(int vendorId, int productId)
        {
            SimulatedDevice device = SimulatedDevices.All.FirstOrDefault(d => IsDfuDevice(d) && d.VendorId == vendorId && d.ProductId == productId);
            return device == null ? null : device.DevicePath;
        }

        /// <summary>
        /// Starts erasing the device's flash and writing the file to it.
        /// </summary>
        public ReturnCode FirmwareUpdate(int vendorId, int productId, string devicePath, string file)
        {
            SimulatedDevice device = SimulatedDevices.Find(devicePath);
            if (!IsDfuDevice(device) || device.VendorId != vendorId || device.ProductId != productId)
            {
                return ReturnCode.DeviceNotFound;
            }

            if (!File.Exists(file))
            {
                return ReturnCode.FileNotFound;
            }

            byte[] image = File.ReadAllBytes(file);
            var thread = new Thread(() =>
            {
                Thread.Sleep(ERASE_TIME_MS);
                Report(Status.EraseWrite_InProgress, 0);
                for (int written = 0; written < image.Length;)
                {
                    if (SimulatedDevices.Find(devicePath) != device)
                    {
                        Report(Status.Write_Failed, 100 * written / image.Length);
                        return;
                    }

                    written = Math.Min(written + PAGE_SIZE, image.Length);
                    Report(Status.EraseWrite_InProgress, 100 * written / image.Length);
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

                Report(Status.Finished, 100);
            });
            thread.IsBackground = true;
            thread.Start();
            return ReturnCode.OK;
        }

        private void Report(Status status, int percent)
        {
            try
            {
                this.progressHandler?.Invoke(status, percent, 0);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("StDfuApi: progress handler threw " + ex);
            }
        }

        private static bool IsDfuDevice(SimulatedDevice device)
        {
            object mode;
            return device != null && device.States.TryGetValue(DFU_MODE_STATE, out mode) && DFU_MODE.Equals(mode);
        }
    }
}
