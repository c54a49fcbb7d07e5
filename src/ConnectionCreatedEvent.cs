/*
 * Callback raised with the conversation object for a newly created connection.
 */
namespace VendconnectTestApp
{
    public delegate void ConnectionCreatedEvent(VendconnectServerConversation conv);
}
