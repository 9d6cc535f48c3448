/*
 * Declares the contract a data source implements. Callers start an export, request previews or
 * info, and can cancel. Added and deleted data, progress, status, logs, local settings and
 * failures come back through events rather than return values.
 */
using System;

namespace BravaLor.Datasource2
{
    public interface IDatasource
    {
        void Cancel();

        /// <summary>
        /// When aPortionSize is omitted, callers get portions of 10000.
        /// </summary>
        void Export(TDatasourceSchedulerUpdateTask aSchedulerUpdateTask, bool aFullImport, int aPortionSize = 10000);

        TDatasourceGetDataResult GetData(TDatasourceDataPreviewRequest aRequest);

        object GetInfo(string aJsonDatasourceGetInfoRequest);

        /// <summary>
        /// SecurityToken is the only settable member, so callers can replace it on an existing
        /// instance.
        /// </summary>
        string SecurityToken { get; set; }

        string IntegrationGuid { get; }

        string Reference { get; }

        bool Updating { get; }

        event EventHandler<TDatasourceAddDataEventArgs> OnAddData;

        event EventHandler<TDatasourceInvalidAuthorizationEventArgs> OnInvalidAuthorization;

        event EventHandler<TDatasourceCancelledEventArgs> OnCancelled;

        event EventHandler<TDatasourceCompletedEventArgs> OnCompleted;

        event EventHandler<TDatasourceDeleteDataEventArgs> OnDeleteData;

        event EventHandler<TDatasourceFailedEventArgs> OnFailed;

        event EventHandler<TDatasourceLocalSettingEventArgs> OnLocalSettingRead;

        event EventHandler<TDatasourceLocalSettingEventArgs> OnLocalSettingWrite;

        event EventHandler<TDatasourceLogEventArgs> OnLog;

        event EventHandler<TDatasourceProgressInfoEventArgs> OnProgressInfo;

        event EventHandler<TDatasourcePurgeEventArgs> OnPurge;

        event EventHandler<TDatasourceStatusChangedEventArgs> OnStatusChanged;
    }
}
