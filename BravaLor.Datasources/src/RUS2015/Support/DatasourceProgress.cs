/*
 * Holds progress figures for a multi-step run and derives from them an overall percentage and a
 * smoothed estimate of the remaining time. Callers set Steps, StepProgress, the endpoint counts
 * and Elapsed_Total, then call CalculatePercentage and CalculateETA. Each method sets its result
 * to null when the endpoint total is unknown or the counts fall outside the range it needs.
 */
using System;

namespace BravaLor.Datasources.RUS2015.Support
{
    internal class DatasourceProgress
    {
        public DatasourceProgress()
        {
            // These defaults describe a single step already in progress, so the step offset in
            // CalculatePercentage starts at zero.
            this.StepProgress = 1;
            this.Steps = 1;
        }

        public string Info { get; set; }

        public int EndpointProgress { get; set; }
        public int? EndpointTotalRecords { get; set; }

        public int StepProgress { get; set; }
        public int Steps { get; set; }

        public TimeSpan Elapsed_Initialize { get; set; }
        public TimeSpan Elapsed_AutoDetectFields { get; set; }
        public TimeSpan Elapsed_ReadData { get; set; }
        public TimeSpan Elapsed_BuildNumberReplicationRecords { get; set; }
        public TimeSpan Elapsed_CalculateNewHashRecords { get; set; }
        public TimeSpan Elapsed_Total { get; set; }

        public TimeSpan? ETA { get; set; }
        public double? Percentage { get; set; }

        public void CalculatePercentage()
        {
            if ((EndpointTotalRecords != null) && (EndpointProgress <= EndpointTotalRecords))
            {
                // Example: 3 steps, on step 2, with 50 of 200 records read. stepSize is
                // round(33.3) = 33 and the offset is 33. The endpoint share is 25, so Percentage
                // is round(33 + 0.25 * 33) = round(41.25) = 41.
                var stepSize = Math.Round((1d / Steps) * 100d);
                var stepOffset = (StepProgress - 1) * stepSize;
                var endpointPercentage = Math.Round(((double)EndpointProgress / (double)EndpointTotalRecords.Value) * 100d);
                this.Percentage = Math.Round(stepOffset + (endpointPercentage / 100) * stepSize);
            }
            else
            {
                Percentage = null;
            }
        }

        public void CalculateETA()
        {
            if ((EndpointTotalRecords != null) && (EndpointProgress > 0) && (EndpointProgress < EndpointTotalRecords))
            {
                // Requires progress above zero to avoid dividing by zero. It averages elapsed
                // ticks per record, scales that to the full total and subtracts the elapsed time.
                // Example: 10 s for 25 of 100 records gives 40 s in total, so 30 s remain.
                var avgTicks = this.Elapsed_Total.Ticks / this.EndpointProgress;
                var totalTicks = avgTicks * EndpointTotalRecords;
                var total = new TimeSpan(totalTicks.Value);

                var remaining = total.Subtract(this.Elapsed_Total);

                if (ETA.HasValue)
                {
                    // When an earlier estimate exists, the new one is the mean of the old and
                    // fresh values, which damps jumps; for example, an old 40 s and a fresh 30 s
                    // give 35 s.
                    ETA = new TimeSpan(ETA.Value.Add(remaining).Ticks / 2);
                }
                else
                {
                    this.ETA = remaining;
                }
            }
            else
            {
                ETA = null;
            }
        }
    }
}
