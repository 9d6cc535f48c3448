/*
 * Tracks time since construction: Elapsed_Total subtracts the stored UTC start from the current
 * UTC time on every read.
 */
using System;

namespace BravaLor.Datasources.RUS2015
{
    public class DatasourceStatistics
    {
        private readonly DateTime startTime;

        public DatasourceStatistics()
        {
            this.startTime = DateTime.UtcNow;
        }

        public TimeSpan Elapsed_Total
        {
            get { return DateTime.UtcNow.Subtract(this.startTime); }
        }
    }
}
