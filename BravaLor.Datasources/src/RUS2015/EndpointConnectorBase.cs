using BravaLor.Datasources.RUS2015.Support;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Interface;

using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaLor.Datasources.RUS2015
{
    /// <summary>
    /// Base Class for Data Connectors
    /// </summary>
    public abstract class EndpointConnectorBase : LogBase, IEndpointConnector
    {

        /// <summary>
        /// OnProgressInfo Event Handler
        /// </summary>
        public event EventHandler<DatasourceEndpointProgressInfoEventArgs> OnProgressInfo;

        /// <summary>
        /// Fire a ProgressInfo Event
        /// </summary>
        /// <param name="progress">% Progress</param>
        /// <param name="totalRecords">(Optional) total number of records being read</param>
        protected void fireEndpointConnectorProgressInfo(int progress, int? totalRecords = null)
        {
            // The handler is invoked directly after a null check, so with no subscribers the event
            // is skipped and only the trace log below can record the report. A new args object is
            // built per call; totalRecords stays null when the caller does not know the count.
            if (OnProgressInfo != null) OnProgressInfo(this, new DatasourceEndpointProgressInfoEventArgs() { Progress = progress, TotalRecords = totalRecords });
            // The level check avoids formatting the message unless Trace is enabled. A null
            // totalRecords formats as an empty value, e.g. progress 40 gives "Fired Endpoint
            // Progress:40, TotalRecords:".
            if (LogLevel >= DatasourceLogLevel.Trace) fireLog(DatasourceLogLevel.Trace, string.Format("Fired Endpoint Progress:{0}, TotalRecords:{1}", progress, totalRecords));
        }

        /// <summary>
        /// Return the list of endpoints that should be read
        /// </summary>
        /// <returns>List of Endpoints</returns>
        public abstract IEnumerable<object> Endpoints();

        /// <summary>
        /// Initialize an Endpoint for reading
        /// </summary>
        /// <param name="Endpoint">Endpoint Reference</param>
        public abstract void InitializeEndpoint(object Endpoint);

        /// <summary>
        /// Read a portion of records from an endpoint source 
        /// </summary>
        /// <param name="Portion">Number of records to Read</param>
        /// <returns>List of records from source</returns>
        public abstract IEnumerable<JToken> ReadNextDataFromEndpoint(int Portion);

        /// <summary>
        /// Indicates if reading is finished for the current Endpoint
        /// </summary>
        /// <returns>True if reading is finished success for current endpoint</returns>
        public abstract bool IsFinishedReadingEndpoint();

    }
}
