/*
 * Event data carrying a sequence of hash strings plus the inherited tenant, integration and
 * reference strings.
 */
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceDeleteHashesEventArgs : DatasourceHashEventArgs
    {
        public IEnumerable<string> Hashes { get; set; }
    }
}
