/*
 * Event data handing an IterationStatistics instance, with its counts and timings, to handlers.
 */
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceIterationStatisticsEventArgs : DatasourceEventArgs
    {
        public IterationStatistics Statistics { get; set; }
    }
}
