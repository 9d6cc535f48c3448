/*
 * Event data carrying HashRecord items, each pairing a hash string with its source object, in the
 * shape HashFile.NewHashRecords returns.
 */
using BravaLor.Datasources.RUS2015.Utilities;
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceNewHashRecordsEventArgs : DatasourceHashEventArgs
    {
        public IEnumerable<HashRecord> Records { get; set; }
    }
}
