/*
 * Contract for a data source that reports its work through events: status changes, progress, log
 * lines, each batch of data, iteration statistics, and the cancelled, failed and completed
 * outcomes. GetInfo takes its request as a JSON string and returns an untyped object. GetData
 * returns its result directly. Export returns nothing, so its outcome arrives only through the
 * events. Cancel asks a running operation to stop, and LogLevel sets how much is logged.
 */
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;
using System;


namespace BravaLor.Datasources.RUS2015.Interface
{
    public interface IDatasource
    {
        event EventHandler<DatasourceStatusChangedEventArgs> OnStatusChanged;
        event EventHandler<DatasourceProgressEventArgs> OnProgress;
        event EventHandler<DatasourceProgressInfoEventArgs> OnProgressInfo;
        event EventHandler<DatasourceLogEventArgs> OnLog;
        event EventHandler<DatasourceNextDataEventArgs> OnNextData;
        event EventHandler<DatasourceCancelledEventArgs> OnCancelled;
        event EventHandler<DatasourceFailedEventArgs> OnFailed;
        event EventHandler<DatasourceCompletedEventArgs> OnCompleted;
        event EventHandler<DatasourceIterationStatisticsEventArgs> OnIterationStatistics;
        DatasourceLogLevel LogLevel { get; set; }
        object GetInfo(string JsonDatasourceGetInfoRequest);
        DatasourceGetDataResult GetData(DatasourceGetDataRequest Request);
        void Export(DatasourceExportRequest Request);
        void Cancel();
    }
}
