/*
 * Export request adding tenant and integration GUIDs, a page size defaulting to 1000, and a
 * FullImport flag that stays false unless set.
 */
namespace BravaLor.Datasources.RUS2015.Interface
{
    public class DatasourceExportRequest : DatasourceDataRequest
    {
        public string TenantGuid { get; set; }
        public string IntegrationGuid { get; set; }

        private int pageSize = 1000;
        public int PageSize
        {
            get { return this.pageSize; }
            set { this.pageSize = value; }
        }

        private bool fullImport = false;
        public bool FullImport
        {
            get { return this.fullImport; }
            set { this.fullImport = value; }
        }
    }
}
