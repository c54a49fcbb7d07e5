/*
 * Handler signature for a text message, matching MainWindow's informational and error display
 * methods.
 */
namespace VendconnectTestApp
{
    public delegate void InformationalEvent(string info);
}
