using System;

namespace FirmwareUpdateApi
{
    /// <summary>
    /// A GN protocol event packet received from the device.
    /// </summary>
    public class GnpInputEventArgs : EventArgs
    {
        public GnpInputEventArgs(int command, byte[] data)
        {
            this.Command = command;
            this.Data = data;
        }

        public int Command { get; private set; }

        /// <summary>
        /// The packet's data; the first byte is the sub command.
        /// </summary>
        public byte[] Data { get; private set; }
    }
}
