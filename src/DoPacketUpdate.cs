/*
 * Lets MainWindow.DisplayPacket re-invoke itself on the UI thread through Dispatcher.Invoke.
 */
namespace VendconnectTestApp  {
    public delegate void DoPacketUpdate(Packet thePacket);
}
