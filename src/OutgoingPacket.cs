/*
 * Handler signature taking an outgoing packet, matching MainWindow.LogOutgoingPacket for logging
 * sent traffic.
 */
namespace VendconnectTestApp
{
    public delegate void OutgoingPacket(PacketToReader command);
}
