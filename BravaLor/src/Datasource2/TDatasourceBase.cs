/*
 * Runs the shared lifecycle of a datasource plug-in. The subclass registers its fields through
 * AddDatasourceField and appends rows in AddDatasourceRows. GetData, Export and GetInfo each set
 * the event identity, call InitializeDatasource and then drive those overrides. Export turns each
 * portion of rows into phone-number records, filters them through TDeltaManager against the
 * integration's hash file, and hands the returned records to the host as one bulk file per
 * portion. Every event passes through IdentifyEvent, and PerformHttpRequest gives plug-ins a
 * repeating HTTP call that they can steer through PerformHttpRequestBeforeRepeat and CopyRequest.
 */
using BravaLor.GeneralLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace BravaLor.Datasource2
{
    /// <summary>
    /// Base of every Datasource2 plug-in. The plug-in supplies its fields and reads its rows; this
    /// class runs the preview, the import with its delta and the info request around them, and
    /// reports to the scheduler through the IDatasource events.
    /// </summary>
    public abstract class TDatasourceBase : IDatasource
    {
        /// <summary>
        /// CreateFields clears this list before each use and the subclass fills it, so its order is
        /// the column order that BulkInsertRecords uses to index each row.
        /// </summary>
        private readonly List<TDatasourceField> mDatasourceFields = new List<TDatasourceField>();
        /// <summary>
        /// Holds the last status raised through OnStatusChanged, so SetStatus raises nothing for a
        /// repeat; it starts at Idle, so the first Initializing does raise an event.
        /// </summary>
        private TDatasourceStatusEnum mStatus = TDatasourceStatusEnum.Idle;
        private string mIntegrationGuid = "";
        private string mReference = "";
        private string mProgressUrl = "";
        /// <summary>
        /// Holds the message of the last Error-level log, which CheckFailed uses when Failed is set
        /// without a FailReason.
        /// </summary>
        private string mLastError = "";
        /// <summary>
        /// Counts the records handed out by the current Export; it is reset at its start and
        /// reported in progress events and OnCompleted.
        /// </summary>
        private int mInsertCount = 0;
        /// <summary>
        /// True only while Export runs; Cancel reads it to choose between flagging the loop and
        /// reporting the cancellation at once.
        /// </summary>
        private bool mUpdating = false;
        /// <summary>
        /// The Export loop reads this once per portion, so a cancel only takes effect after the
        /// running AddDatasourceRows call returns.
        /// </summary>
        private bool mCancelled = false;

        /// <summary>
        /// A subclass sets this to stop a run; GetData and Export check it through CheckFailed
        /// after reading rows, and InitializeDatasource clears it.
        /// </summary>
        protected bool Failed { get; set; }
        protected string FailReason { get; set; }

        public string SecurityToken { get; set; }
        public string IntegrationGuid { get { return mIntegrationGuid; } }
        public string Reference { get { return mReference; } }
        public bool Updating { get { return mUpdating; } }

        public event EventHandler<TDatasourceAddDataEventArgs> OnAddData;
        public event EventHandler<TDatasourceInvalidAuthorizationEventArgs> OnInvalidAuthorization;
        public event EventHandler<TDatasourceCancelledEventArgs> OnCancelled;
        public event EventHandler<TDatasourceCompletedEventArgs> OnCompleted;
        public event EventHandler<TDatasourceDeleteDataEventArgs> OnDeleteData;
        public event EventHandler<TDatasourceFailedEventArgs> OnFailed;
        public event EventHandler<TDatasourceLocalSettingEventArgs> OnLocalSettingRead;
        public event EventHandler<TDatasourceLocalSettingEventArgs> OnLocalSettingWrite;
        public event EventHandler<TDatasourceLogEventArgs> OnLog;
        public event EventHandler<TDatasourceProgressInfoEventArgs> OnProgressInfo;
        public event EventHandler<TDatasourcePurgeEventArgs> OnPurge;
        public event EventHandler<TDatasourceStatusChangedEventArgs> OnStatusChanged;

        /// <summary>
        /// Appends rows, one string per field in CreateDatasourceFields order. True while more rows
        /// remain.
        /// </summary>
        protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList);

        /// <summary>
        /// Must register fields through AddDatasourceField; it runs once per GetData or Export,
        /// after InitializeDatasource and on a cleared list.
        /// </summary>
        protected abstract void CreateDatasourceFields();

        protected void AddDatasourceField(TDatasourceField aField)
        {
            mDatasourceFields.Add(aField);
        }

        /// <summary>
        /// Every override calls this first.
        /// </summary>
        protected virtual void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            // Clearing these stops a failure from an earlier run from carrying over; an override
            // that skips the base call keeps the old FailReason, which Export's catch would then
            // report instead of the new exception message.
            Failed = false;
            FailReason = "";
            mLastError = "";
            SetStatus(TDatasourceStatusEnum.Initializing);
        }

        /// <summary>
        /// Null means the total is unknown: GetData reports it as -1, and it is passed unchanged to
        /// AddDatasourceRows and to progress events.
        /// </summary>
        protected virtual int? GetTotal()
        {
            return null;
        }

        /// <summary>
        /// Runs after InitializeDatasource and before the fields are created; returning false makes
        /// GetData throw and makes Export fail with "Invalid data request".
        /// </summary>
        protected virtual bool ValidateGetDataRequest(TDatasourceDataRequest aRequest)
        {
            return true;
        }

        /// <summary>
        /// Receives only the Info string, after InitializeDatasource has run on the request's
        /// settings.
        /// </summary>
        protected virtual object DatasourceGetInfo(string aInfo)
        {
            return null;
        }

        /// <summary>
        /// Called before a request is sent again; false stops the repeat.
        /// </summary>
        protected virtual bool PerformHttpRequestBeforeRepeat(WebExceptionStatus aResponseStatus, HttpStatusCode? aResponseCode, string aResponseBody)
        {
            return true;
        }

        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aMessage)
        {
            // An error message is also kept so that CheckFailed can report it when no FailReason
            // was set.
            if (aLevel == TDatasourceLogLevelEnum.Error)
            {
                mLastError = aMessage;
            }
            OnLog?.Invoke(this, IdentifyEvent(new TDatasourceLogEventArgs() { Level = aLevel, Message = aMessage }));
        }

        protected void FireProgressInfoEvent(TDatasourceStatusEnum aStatus, int? aProgress, int? aTotal)
        {
            // The status is set first, so OnStatusChanged, when the status differs, comes before
            // OnProgressInfo; the arguments carry the current FailReason, progress URL and running
            // insert count.
            SetStatus(aStatus);
            OnProgressInfo?.Invoke(this, IdentifyEvent(new TDatasourceProgressInfoEventArgs()
            {
                Status = aStatus,
                FailReason = FailReason,
                Progress = aProgress,
                TotalRecords = aTotal,
                ProgressUrl = mProgressUrl,
                InsertCount = mInsertCount
            }));
        }

        /// <summary>
        /// True with the body on a success status. On a WebException the status, code and error body
        /// are filled in and false is returned, unless the code is one of aGoodStatusCodes (or the
        /// connection closed and aRerequestOnConnectionCloseError is set) and a wait is left: then a
        /// copy of the request (same URI, method and headers) is sent after that wait.
        /// </summary>
        protected bool PerformHttpRequest(HttpWebRequest request, HttpStatusCode[] aGoodStatusCodes, bool aRerequestOnConnectionCloseError, bool aLogResponseBody, int[] aRetryWaitLengths, ref WebExceptionStatus aWebExceptionStatus, ref HttpStatusCode? aHttpStatusCode, ref string aResult)
        {
            // _Try counts failed attempts. With aRetryWaitLengths {1000, 5000}, a repeatable
            // failure waits 1000 ms and resends, then waits 5000 ms and resends; on a third
            // failure _Try is 2, equal to the length, so false is returned. An empty array gives
            // no repeat.
            for (int _Try = 0; ; _Try++)
            {
                try
                {
                    using (HttpWebResponse _Response = (HttpWebResponse)request.GetResponse())
                    using (StreamReader _Reader = new StreamReader(_Response.GetResponseStream()))
                    {
                        aWebExceptionStatus = WebExceptionStatus.Success;
                        aHttpStatusCode = _Response.StatusCode;
                        aResult = _Reader.ReadToEnd();
                    }
                    if (aLogResponseBody)
                    {
                        FireLogEvent(TDatasourceLogLevelEnum.Trace, request.Method + " " + request.RequestUri + " response: " + aResult);
                    }
                    return true;
                }
                catch (WebException e)
                {
                    aWebExceptionStatus = e.Status;
                    // This is null when the exception carries no HTTP response; then only the
                    // closed-connection rule can cause a repeat.
                    aHttpStatusCode = (e.Response as HttpWebResponse)?.StatusCode;
                    aResult = null;
                    // The error body is read so the caller and PerformHttpRequestBeforeRepeat can
                    // inspect it; without a response it stays null.
                    if (e.Response != null)
                    {
                        using (StreamReader _Reader = new StreamReader(e.Response.GetResponseStream()))
                        {
                            aResult = _Reader.ReadToEnd();
                        }
                    }
                    FireLogEvent(TDatasourceLogLevelEnum.Warning, request.Method + " " + request.RequestUri + " failed: " + e.Message + (aLogResponseBody ? " " + aResult : ""));

                    // A code listed in aGoodStatusCodes, or a closed connection when
                    // aRerequestOnConnectionCloseError is set, makes the failure repeatable; any
                    // other failure returns false at once.
                    bool _Repeat = (aHttpStatusCode.HasValue && aGoodStatusCodes.Contains(aHttpStatusCode.Value))
                        || (aRerequestOnConnectionCloseError && e.Status == WebExceptionStatus.ConnectionClosed);
                    // The short-circuit order means the hook is asked only when a repeat is wanted
                    // and a wait is left, so anything it renews is used by a request that really
                    // goes out.
                    if (!_Repeat || _Try >= aRetryWaitLengths.Length || !PerformHttpRequestBeforeRepeat(aWebExceptionStatus, aHttpStatusCode, aResult))
                    {
                        return false;
                    }
                    Thread.Sleep(aRetryWaitLengths[_Try]);
                    // The next try is sent on the new request that CopyRequest builds, so an
                    // override of CopyRequest can apply what the hook renewed.
                    request = CopyRequest(request);
                }
            }
        }

        /// <summary>
        /// Collects a preview without delta state or data events; the integration GUID is blanked,
        /// so this call's events carry an empty GUID.
        /// </summary>
        public TDatasourceGetDataResult GetData(TDatasourceDataPreviewRequest aRequest)
        {
            mIntegrationGuid = "";
            mReference = aRequest.Reference ?? "";
            try
            {
                InitializeDatasource(aRequest.JsonDatasourceSettings, true);
                if (!ValidateGetDataRequest(aRequest))
                {
                    throw new ArgumentException("Invalid data request");
                }
                List<TDatasourceField> _Fields = CreateFields();
                int? _Total = GetTotal();

                List<string[]> _Rows = new List<string[]>();
                int _Index = 0;
                // AddDatasourceRows may add any number of rows per call. The loop stops when the
                // plug-in reports no more rows, sets Failed, or at least RequestSize rows are
                // held. With RequestSize 100 and 30 rows per call, four calls give 120 rows and
                // Take returns 100.
                while (AddDatasourceRows(ref _Index, aRequest.RequestSize, _Total, _Rows) && !Failed && _Rows.Count < aRequest.RequestSize)
                {
                }
                CheckFailed();

                // The settings come back parsed from the request JSON as an untyped object, and a
                // null total becomes -1.
                return new TDatasourceGetDataResult()
                {
                    TotalRecords = _Total ?? -1,
                    DatasourceSettings = JsonConvert.DeserializeObject(aRequest.JsonDatasourceSettings),
                    DatasourceFields = _Fields,
                    DatasourceRows = _Rows.Take(aRequest.RequestSize).ToList()
                };
            }
            finally
            {
                // Idle is restored even when the preview throws; unlike Export, the exception
                // reaches the caller.
                SetStatus(TDatasourceStatusEnum.Idle);
            }
        }

        /// <summary>
        /// Reports only through the events: OnPurge (full import), OnAddData per portion with new
        /// records, OnDeleteData, then OnCompleted, or OnFailed / OnCancelled without a commit.
        /// </summary>
        public void Export(TDatasourceSchedulerUpdateTask aSchedulerUpdateTask, bool aFullImport, int aPortionSize = 10000)
        {
            mIntegrationGuid = aSchedulerUpdateTask.IntegrationGuid ?? "";
            mReference = aSchedulerUpdateTask.UpdateReference ?? "";
            mProgressUrl = aSchedulerUpdateTask.ProgressUrl ?? "";
            mInsertCount = 0;
            // Clears any cancel left from before, then marks the run so that Cancel during
            // initialization is flagged rather than reported at once.
            mCancelled = false;
            mUpdating = true;
            try
            {
                InitializeDatasource(aSchedulerUpdateTask.DatasourceSettings, aFullImport);
                if (!ValidateGetDataRequest(new TDatasourceDataRequest() { JsonDatasourceSettings = aSchedulerUpdateTask.DatasourceSettings, Reference = mReference, PortionSize = aPortionSize }))
                {
                    throw new ArgumentException("Invalid data request");
                }
                List<TDatasourceField> _Fields = CreateFields();
                if (!string.IsNullOrEmpty(aSchedulerUpdateTask.DatasourceFields))
                {
                    // The task's fields decide the type and whether a column is used.
                    foreach (TDatasourceField _TaskField in JsonConvert.DeserializeObject<List<TDatasourceField>>(aSchedulerUpdateTask.DatasourceFields))
                    {
                        // Fields are matched by Identifier. A task field with no match is ignored,
                        // and plug-in fields missing from the task keep their own type and
                        // Disabled state.
                        foreach (TDatasourceField _Field in _Fields.Where(f => f.Identifier == _TaskField.Identifier))
                        {
                            _Field.FieldType = _TaskField.FieldType;
                            _Field.Disabled = _TaskField.Disabled;
                        }
                    }
                }

                // Without number settings, the NumberWizard gets a null country code and an empty
                // area code.
                TDatasourceNumberSettings _NumberSettings = string.IsNullOrEmpty(aSchedulerUpdateTask.NumberSettings) ? null : JsonConvert.DeserializeObject<TDatasourceNumberSettings>(aSchedulerUpdateTask.NumberSettings);
                NumberWizard _NumberWizard = new NumberWizard(_NumberSettings?.CountryCode, _NumberSettings?.AreaCode ?? "");

                string _HashFilePath = TDeltaManager.IntegrationHashFilePath(mIntegrationGuid);
                // A delta run needs both a non-full request and an existing hash file for this
                // integration; otherwise the run is full and OnPurge is raised before any data.
                bool _DeltaUpdate = !aFullImport && File.Exists(_HashFilePath);
                TDeltaManager _DeltaManager = new TDeltaManager(_HashFilePath, _DeltaUpdate);
                if (!_DeltaUpdate)
                {
                    OnPurge?.Invoke(this, IdentifyEvent(new TDatasourcePurgeEventArgs()));
                }

                int? _Total = GetTotal();
                int _Index = 0;
                bool _More = true;
                // Cancellation is checked only between portions, so a portion that is being read
                // when Cancel arrives is still processed and sent.
                while (_More && !mCancelled)
                {
                    List<string[]> _Rows = new List<string[]>();
                    // The plug-in advances _Index, which is also reported as the progress value.
                    _More = AddDatasourceRows(ref _Index, aPortionSize, _Total, _Rows);
                    CheckFailed();

                    // Only the set that NextData returns for this portion is counted and written;
                    // a portion that yields none raises no event.
                    HashSet<TBulkInsertRecord> _NewRecords = _DeltaManager.NextData(BulkInsertRecords(_Fields, _Rows, _NumberWizard));
                    if (_NewRecords.Count > 0)
                    {
                        mInsertCount += _NewRecords.Count;
                        FireProgressInfoEvent(TDatasourceStatusEnum.UploadingData, _Index, _Total);
                        // The bulk file goes to the temp folder, and the host receives its name
                        // and record count, one file per portion.
                        string _FileName = TDatasourceSupport.SaveBulkInsertFile(_NewRecords, Path.GetTempPath());
                        OnAddData?.Invoke(this, IdentifyEvent(new TDatasourceAddDataEventArgs()
                        {
                            BulkInsertFiles = new List<TDatasourceBulkInsertFileInfo>() { new TDatasourceBulkInsertFileInfo() { FileName = _FileName, Records = _NewRecords.Count } }
                        }));
                    }
                }

                // A cancelled run returns without reporting deletions and without calling Commit.
                if (mCancelled)
                {
                    SetStatus(TDatasourceStatusEnum.Cancelled);
                    OnCancelled?.Invoke(this, IdentifyEvent(new TDatasourceCancelledEventArgs()));
                    return;
                }

                // Taken only after every portion has gone through NextData, so the loop must
                // finish first.
                HashSet<string> _Deletions = _DeltaManager.DeleteIntegrationHashes;
                if (_Deletions.Count > 0)
                {
                    SetStatus(TDatasourceStatusEnum.UpdatingDatabase);
                    OnDeleteData?.Invoke(this, IdentifyEvent(new TDatasourceDeleteDataEventArgs() { Data = _Deletions }));
                }

                // An empty string means success. Any other text fails the run through the catch
                // below, after OnAddData and OnDeleteData have already been raised.
                string _CommitError = _DeltaManager.Commit();
                if (_CommitError != "")
                {
                    throw new Exception("Unable to save the delta file: " + _CommitError);
                }

                OnCompleted?.Invoke(this, IdentifyEvent(new TDatasourceCompletedEventArgs() { TotalCount = mInsertCount }));
                SetStatus(TDatasourceStatusEnum.Idle);
            }
            catch (Exception e)
            {
                // A FailReason set by the plug-in is kept over the exception message; Error and
                // UserFriendlyMessage both get the same text.
                FailReason = string.IsNullOrEmpty(FailReason) ? e.Message : FailReason;
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Export failed: " + FailReason);
                SetStatus(TDatasourceStatusEnum.Failed);
                OnFailed?.Invoke(this, IdentifyEvent(new TDatasourceFailedEventArgs() { Error = FailReason, UserFriendlyMessage = FailReason }));
            }
            finally
            {
                // Cleared in every case, so a later Cancel is reported at once.
                mUpdating = false;
            }
        }

        public object GetInfo(string aJsonDatasourceGetInfoRequest)
        {
            // The request arrives as JSON. A parse error or an exception from the override reaches
            // the caller, while the finally block still restores Idle.
            TDatasourceInfoRequest _Request = JsonConvert.DeserializeObject<TDatasourceInfoRequest>(aJsonDatasourceGetInfoRequest);
            mIntegrationGuid = "";
            mReference = _Request.Reference ?? "";
            try
            {
                InitializeDatasource(_Request.JsonDatasourceSettings, false);
                return DatasourceGetInfo(_Request.Info);
            }
            finally
            {
                SetStatus(TDatasourceStatusEnum.Idle);
            }
        }

        /// <summary>
        /// A running import stops before its next portion; when nothing runs the cancellation is
        /// reported at once.
        /// </summary>
        public void Cancel()
        {
            if (mUpdating)
            {
                mCancelled = true;
                SetStatus(TDatasourceStatusEnum.Cancelling);
            }
            else
            {
                OnCancelled?.Invoke(this, IdentifyEvent(new TDatasourceCancelledEventArgs()));
            }
        }

        /// <summary>
        /// Stamps the current integration GUID and reference on each event's arguments, so events
        /// from GetData and GetInfo carry an empty GUID.
        /// </summary>
        private T IdentifyEvent<T>(T aEventArgs) where T : TDatasourceEventArgs
        {
            aEventArgs.IntegrationGuid = mIntegrationGuid;
            aEventArgs.Reference = mReference;
            return aEventArgs;
        }

        private void SetStatus(TDatasourceStatusEnum aStatus)
        {
            if (mStatus != aStatus)
            {
                mStatus = aStatus;
                OnStatusChanged?.Invoke(this, IdentifyEvent(new TDatasourceStatusChangedEventArgs() { Status = aStatus }));
            }
        }

        private void CheckFailed()
        {
            // The message is FailReason if set, otherwise the last Error log, otherwise a fixed
            // text.
            if (Failed)
            {
                throw new Exception(!string.IsNullOrEmpty(FailReason) ? FailReason : !string.IsNullOrEmpty(mLastError) ? mLastError : "Datasource failed");
            }
        }

        private List<TDatasourceField> CreateFields()
        {
            mDatasourceFields.Clear();
            CreateDatasourceFields();
            // The result is a new list over the same field objects, so the type and Disabled
            // changes in Export are made on the objects the plug-in created.
            return mDatasourceFields.ToList();
        }

        /// <summary>
        /// One record per non-empty enabled phone column of a row: the number in international
        /// format, the row's other enabled fields as JSON, and a 64-bit hash of both as RusId.
        /// </summary>
        private static HashSet<TBulkInsertRecord> BulkInsertRecords(List<TDatasourceField> aFields, List<string[]> aRows, NumberWizard aNumberWizard)
        {
            HashSet<TBulkInsertRecord> _Records = new HashSet<TBulkInsertRecord>();
            using (SHA256 _SHA256 = SHA256.Create())
            {
                foreach (string[] _Row in aRows)
                {
                    // Columns beyond the shorter of the field list and the row are ignored. A row
                    // with two usable phone columns gives two records.
                    for (int _Column = 0; _Column < aFields.Count && _Column < _Row.Length; _Column++)
                    {
                        if (aFields[_Column].Disabled || aFields[_Column].FieldType != TDatasourceFieldTypeEnum.PhoneNumber || string.IsNullOrEmpty(_Row[_Column]))
                        {
                            continue;
                        }
                        string _Number = aNumberWizard.InternationalFormat(_Row[_Column]);
                        // A value that the NumberWizard cannot put into international format gives
                        // no record.
                        if (string.IsNullOrEmpty(_Number))
                        {
                            continue;
                        }
                        Dictionary<string, string> _Info = new Dictionary<string, string>();
                        // Info holds every enabled field except the current phone column,
                        // including other phone columns and empty values.
                        for (int _Other = 0; _Other < aFields.Count && _Other < _Row.Length; _Other++)
                        {
                            if (_Other != _Column && !aFields[_Other].Disabled)
                            {
                                _Info[aFields[_Other].Identifier] = _Row[_Other];
                            }
                        }
                        string _InfoText = JsonConvert.SerializeObject(_Info);
                        // Hashing the number together with the info means any change in an enabled
                        // value gives a different RusId; the first 8 bytes become the Int64 in the
                        // machine's byte order.
                        byte[] _Hash = _SHA256.ComputeHash(Encoding.UTF8.GetBytes(_Number + "\n" + _InfoText));
                        _Records.Add(new TBulkInsertRecord() { RusId = BitConverter.ToInt64(_Hash, 0), Number = _Number, Info = _InfoText });
                    }
                }
            }
            return _Records;
        }

        /// <summary>
        /// A new request with the URI, method and headers of aRequest, for sending it again; a
        /// plug-in may put on it what PerformHttpRequestBeforeRepeat renewed.
        /// </summary>
        protected virtual HttpWebRequest CopyRequest(HttpWebRequest aRequest)
        {
            // Accept, ContentType and Timeout are set through properties because restricted
            // headers cannot be assigned through Headers; restricted keys are skipped in the loop
            // below.
            HttpWebRequest _Copy = (HttpWebRequest)WebRequest.Create(aRequest.RequestUri);
            _Copy.Method = aRequest.Method;
            _Copy.Timeout = aRequest.Timeout;
            _Copy.Accept = aRequest.Accept;
            _Copy.ContentType = aRequest.ContentType;
            foreach (string _Key in aRequest.Headers.AllKeys)
            {
                if (!WebHeaderCollection.IsRestricted(_Key))
                {
                    _Copy.Headers[_Key] = aRequest.Headers[_Key];
                }
            }
            return _Copy;
        }
    }
}
