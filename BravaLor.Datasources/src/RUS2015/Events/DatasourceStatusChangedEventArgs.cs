/*
 * Event data carrying a DatasourceStatus value alongside the inherited integration and reference
 * identifiers.
 */
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceStatusChangedEventArgs : DatasourceEventArgs
    {
        public DatasourceStatus Status { get; set; }
    }
}
