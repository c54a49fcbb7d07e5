/*
 * Names the commands this server sends to a reader during a vend session.
 */
namespace VendconnectTestApp
{
    public enum CommandsToReader
    {
        StartSession,
        VendDenied,
        VendApproved,
        Message,
        EndSession
    };
}
