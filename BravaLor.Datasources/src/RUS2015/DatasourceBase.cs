using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using BravaLor.Datasources.RUS2015.Utilities;

using System.IO;
using System.Security.Cryptography;
using System.Timers;
using System.Diagnostics;

namespace BravaLor.Datasources.RUS2015
{
    public abstract class DatasourceBase : LogBase, IDatasource
    {
        // error messages
        private const string cInvalidDataFromDatasource = "Datasource returned invalid data. Please update the software and/or contact your vendor.";
        private const string constHashFilePrefix = "Datasource.";

        // internal fields
        private DatasourceStatus _status = DatasourceStatus.Idle; // previous known Status

        private List<object> _newRecords;
        private int _handedOnCount;
        private List<HashRecord> _newHashRecords;

        private string _hashfilePath;
        private string _tenantGuid;
        private string _integrationGuid;
        private string _reference;
        private string _datasourceSettings;
        private List<DatasourceField> _datasourceFields;

        // progress
        private DatasourceProgress _progress = new DatasourceProgress();
        private Stopwatch _swReplicate;
        private Timer _progressTimer;
        private readonly double defaultProgressInterval = new TimeSpan(0, 0, 0, 1).TotalMilliseconds;

        // states
        private bool _finishedReading = false;
        private bool _finishedProcessing = false;
        private bool _canceled = false;

        // constructor
        public DatasourceBase() : base()
        {
            // The timer is created disabled. Export turns it on and off.
            _progressTimer = new Timer(defaultProgressInterval);
            _progressTimer.Elapsed += new ElapsedEventHandler(progressTimer_Elapsed);
            _progressTimer.AutoReset = true;
        }

        /// <summary>
        /// Runs on a thread-pool thread, so OnProgress subscribers may be called at the same time
        /// as the export thread updates _progress.
        /// </summary>
        private void progressTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            if (OnProgress != null)
                OnProgress(this, new DatasourceProgressEventArgs()
                {
                    IntegrationGuid = _integrationGuid,
                    Reference = _reference,
                    Progress = _progress.EndpointProgress,
                    Percentage = _progress.Percentage,
                    ETA = _progress.ETA
                });
        }


        // events
        public event EventHandler<DatasourceStatusChangedEventArgs> OnStatusChanged;
        public event EventHandler<DatasourceProgressEventArgs> OnProgress;
        public event EventHandler<DatasourceProgressInfoEventArgs> OnProgressInfo;
        public event EventHandler<DatasourceNextDataEventArgs> OnNextData;
        public event EventHandler<DatasourceCancelledEventArgs> OnCancelled;
        public event EventHandler<DatasourceFailedEventArgs> OnFailed;
        public event EventHandler<DatasourceCompletedEventArgs> OnCompleted;
        public event EventHandler<DatasourceIterationStatisticsEventArgs> OnIterationStatistics;
        protected event EventHandler<DatasourceEndpointProgressInfoEventArgs> OnEndpointProgressInfo;

        // protected
        protected void fireDatasourceEndpointProgressInfo(int progress, int? totalRecords = null)
        {
            if (OnEndpointProgressInfo != null)
                OnEndpointProgressInfo(this, new DatasourceEndpointProgressInfoEventArgs()
                {
                    Progress = progress,
                    TotalRecords = totalRecords
                });

            if (this.LogLevel >= DatasourceLogLevel.Trace)
                fireLog(DatasourceLogLevel.Trace, string.Format("Fired Endpoint Progress:{0}, TotalRecords:{1}", progress, totalRecords));
        }

        // parameters
        public DatasourceStatus Status { get { return _status; } }
        protected IEnumerable<DatasourceField> DatasourceFields
        {
            set
            {
                // The incoming sequence is copied into a list, so later changes to the caller's
                // sequence are not seen. A null value throws here.
                _datasourceFields = value.ToList<DatasourceField>();
            }
            get
            {
                return _datasourceFields;
            }
        }

        protected string IntegrationGuid { get { return _integrationGuid;  } }

