/*
 * Progress event data: a count, plus a percentage and an estimated remaining time that may be null
 * when they cannot be computed.
 */
using System;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceProgressEventArgs : DatasourceEventArgs
    {
        public int Progress { get; set; }
        public double? Percentage { get; set; }
        public TimeSpan? ETA { get; set; }
    }
}
