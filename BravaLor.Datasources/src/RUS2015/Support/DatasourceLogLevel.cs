/*
 * Verbosity for IDatasource.LogLevel, valued 0 for Off through 5 for Trace.
 */
namespace BravaLor.Datasources.RUS2015.Support
{
    public enum DatasourceLogLevel
    {
        Off,
        Error,
        Warning,
        Info,
        Debug,
        Trace,
    }
}