        protected IEnumerable<string> GetPhoneNumberFieldIds(IEnumerable<DatasourceField> DatasourceFields)
        {
            fireLog(DatasourceLogLevel.Debug, string.Format("Detect phonenumber fields."));

            if (DatasourceFields != null)
            {
                IEnumerable<string> ids = DatasourceFields.Where(f => f.FieldType == DatasourceFieldType.PhoneNumber).Select(f => f.Identifier);
                // Only fields explicitly typed PhoneNumber count here. No sampling is done in this
                // method.
                if (ids != null && ids.Count() > 0)
                {
                    fireLog(DatasourceLogLevel.Debug, string.Format("Phone number fieldID's: {0}", string.Join(",", ids.ToArray())));
                    return (ids);
                }
                else
                {
                    // Having no phone field is an error, not an empty result.
                    throw new ArgumentException("No phone number fields configured");
                }
            }
            throw new ArgumentNullException("DatasourceFields");
        }

        protected bool FinishedReading { get { return _finishedReading; } set { _finishedReading = value; } }

        // functions
        protected void fireProgressInfo(string info, int? progress = null, int? totalRecords = null)
        {
            // Progress is stored only when a value is given. Info alone updates neither the
            // percentage nor the ETA.
            if (progress != null)
                updateDatasourceProgress(info, (int)progress, totalRecords);

            if (OnProgressInfo != null)
                OnProgressInfo(this, new DatasourceProgressInfoEventArgs()
                {
                    IntegrationGuid = _integrationGuid,
                    Reference = _reference,
                    Status = _status,
                    Info = info,
                    Progress = progress,
                    TotalRecords = totalRecords
                });

            if (this.LogLevel >= DatasourceLogLevel.Trace)
                fireLog(DatasourceLogLevel.Trace, string.Format("Fired Progress info: \"{0}\", Progress:{1}, TotalRecords:{2}", info, progress, totalRecords));
        }


        // abstract/virtual

