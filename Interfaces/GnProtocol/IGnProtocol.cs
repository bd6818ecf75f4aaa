namespace GnProtocol
{
    /// <summary>
    /// The maker's packet protocol to a device's subsystems, each addressed by its GNP address.
    /// </summary>
    public interface IGnProtocol
    {
        /// <summary>
        /// Sends the request and blocks until the device's response arrives; errors throw.
        /// </summary>
        GnpPacket SendGnProtocolPacketAndWaitForResponse(GnpPacket request);
    }
}
