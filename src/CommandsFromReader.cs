/*
 * Names the command types a reader can send to this server, covering sessions, vend outcomes, boot
 * records, machine enable and disable, and errors.
 */
namespace VendconnectTestApp
{
    public enum CommandsFromReader {
        Identity,
        VendRequest,
        VendSuccess,
        VendFailed,
        BootRecord,
        CancelSession,
        ConfirmCancel,
        VendingMachineEnable,
        VendingMachineDisable,
        VendingMachineDisableByHealthControl,
        Error
    };
}