        /// <summary>
        /// Function must return a datasource specific json object with detected fields and settings.
        /// </summary>
        /// <param name="JsonDatasourceGetInfoRequest">The info request</param>
        /// <returns>The Json serialized datasource information.</returns>
        protected abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);


        /// <summary>
        /// Called at the beginning of a datasource-operation.
        /// Implementation must initialize the datasource and optionally return updated datasource settings. The datasource settings must be identical to make sure the hash data matchest the datasource.
        /// </summary>
        /// <param name="JsonDatasourceSettings">The datasource settings</param>
        /// <returns>The optionally updated datasource settings. The datasource settings must be identical to make sure the hash data matchest the datasource.</returns>
        protected abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);


        /// <summary>
        /// Optional function that can be used to determine the datasource-fields automatically.
        /// </summary>
        /// <returns>List of detected datasource fields</returns>
        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();


        /// <summary>
        /// Optional function to determine the total number of records in the datasource.
        /// </summary>
        /// <returns>Total record count. -1 means unknown amount.</returns>
        protected abstract int DatasourceGetTotalRecords();


        /// <summary>
        /// Optional function to prepare the datasource for data previewing
        /// </summary>
        /// <param name="PreviewSize">The amount of records to preview. This can be used to optimaize recordset retrieval from the datasource</param>
        protected abstract void DatasourcePrepareForPreview(int PreviewSize);


        /// <summary>
        /// Required function to prepare the datasource for data reading
        /// </summary>
        protected abstract void DatasourcePrepareForRead();


        /// <summary>
        /// Called with while reading the datasource in chunks n portion. This function must return a partial list of datasource-field/values
        /// </summary>
        /// <param name="Portion">The maximum amount of records to read.</param>
        /// <returns>array of each field for each record. This is a list of dictionary objects</returns>
        protected abstract IEnumerable<object> DatasourceReadNextData(int Portion);


        /// <summary>
        /// Required function to finalize the datasource 
        /// </summary>
        protected abstract void DatasourceFinalize();

        protected bool TestPropertyAsPhoneNumberField(string Property, IEnumerable<object> TestData)
        {
            try
            {
                // if no test data then return false
                if (TestData == null)
                {
                    return false;
                }

                // Names containing "id", "code", "date" or "datum" are rejected before the phone
                // keywords are checked, so "PhoneId" counts as not a phone field. Each match is
                // case-insensitive through ToLower.
                if (Property.ToLower().Contains("id") ||
                    Property.ToLower().Contains("code") ||
                    Property.ToLower().Contains("date") || 
                    Property.ToLower().Contains("datum"))
                {
                    fireLog(DatasourceLogLevel.Trace, string.Format("Asumed property contains an id or code."));
                    return (false);
                }

                // A keyword match on the name decides the field without sampling the data.
                if (Property.ToLower().Contains("phone") ||
                    Property.ToLower().Contains("fax") ||
                    Property.ToLower().Contains("mobile") ||
                    Property.ToLower().Contains("mobiel") ||
                    Property.ToLower().Contains("telefoon")                   
                    )
                {
                    fireLog(DatasourceLogLevel.Trace, string.Format("Asumed property contains a phonenumber."));
                    return (true);
                }

                fireLog(DatasourceLogLevel.Trace, string.Format("Check if property contains a phonenumber."));

                // No name rule matched, so the decision falls back to sampling the values.
                return(PropertyContainsPhoneNumbers(Property, TestData));
            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Trace, string.Format("Exception while checking if property contains a phonenumber. message={0}", ex.Message));
            }

            return false;
        }

        /// <summary>
        /// determine wether a property contains phonenumbers in the test data
        /// </summary>
        /// <param name="Property"></param>
        /// <param name="TestData"></param>
        /// <returns></returns>
        protected bool PropertyContainsPhoneNumbers(string Property, IEnumerable<object> TestData)
        {
            int foundPhonenumbers=0;

            foreach (object o in TestData)
            {
                // Each record is converted to a JObject so properties can be looked up by name
                // whatever the record type. GetValue matches the name exactly, including case.
                JObject jsonobject = JObject.FromObject(o);

                JToken pvalue = jsonobject.GetValue(Property);

                if (pvalue != null)
                {
                    string pvaluestring = string.Empty;

                    // Only scalar values are tested. Booleans, objects, arrays and nulls leave the
                    // string empty and count as non-phone.
                    switch (pvalue.Type)
                    {
                        case JTokenType.Integer:
                        case JTokenType.String:
                        case JTokenType.Float:
                        case JTokenType.Date:
                            pvaluestring = pvalue.ToString();
                            break;
                    }
                    
                    if(!string.IsNullOrEmpty(pvaluestring))
                    {
                        if (IsPhoneNumber(pvaluestring))
                        {
                            foundPhonenumbers++;
                        }
                    }
                }
            }
            // The sample count includes records that lack the property. Example: 2 phone numbers
            // in 20 records gives 10%, which passes the threshold. An empty sample divides by zero
            // here.
            int percentage = (int)Math.Round((double)(100 * foundPhonenumbers) / TestData.Count());

            fireLog(DatasourceLogLevel.Debug, string.Format("Property {0}: phonenumbers={1}, tested={2} is {3}%, minimum {4}% .", Property,foundPhonenumbers,TestData.Count(), percentage, 10));

            // A property counts as a phone field when at least 10% of the sampled records hold a
            // phone-like value.
            if (percentage >= 10)
            {
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// returns wether a passed string is most likely to be a valid phonenumber
        /// </summary>
        /// <param name="Value"></param>
        /// <returns></returns>
        public static bool IsPhoneNumber(string Value)
        {
            try
            {
                // for phone number there should be no alpha characters;
                int Alpha = System.Text.RegularExpressions.Regex.Matches(Value, @"[a-zA-Z]").Count;
                if (Alpha > 0)
                {
                    return false;
                }

                // first count the amount of numbers
                int Numerics = System.Text.RegularExpressions.Regex.Matches(Value, @"[0-9]").Count;

                // then calculate percentage of numbers
                int percentagenum = (int)Math.Round((double)(100 * Numerics) / Value.Length);

                // phone numbers with international code 
                bool internationalphone=false;

                // Example: "+31 20 123 4567" has 11 digits and starts with "+", so it passes even
                // if separators lower the digit share.
                if (Value.StartsWith("+") && Numerics > 8 && Numerics <= 15)
                {
                    internationalphone = true;
                }

                // if more than 7 numbers and a number percentage higher than 50
                // or detected as internationalphone number
                if ((Numerics > 7 && percentagenum > 50) || internationalphone == true)
                    return (true);
            }
            catch (Exception)
            { 
            }
            return (false);
        }

        protected bool IsValidJson(string strInput)
        {
            strInput = strInput.Trim();
            // Only text wrapped in braces or brackets is parsed, so a bare JSON scalar such as a
            // number or quoted string counts as invalid.
            if ((strInput.StartsWith("{") && strInput.EndsWith("}")) || //For object
                (strInput.StartsWith("[") && strInput.EndsWith("]"))) //For array
            {
                try
                {
                    JToken.Parse(strInput);
                    return true;
                }
                catch (JsonReaderException jex)
                {
                    //Exception in parsing json
                    fireLog(DatasourceLogLevel.Warning, jex.Message);
                    return false;
                }
                catch (Exception ex) //some other exception
                {
                    fireLog(DatasourceLogLevel.Warning, ex.ToString());
                    return false;
                }
            }
            else
            {
                return false;
            }
        }





        // internal functions

        /// <summary>
        /// Updates internal DatasourceProgress
        /// </summary>
        /// <param name="info">Info message</param>
        /// <param name="endpointProgress">Endpoint progress</param>
        /// <param name="endpointTotalRecords">Endpoint total records</param>
        private void updateDatasourceProgress(string info, int endpointProgress, int? endpointTotalRecords = null)
        {
            _progress.Info = info;
            _progress.EndpointProgress = endpointProgress;
            _progress.EndpointTotalRecords = endpointTotalRecords;

            _progress.CalculatePercentage();
        }




        /// <summary>
        /// Verifies the datasource parameters
        /// </summary>
        /// <param name="Request"></param>
        private void validateDatasourceRequest(DatasourceRequest Request)
        {

            if (Request == null)
            {
                throw new ArgumentNullException("Request");
            }

            // The settings are stored without checking them. They are later passed to and replaced
            // by DatasourceInitialize.
            _datasourceSettings = Request.JsonDatasourceSettings;

            if (!string.IsNullOrEmpty(Request.Reference))
            {
                _reference = Request.Reference;
            }
            else
            {
                throw new ArgumentNullException("Reference");
            }
        }

        private void validateDatasourceDataRequest(DatasourceDataRequest Request)
        {
            validateDatasourceRequest(Request);

            try
            {
                // A null Fields sequence leaves an empty list. autoDetectFields then treats the
                // empty list as a signal to detect fields automatically.
                _datasourceFields = Request.Fields.ToList<DatasourceField>();
            }
            catch
            {
                _datasourceFields = (new List<DatasourceField>());
            }

            // RequestSize is the portion size passed to DatasourceReadNextData and must be
            // positive.
            if (Request.RequestSize <= 0)
            {
                throw new ArgumentOutOfRangeException("RequestSize is out of range.");
            }
        }

        private void validateDatasourceExportRequest(DatasourceExportRequest Request)
        {
            validateDatasourceDataRequest(Request);

            if (!string.IsNullOrEmpty(Request.TenantGuid))
            {
                _tenantGuid = Request.TenantGuid;
            }
            else
            {
                throw new ArgumentNullException("TenantGuid");
            }

            if (!string.IsNullOrEmpty(Request.IntegrationGuid))
            {
                _integrationGuid = Request.IntegrationGuid;
            }
            else
            {
                throw new ArgumentNullException("IntegrationGuid");
            }

            // PageSize is the number of records handed on at a time and must be positive.
            if (Request.PageSize <= 0)
            {
                throw new ArgumentOutOfRangeException("PageSize is out of range.");
            }
        }

        private void validateGetDataRequest(DatasourceGetDataRequest Request)
        {
            validateDatasourceDataRequest(Request);

            // validate GetData specific parameters
            if (Request.Size <= 0)
            {
                throw new ArgumentOutOfRangeException("Size is out of range.");
            }
        }

        /// <summary>
        /// Called to initialize datasource
        /// </summary>
        /// <param name="FullImport">True for a full import</param>
        private void initializeDatasource(bool FullImport)
        {
            updateStatus(DatasourceStatus.Initializing);
            fireLog(DatasourceLogLevel.Debug, "Initialize Datasource");
            
            // The state flags are reset before each operation, because one instance is reused
            // across calls.
            _finishedReading = false;
            _finishedProcessing = false;
            _canceled = false;

            // The implementation may return changed settings. Those replace the request settings
            // and are the ones returned in the preview result.
            _datasourceSettings = DatasourceInitialize(_datasourceSettings, FullImport);

        }

        /// <summary>
        /// Called to verify and automatically detect fields
        /// </summary>
        private void autoDetectFields()
        {
            // auto create fields?
            if (DatasourceFields == null || DatasourceFields.Count() == 0)
            {
                fireLog(DatasourceLogLevel.Info, "DatasourceFields not set. Detect fields automatically");
                DatasourceFields = DatasourceAutoCreateFields();
                fireLog(DatasourceLogLevel.Info, string.Format("Detected DatasourceFields: {0}", JsonConvert.SerializeObject(DatasourceFields)));
            }
        }

        /// <summary>
        /// Called to get the total record count
        /// </summary>
        private int getTotalRecordsFromDatasource()
        {
            try
            {
                fireLog(DatasourceLogLevel.Debug, "Get total records fom Datasource");
                return DatasourceGetTotalRecords();
            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Error, string.Format("abstract function DatasourceGetTotalRecords() failed: {0}", ex.Message));
            }

            // -1 means unknown. A failure to count records is logged but never stops the preview.
            return -1;
        }

        /// <summary>
        /// Everything can be prepared for datasource-preview here
        /// </summary>
        private void prepareDatasourceForPreview(int PreviewSize)
        {
            try
            {
                fireLog(DatasourceLogLevel.Debug, "Prepare Datasource for preview");
                DatasourcePrepareForPreview(PreviewSize);
            }
            catch (NotImplementedException)
            {
                // OPTIONAL
                fireLog(DatasourceLogLevel.Warning, string.Format("abstract function DatasourcePrepareForPreview() is not implemented"));
            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Error, string.Format("abstract function DatasourcePrepareForPreview() failed: {0}", ex.Message));
                // Rethrowing with "throw ex" resets the stack trace to this method.
                throw ex;
            }
        }

        /// <summary>
        /// Everything can be prepared for datasource-read here
        /// </summary>
        private void prepareDatasourceForRead()
        {
            fireLog(DatasourceLogLevel.Debug, "Prepare Datasource for reading");
            DatasourcePrepareForRead();
        }

        /// <summary>
        /// Called to finalize datasource 
        /// </summary>
        private void finalizeDatasource()
        {
            try
            {
                fireLog(DatasourceLogLevel.Debug, "Finalize Datasource");
                DatasourceFinalize();
            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Warning, string.Format("DatasourceFinalize() failed: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Called to build data result
        /// </summary>
        /// <param name="TotalRecords">Total count</param>
        /// <param name="Data">queue of records</param>
        private DatasourceGetDataResult buildGetDataResult(int TotalRecords, IEnumerable<object> Data)
        {
            fireLog(DatasourceLogLevel.Debug, "Build data result.");
            // The preview is done once its result is built, so the status goes back to Idle and a
            // later Cancel is reported at once.
            fireStatusChanged(DatasourceStatus.Idle);
            return new DatasourceGetDataResult()
            {
                JsonDatasourceSettings = _datasourceSettings,
                JsonDatasourceFields = JsonConvert.SerializeObject(_datasourceFields),
                Data = Data,
                TotalRecords = TotalRecords
            };
        }

        /// <summary>
        /// Called to read new Data
        /// </summary>
        /// <returns></returns>
        private IEnumerable<object> readNextData(int Portion)
        {
            fireLog(DatasourceLogLevel.Info, string.Format("Read next data, Portion={0}", Portion));

            fireStatusChanged(DatasourceStatus.ReadData);
            return DatasourceReadNextData(Portion);
        }

        /// <summary>
        /// Passes the new records on in portions
        /// </summary>
        private void processData(int Portion)
        {
            fireStatusChanged(DatasourceStatus.Processing);
            int UnprocessedNewRecords = _newRecords.Count();
            // Loops while a full page is buffered, or once reading is done, so the last partial
            // page is still sent. Example: PageSize 100 with 250 buffered sends 100 and 100, then
            // stops with 50 left until reading finishes.
            while ((UnprocessedNewRecords >= Portion || FinishedReading) && _canceled == false && _finishedProcessing == false)
            {
                // take Portion or FinalPortion
                int ProcessPortion=Portion;
                // After reading is done the last chunk may be smaller than a page. With 50 left
                // and PageSize 100 this takes 50. If FinishedReading is set with nothing buffered,
                // ProcessPortion is 0 and the loop ends through _finishedProcessing.
                if (FinishedReading && UnprocessedNewRecords < Portion)
                {
                    ProcessPortion = UnprocessedNewRecords;
                }

                fireLog(DatasourceLogLevel.Debug, "Unprocessed new records: " + UnprocessedNewRecords.ToString()+", select:"+ProcessPortion.ToString());
                // Take the chunk before removing it from the front of the buffer, so record order
                // is kept across pages.
                List<object> newRecordsChunk = _newRecords.GetRange(0, ProcessPortion);
                _newRecords.RemoveRange(0, ProcessPortion);
                UnprocessedNewRecords = _newRecords.Count();
                fireLog(DatasourceLogLevel.Debug, "Records left unprocessed: " + UnprocessedNewRecords.ToString());

                // check if all records processed. If so, set _finishedProcessing
                if (FinishedReading && UnprocessedNewRecords == 0)
                {
                    fireLog(DatasourceLogLevel.Info, "New records processed.");
                    _finishedProcessing = true;
                }

                
                // An empty final chunk is never passed to OnNextData subscribers.
                if(newRecordsChunk.Count > 0) fireNewData(newRecordsChunk);
            }
        }

        /// <summary>
        /// Fires OnStatusChanged event
        /// </summary>
        /// <param name="Status">Status</param>
        private void fireStatusChanged(DatasourceStatus Status)
        {
            _status = Status;

            if (OnStatusChanged != null)
            {
                OnStatusChanged(this, new DatasourceStatusChangedEventArgs()
                {
                    IntegrationGuid = _integrationGuid,
                    Reference = _reference,
                    Status = _status
                });
            }
        }

        /// <summary>
        /// Fires OnNextData event
        /// </summary>
        /// <param name="Data">The new data</param>
        private void fireNewData(IEnumerable<object> Data)
        {
            _handedOnCount += Data.Count();
            if (OnNextData != null)
            {
                OnNextData(this, new DatasourceNextDataEventArgs()
                {
                    TenantGuid = _tenantGuid,
                    IntegrationGuid = _integrationGuid,
                    Reference = _reference,
                    Data = Data
                });
            }
        }

        /// <summary>
        /// Fires cancelling event
        /// </summary>
        private void fireCancelling()
        {
            updateStatus(DatasourceStatus.Cancelling);
        }

        /// <summary>
        /// Fires OnCancelled event
        /// </summary>
        private void fireCancelled()
        {
            updateStatus(DatasourceStatus.Cancelled);

            if (OnCancelled != null)
            {
                OnCancelled(this, new DatasourceCancelledEventArgs()
                {
                    IntegrationGuid = _integrationGuid,
                    Reference = _reference
                });
            }

        }

        /// <summary>
        /// Fires OnFailled event
        /// </summary>
        private void fireFailed()
        {
            updateStatus(DatasourceStatus.Failed);

            if (OnFailed != null)
            {
                OnFailed(this, new DatasourceFailedEventArgs()
                {
                    IntegrationGuid = _integrationGuid,
                    Reference = _reference
                });
            }
        }

        /// <summary>
        /// Fires OnCompleted event
        /// </summary>
        /// <param name="TotalCount">Amount of records that were processed</param>
        private void fireCompleted(int TotalCount)
        {
            fireStatusChanged(DatasourceStatus.Idle);
            if (OnCompleted != null)
            {
                OnCompleted(this, new DatasourceCompletedEventArgs()
                {
                    IntegrationGuid = _integrationGuid,
                    Reference = _reference,
                    TotalCount = TotalCount
                });
            }
        }

        /// <summary>
        /// Fires OnIterationStatistics event
        /// </summary>
        /// <param name="Statistics">Statistics of the iteration</param>
        private void fireIterationStatistics(IterationStatistics Statistics)
        {
            if (OnIterationStatistics != null)
            {
                OnIterationStatistics(this, new DatasourceIterationStatisticsEventArgs()
                {
                    IntegrationGuid = _integrationGuid,
                    Reference = _reference,
                    Statistics = Statistics
                });
            }
        }

        /// <summary>
        /// Updates datasource status
        /// </summary>
        /// <param name="Status"></param>
        private void updateStatus(DatasourceStatus Status)
        {
            _status = Status;
            // Assigns _status a second time, because fireStatusChanged also sets it before raising
            // the event.
            fireStatusChanged(Status);
        }

        /// <summary>
        /// returns the field ID of the destination field
        /// </summary>
        /// <param name="DatasourceFields">Datasource field data</param>
        /// <returns>The field id of the destination field</returns>
        private string getDestinationFieldId(IEnumerable<DatasourceField> DatasourceFields)
        {
            fireLog(DatasourceLogLevel.Debug, string.Format("Detect destination field."));

            if (DatasourceFields != null)
            {

                DatasourceField datasourceField = DatasourceFields.Where(f => f.FieldType == DatasourceFieldType.Destination).FirstOrDefault();
                if (datasourceField != null)
                {
                    fireLog(DatasourceLogLevel.Debug, "Destination field detected.");
                    return (datasourceField.Identifier);
                }
                else
                {
                    fireLog(DatasourceLogLevel.Debug, "No destination field.");
                    return null;
                }
            }
            throw new ArgumentNullException("DatasourceFields");
        }

        /// <summary>
        /// Gets the hashfilename based on the integration guid
        /// </summary>
        /// <param name="IntegrationGuid">Integration guid</param>
        /// <returns>SHA1 hash of the IntegrationGuid</returns>
        private string hashFileName(string IntegrationGuid)
        {
            // The SHA1 instance is not disposed here.
            SHA1 sha1 = SHA1.Create();

            // Convert the input string to a byte array and compute the hash.
            Byte[] originalBytes = Encoding.UTF8.GetBytes(IntegrationGuid);
            Byte[] encodedBytes = sha1.ComputeHash(originalBytes);

            return ByteArrayToString(encodedBytes);
        }

        /// <summary>
        /// Converts an array of bytes to a hex string
        /// </summary>
        /// <param name="ba"></param>
        /// <returns></returns>
        static string ByteArrayToString(byte[] ba)
        {
            // Two lowercase hex characters per byte. A 20-byte SHA1 hash gives 40 characters.
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }




        public object GetInfo(string JsonDatasourceGetInfoRequest)
        {
            try
            {
                // Every failure is wrapped so callers only see DatasourceException.
                return (DatasourceGetInfo(JsonDatasourceGetInfoRequest));
            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Error, string.Format("GetInfo() failed: {0}", ex.Message));
                throw new DatasourceException("Failed to retrieve info from datasource.", ex);
            }
        }

        /// <summary>
        /// Called to get preview data from datasource
        /// </summary>
        /// <param name="Request">Request containing DatasourceSettings, Reference and RequestSize</param>
        /// <returns>The preview data from datasource</returns>
        public DatasourceGetDataResult GetData(DatasourceGetDataRequest Request)
        {
            try
            {
                validateGetDataRequest(Request);
                fireLog(DatasourceLogLevel.Info, string.Format("GetData() Reference={0}, Size={1}, RequestSize={2}", Request.Reference, Request.Size, Request.RequestSize));
                fireLog(DatasourceLogLevel.Trace, "DatasourceSettings=\"" + _datasourceSettings + "\"");
                fireLog(DatasourceLogLevel.Trace, "DatasourceFields=\"" + JsonConvert.SerializeObject(_datasourceFields) + "\"");

                // A preview always initializes as a full import.
                initializeDatasource(true);

                autoDetectFields();

                int totalRecords = getTotalRecordsFromDatasource();

                prepareDatasourceForPreview(Request.Size);

                prepareDatasourceForRead();

                List<object> newRecords = new List<object>();

                _canceled = false;

                // Reads whole portions until Size records are collected or the source reports it
                // is done. This can collect more than Size, so the result is trimmed below.
                while (_finishedReading == false && _canceled == false && newRecords.Count < Request.Size)
                {
                    // get new data (max request-size)
                    IEnumerable<object> nextData = readNextData(Request.RequestSize);
                    // A null portion is treated as a datasource fault. An empty but non-null
                    // portion is accepted, so the loop only ends when the implementation sets
                    // FinishedReading.
                    if (nextData != null)
                    {
                        newRecords.AddRange(nextData);
                    }
                    else
                    {
                        throw new InvalidDataException(cInvalidDataFromDatasource);
                    }
                }

                // Take trims the last portion. Example: Size 25 with RequestSize 10 reads 30
                // records and returns 25.
                return (buildGetDataResult(totalRecords, newRecords.Take(Request.Size)));
            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Error, string.Format("GetData() failed: {0}", ex.Message));
                throw new DatasourceException("Failed to retrieve data from datasource.", ex);
            }
            finally
            {
                finalizeDatasource();
            }
        }

        public void Export(DatasourceExportRequest Request)
        {
            try
            {
                // init progress reporting
                _progress = new DatasourceProgress();
                _progressTimer.Enabled = true;
                _swReplicate = Stopwatch.StartNew();

                validateDatasourceExportRequest(Request);
                fireLog(DatasourceLogLevel.Info, string.Format("Export() PageSize={0}, RequestSize={1}", Request.PageSize, Request.RequestSize));
                fireLog(DatasourceLogLevel.Trace, "DatasourceSettings=\"" + _datasourceSettings + "\"");
                fireLog(DatasourceLogLevel.Trace, "DatasourceFields=\"" + JsonConvert.SerializeObject(_datasourceFields) + "\"");
                
                _newRecords = new List<object>();
                _handedOnCount = 0;

                // time: initialize
                Stopwatch swInitialize = Stopwatch.StartNew();
                initializeDatasource(Request.FullImport);
                swInitialize.Stop();
                _progress.Elapsed_Initialize = swInitialize.Elapsed;

                if (DatasourceFields != null)
                {
                    prepareDatasourceForRead();

                    // Reading stops only when the implementation sets FinishedReading or Cancel is
                    // called. Each portion is sent out in full pages as soon as enough records are
                    // buffered.
                    while (FinishedReading == false && _canceled == false)
                    {
                        // time: Iteration
                        IterationStatistics iterationStatistics = new IterationStatistics();

                        // get new data (max request-size)
                        // time: reading
                        Stopwatch sw_ReadData = Stopwatch.StartNew();
                        IEnumerable<object> nextData = readNextData(Request.RequestSize);
                        sw_ReadData.Stop();
                        iterationStatistics.Elapsed_ReadData = sw_ReadData.Elapsed;
                        _progress.Elapsed_ReadData += sw_ReadData.Elapsed;
                        
                        // iteration done. update progress report
                        iterationStatistics.Stop();
                        _progress.Elapsed_Total += iterationStatistics.Elapsed_Total;
                        _progress.CalculateETA();

                        // A null portion aborts the export through the catch block. Records read
                        // so far but not yet sent as a page are never passed on.
                        if (nextData != null)
                        {
                            _newRecords.AddRange(nextData);
                            processData(Request.PageSize);
                        }
                        else
                        {
                            throw new InvalidDataException(cInvalidDataFromDatasource);
                        }
                    }
                    // done reading

                    while (_finishedProcessing == false && _canceled == false)
                    {
                        // process
                        processData(Request.PageSize);
                    }

                    // done processing datasource


                    if (_canceled)
                    {
                        fireCancelled();
                    }
                    else
                    {
                        fireCompleted(_handedOnCount);
                    }
                }
                else
                {
                    throw new ArgumentException("DatasourceFields contains no data fields.");
                }

            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Error, string.Format("Replicate() failed: {0}", ex.Message));
                fireFailed();

                throw new DatasourceException("Export failed.", ex);
            }
            finally
            {
                // The timer is stopped and the datasource finalized on every path, including a
                // failed validation.
                _progressTimer.Enabled = false;
                finalizeDatasource();
            }
        }


        /// <summary>
        /// Called to cancel
        /// </summary>
        public void Cancel()
        {
            _canceled = true;
            // When idle there is nothing to stop, so the cancellation is reported at once.
            // Otherwise only the status changes, and the running loops check _canceled.
            if (_status == DatasourceStatus.Idle)
            {
                fireCancelled();
            }
            else
            {
                fireCancelling();
            }
        }
    }
}
