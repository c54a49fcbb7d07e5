/*
 * Names the error conditions around time, display, balance, receive overflow, PIN and length.
 */
namespace VendconnectTestApp {
    public enum Errors {
        TimeOutOfBounds,
        InvalidTimeCharacter,
        InvalidDisplayCharacter,
        BalanceSignMissing,
        InvalidBalanceCharacter,
        RxOverflow,
        PIN,
        IncorrectLength,
    }
}
