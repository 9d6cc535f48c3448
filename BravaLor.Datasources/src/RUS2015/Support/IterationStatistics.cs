/*
 * Records counts and durations for one iteration. Construction stamps the UTC start, callers fill
 * in the counts and per-stage timings, and Stop stamps the end and fixes Elapsed_Total. Until Stop
 * runs, End is the default DateTime and Elapsed_Total is zero.
 */
using System;

namespace BravaLor.Datasources.RUS2015.Support
{
    public class IterationStatistics
    {
        private readonly DateTime startTime;
        private DateTime endTime;
        private TimeSpan elapsedTotal;

        public IterationStatistics()
        {
            this.startTime = DateTime.UtcNow;
        }

        public DateTime Start
        {
            get { return this.startTime; }
        }

        public DateTime End
        {
            get { return this.endTime; }
        }

        public int Count_ReadData { get; set; }
        public int Count_NumberReplicationRecords { get; set; }
        public int Count_NewHashRecords { get; set; }

        public TimeSpan Elapsed_ReadData { get; set; }
        public TimeSpan Elapsed_BuildNumberReplicationRecords { get; set; }
        public TimeSpan Elapsed_CalculateNewHashRecords { get; set; }
        public TimeSpan Elapsed_Total { get { return this.elapsedTotal; } }

        /// <summary>
        /// Calling Stop again moves End forward and recomputes the total from the same start.
        /// </summary>
        public void Stop()
        {
            this.endTime = DateTime.UtcNow;
            this.elapsedTotal = this.endTime.Subtract(this.startTime);
        }
    }
}
