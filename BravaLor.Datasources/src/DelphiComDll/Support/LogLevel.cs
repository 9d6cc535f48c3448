/*
 * Log verbosity levels with implicit values 0 (Off) through 5 (Trace).
 */
namespace BravaLor.Datasources.DelphiComDll.Support
{
    public enum LogLevel
    {
        Off,
        Error,
        Warning,
        Info,
        Debug,
        Trace,
    }
}
