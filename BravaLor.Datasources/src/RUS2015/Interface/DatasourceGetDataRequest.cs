/*
 * Data request adding a Size setting that defaults to 100 and is stored separately from the
 * inherited RequestSize.
 */
namespace BravaLor.Datasources.RUS2015.Interface
{
    public class DatasourceGetDataRequest : DatasourceDataRequest
    {
        private int size = 100;
        public int Size
        {
            get { return this.size; }
            set { this.size = value; }
        }
    }
}
