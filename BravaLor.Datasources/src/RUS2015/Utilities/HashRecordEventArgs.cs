/*
 * Event data exposing HashRecord items through a public field rather than a property.
 */
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015.Utilities
{
    public class HashRecordEventArgs : System.EventArgs
    {
        public IEnumerable<HashRecord> HashData;
    }
}
