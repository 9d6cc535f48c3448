/*
 * Adds no members, so handlers receive only the inherited IntegrationGuid and Reference.
 */
namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceCancelledEventArgs : DatasourceEventArgs
    {
    }
}
