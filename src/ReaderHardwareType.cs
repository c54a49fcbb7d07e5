/*
 * Tells the first and second generations of reader hardware apart.
 */
namespace VendconnectTestApp {
    public enum ReaderHardwareType {
        FirstGeneration,
        SecondGeneration
    }
}
