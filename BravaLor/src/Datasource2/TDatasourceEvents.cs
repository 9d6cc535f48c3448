/*
 * Event argument types through which a datasource reports data portions, deletions, progress,
 * status, logs, failures and settings to its host, each carrying the integration guid and
 * reference from the common base.
 */
using System.Collections.Generic;

namespace BravaLor.Datasource2
{
    public class TDatasourceEventArgs : System.EventArgs
    {
        public string IntegrationGuid { get; set; }
        public string Reference { get; set; }
    }

    public class TDatasourceAddDataEventArgs : TDatasourceEventArgs
    {
        /// <summary>
        /// Each entry names a compressed bulk insert file and its record count, the kind of path
        /// TDatasourceSupport.SaveBulkInsertFile returns.
        /// </summary>
        public List<TDatasourceBulkInsertFileInfo> BulkInsertFiles { get; set; }
    }

    public class TDatasourceCancelledEventArgs : TDatasourceEventArgs
    {
    }

    public class TDatasourceCancellingEventArgs : TDatasourceEventArgs
    {
    }

    public class TDatasourceCompletedEventArgs : TDatasourceEventArgs
    {
        public int TotalCount { get; set; }
    }

    public class TDatasourceDeleteDataEventArgs : TDatasourceEventArgs
    {
        /// <summary>
        /// Same set type as TDeltaManager.DeleteIntegrationHashes, whose strings are decimal RusId
        /// values, so that set can be assigned directly.
        /// </summary>
        public HashSet<string> Data { get; set; }
    }

    public class TDatasourceFailedEventArgs : TDatasourceEventArgs
    {
        public string Error { get; set; }
        public string UserFriendlyMessage { get; set; }
        public string HelpInfo { get; set; }
    }

    public class TDatasourceInvalidAuthorizationEventArgs : TDatasourceEventArgs
    {
        public string DatasourceSettings { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class TDatasourceLocalSettingEventArgs : TDatasourceEventArgs
    {
        public string Identifier { get; set; }
        public string Value { get; set; }
        public string LegacyRegistryKey { get; set; }
    }

    public class TDatasourceLogEventArgs : TDatasourceEventArgs
    {
        public TDatasourceLogLevelEnum Level { get; set; }
        public string Message { get; set; }
    }

    public class TDatasourceNextDataEventArgs : TDatasourceEventArgs
    {
        /// <summary>
        /// Same set type that TDeltaManager.NextData takes and returns, so a portion can be
        /// filtered before it is passed on.
        /// </summary>
        public HashSet<TBulkInsertRecord> Data { get; set; }
    }

    public class TDatasourceNumberSettings
    {
        public string AreaCode { get; set; }
        public string CountryCode { get; set; }
    }

    public class TDatasourcePurgeEventArgs : TDatasourceEventArgs
    {
    }

    public class TDatasourceProgressInfoEventArgs : TDatasourceEventArgs
    {
        public TDatasourceStatusEnum Status { get; set; }
        public string FailReason { get; set; }
        /// <summary>
        /// Nullable so a missing value can be told apart from zero; TotalRecords is explicitly null
        /// until set.
        /// </summary>
        public int? Progress { get; set; }
        public int? TotalRecords { get; set; } = null;
        public string ProgressUrl { get; set; }
        /// <summary>
        /// Starts at zero, unlike the nullable counters above.
        /// </summary>
        public int InsertCount { get; set; } = 0;
    }

    public class TDatasourceStatusChangedEventArgs : TDatasourceEventArgs
    {
        public TDatasourceStatusEnum Status { get; set; }
    }

}
