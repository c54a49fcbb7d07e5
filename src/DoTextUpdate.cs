/*
 * Lets MainWindow's text output methods re-invoke themselves on the UI thread through
 * Dispatcher.Invoke.
 */
namespace VendconnectTestApp {
    public delegate void DoTextUpdate(string s);
}
