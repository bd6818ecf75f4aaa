using System;

namespace FirmwareUpdateApi
{
    /// <summary>
    /// The device an updater talks to over the GN protocol: a USB device, or the dongle through
    /// which an over-the-air headset is reached. Handed in by the updater's caller.
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// Raised when the device is unplugged.
        /// </summary>
        event EventHandler DeviceRemoved;

        /// <summary>
        /// Raised for each GN protocol event packet the device sends.
        /// </summary>
        event EventHandler<GnpInputEventArgs> GnpEventDataReceived;

        /// <summary>
        /// The firmware version of the device's main processor.
        /// </summary>
        Version FirmwareVersion { get; }

        /// <summary>
        /// The USB product id the device has in firmware update mode; throws when the device has
        /// no firmware update feature.
        /// </summary>
        int FirmwareUpdateModeProductId { get; }

        /// <summary>
        /// The firmware version of the subsystem at the GNP address; throws when it cannot be read.
        /// </summary>
        Version GetFirmwareVersion(int gnpAddress);

        int GetLanguageCode(int gnpAddress);

        Version GetGraphicsFirmwareVersion(int gnpAddress);

        Version GetLanguagePackFirmwareVersion(int gnpAddress);

        int GetLanguagePackRegion(int gnpAddress);

        /// <summary>
        /// Sends a GNP read request and returns the data of the device's reply.
        /// </summary>
        byte[] SendGnpReadPacket(int gnpAddress, int command, byte[] data);

        void SendGnpWritePacket(int gnpAddress, int command, byte[] data);

        void SendGnpEventPacket(int gnpAddress, int command, byte[] data);
    }
}
