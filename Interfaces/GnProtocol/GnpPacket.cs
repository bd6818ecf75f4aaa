using System;

namespace GnProtocol
{
    /// <summary>
    /// One GN protocol packet: a command for the subsystem at the destination address and its data.
    /// </summary>
    public class GnpPacket
    {
        public enum PacketType
        {
            C,
            Cack,
            Put
        }

        public Byte Command { get; set; }

        public PacketType Type { get; set; }

        public Byte DestinationAddress { get; set; }

        public Int32 SequenceNumber { get; set; }

        public Byte[] Data { get; set; }
    }
}
