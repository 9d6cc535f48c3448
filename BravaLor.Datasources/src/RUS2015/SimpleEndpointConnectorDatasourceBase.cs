/*
 * Adapts an IEndpointConnector, which walks a sequence of endpoints, to the portion-based reading
 * that DatasourceBase drives. A subclass must call InitializeConnector first, which also
 * subscribes to the connector's progress and log events. DatasourcePrepareForRead then resets the
 * counters and opens the first endpoint, and each DatasourceReadNextData call pulls JSON from the
 * current endpoint, converts it through the subclass's ProcessEndpointData and buffers the results
 * until a full portion is ready or every endpoint is done. Progress reported by the connector is
 * added to totals kept from finished endpoints, so the reported figures cover all endpoints.
 */
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaLor.Datasources.RUS2015
{
    public abstract class SimpleEndpointConnectorDatasourceBase : DatasourceBase
    {
        /// <summary>
        /// Buffer of converted items not yet returned: reads take from the front, and new
        /// ProcessEndpointData results are appended at the end.
        /// </summary>
        private List<object> simpleData;
        private IEndpointConnector connector;

        protected const string constIdentifier = "Identifier";
        protected const string constDisplayName = "DisplayName";
        protected const string constPhoneNumber = "PhoneNumber";
        protected const string constPhoneLabel = "PhoneLabel";
        protected const string constType = "Type";
        protected const string constPopUpUri = "PopUpUri";

        /// <summary>
        /// Position in the connector's endpoint sequence; Current is the endpoint last passed to
        /// InitializeEndpoint and also the one passed to ProcessEndpointData.
        /// </summary>
        private IEnumerator<object> _endpointEnumerator;
        private bool endpointsDone;
        /// <summary>
        /// endpointProgress and endpointTotalRecords hold the latest figures for the endpoint being
        /// read, while progress and totalRecords accumulate the figures of finished endpoints.
        /// </summary>
        private int endpointProgress;
        private int? endpointTotalRecords;
        private int progress;
        private int? totalRecords;

        protected abstract IEnumerable<object> ProcessEndpointData(IEnumerable<JToken> Data, object Endpoint);

        protected void InitializeConnector(IEndpointConnector Connector)
        {
            this.connector = Connector;
            // Handlers are attached on every call, so initializing twice with the same connector
            // raises each progress and log event twice.
            this.connector.OnProgressInfo += connector_OnProgressInfo;
            this.connector.OnLog += connector_OnLog;
        }

        protected IEnumerable<Object> Endpoints()
        {
            if (this.connector != null)
            {
                return this.connector.Endpoints();
            }
            throw new InvalidOperationException("Initialize Connector before calling Endpoints().");
        }

        protected override int DatasourceGetTotalRecords()
        {
            // Returns -1 instead of a count, because totals are only learned from the connector's
            // progress events during reading.
            return -1;
        }

        protected override void DatasourcePrepareForRead()
        {
            this.simpleData = new List<object>();
            this.endpointProgress = 0;
            // Totals start at 0 so the sums begin at zero; because they are nullable, once an
            // endpoint reports a null total, the accumulated total stays null for the rest of the
            // read.
            this.endpointTotalRecords = 0;
            this.progress = 0;
            this.totalRecords = 0;
            this.endpointsDone = false;

            this._endpointEnumerator = this.connector.Endpoints().GetEnumerator();
            // Moves to the first endpoint before any read, because ReadNextDataFromEndpoint works
            // on the endpoint last passed to InitializeEndpoint. Without endpoints there is
            // nothing to read.
            if (this._endpointEnumerator.MoveNext())
                this.connector.InitializeEndpoint(this._endpointEnumerator.Current);
            else
                this.endpointsDone = true;
        }

        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            //Keep reading the data untill we have a portion of data available, and untill there's no more data to read.
            while ((this.simpleData.Count < Portion) & !this.endpointsDone)
            {
                // The connector reads from the endpoint set by the last InitializeEndpoint; a null
                // result adds nothing to the buffer, but the finished check below still runs.
                var json = this.connector.ReadNextDataFromEndpoint(Portion);
                if (json != null)
                {
                    this.simpleData.AddRange(this.ProcessEndpointData(json, this._endpointEnumerator.Current));
                }
                if (this.connector.IsFinishedReadingEndpoint())
                {
                    if (this._endpointEnumerator.MoveNext())
                    {
                        // Folds the finished endpoint's last figures into the running totals
                        // before resetting them, so the next endpoint's events add on top.
                        // Example: endpoint A ends at 40 of 40, then B reports 10 of 25; the
                        // reported progress is 50 of 65.
                        this.progress += this.endpointProgress;
                        this.totalRecords += this.endpointTotalRecords;
                        this.endpointProgress = 0;
                        this.endpointTotalRecords = 0;
                        this.connector.InitializeEndpoint(this._endpointEnumerator.Current);
                    }
                    else
                    {
                        this.endpointsDone = true;
                    }
                }
            }

            // Returns at most Portion items. Example: Portion 100 with 130 buffered returns 100
            // and keeps 30. With only 70 buffered, the loop must have stopped because endpoints
            // ran out, so all 70 are returned and FinishedReading is set.
            var availableItems = this.simpleData.Count;
            var count = Portion;
            if (availableItems <= Portion)
            {
                count = availableItems;
                if (this.endpointsDone) this.FinishedReading = true;
            }

            // GetRange copies the items into a new list, so removing them from the buffer
            // afterwards leaves the returned list intact.
            var returnData = this.simpleData.GetRange(0, count);
            this.simpleData.RemoveRange(0, count);

            return returnData;
        }

        protected override void DatasourceFinalize()
        {
            // Drops the buffer; a new read has to pass through DatasourcePrepareForRead, which
            // creates it again.
            simpleData = null;
        }

        private void connector_OnProgressInfo(object sender, Events.DatasourceEndpointProgressInfoEventArgs e)
        {
            this.endpointProgress = e.Progress;
            this.endpointTotalRecords = e.TotalRecords;
            this.fireProgressInfo("Reading data from endpoint", this.progress + this.endpointProgress, this.totalRecords + this.endpointTotalRecords);
        }

        private void connector_OnLog(object sender, Events.DatasourceLogEventArgs e)
        {
            this.fireLog(e.Level, e.Message);
        }

    }
}
