/*
 * Marks whether MainWindow logged a conversation event as sent or received.
 */
namespace VendconnectTestApp {
    public enum LogEventType {
        TxPacket, RxPacket
    }
}
