/*
 * Callback signature that receives an updated balance as an integer.
 */
namespace VendconnectTestApp {
    public delegate void BalanceUpdate(int newBalance);
}
