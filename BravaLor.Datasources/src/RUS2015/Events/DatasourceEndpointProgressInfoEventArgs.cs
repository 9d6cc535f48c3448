/*
 * Progress from one endpoint, with a total that is null when unknown; not derived from
 * DatasourceEventArgs.
 */
namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceEndpointProgressInfoEventArgs
    {
        public int Progress { get; set; }
        public int? TotalRecords { get; set; }
    }
}
