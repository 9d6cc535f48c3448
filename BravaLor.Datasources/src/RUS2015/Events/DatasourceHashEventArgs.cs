/*
 * Adds a TenantGuid to the base event data; the hash-related event types derive from this class.
 */
using BravaLor.Datasources.RUS2015.Utilities;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceHashEventArgs : DatasourceEventArgs
    {
        public string TenantGuid { get; set; }
    }
}
