/*
 * Event data carrying an untyped batch of data objects plus tenant, integration and reference
 * strings.
 */
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceNextDataEventArgs : DatasourceHashEventArgs
    {
        public IEnumerable<object> Data { get; set; }
    }
}
