/*
 * Combines a DatasourceStatus and an info text with optional progress and total counts, either of
 * which may be null when not known.
 */
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceProgressInfoEventArgs : DatasourceEventArgs
    {
        public DatasourceStatus Status { get; set; }
        public string Info { get; set; }
        public int? Progress { get; set; }
        public int? TotalRecords { get; set; }
    }
}
