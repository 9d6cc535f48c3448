/*
 * Describes one field: its identifier, a display label and its DatasourceFieldType.
 */
namespace BravaLor.Datasources.RUS2015.Support
{
    public class DatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public DatasourceFieldType FieldType { get; set; }
    }
}
