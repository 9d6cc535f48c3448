/*
 * Pairs a record's hex SHA-256 hash, as built by HashFile, with the original object.
 */
namespace BravaLor.Datasources.RUS2015.Utilities
{
    public class HashRecord
    {
        public string Hash { get; set; }
        public object Data { get; set; }
    }
}
