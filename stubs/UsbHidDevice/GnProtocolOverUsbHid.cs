// Stand-in for the maker's GN protocol transport over HID reports: hands each request to the
// simulated device (FenlarioHidDevice.SimulatedDevices) at the opened HID device's path and
// returns the device's response.
using System;
using System.IO;
using FenlarioHidDevice;
using GnProtocol;
using UsbHidDeviceInterface;

namespace GnProtocolOverUsbHid
{
    public class GnProtocolOverUsbHid : IGnProtocol, IDisposable
    {
        private readonly UsbHidDevice.UsbHidDevice device;
        private bool disposed;

        public GnProtocolOverUsbHid(IUsbHidDevice device)
        {
            this.device = (UsbHidDevice.UsbHidDevice)device;
        }

        public GnpPacket SendGnProtocolPacketAndWaitForResponse(GnpPacket request)
        {
            if (this.disposed || !this.device.IsOpen)
            {
                throw new ObjectDisposedException("GnProtocolOverUsbHid");
            }

            SimulatedDevice simulatedDevice = SimulatedDevices.Find(this.device.DevicePath);
            if (simulatedDevice == null)
            {
                throw new IOException("Device not connected: " + this.device.DevicePath);
            }

            return simulatedDevice.HandleGnpPacket(request);
        }

        public void Dispose()
        {
            this.disposed = true;
        }
    }
}
