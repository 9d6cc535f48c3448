/*
 * Event data that adds a TotalCount to the inherited IntegrationGuid and Reference.
 */
namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceCompletedEventArgs : DatasourceEventArgs
    {
        public int TotalCount { get; set; }
    }
}
