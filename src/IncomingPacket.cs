/*
 * Handler signature taking a reader packet, matching MainWindow.LogIncomingPacket for logging
 * received traffic.
 */
namespace VendconnectTestApp
{
    public delegate void IncomingPacket(PacketFromReader command);
}
