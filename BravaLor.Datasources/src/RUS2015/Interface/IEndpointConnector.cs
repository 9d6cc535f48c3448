/*
 * Reads JSON tokens from a set of endpoints: Endpoints lists them, InitializeEndpoint selects one,
 * and ReadNextDataFromEndpoint returns portions until IsFinishedReadingEndpoint returns true.
 */
using BravaLor.Datasources.RUS2015.Events;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015.Interface
{
    public interface IEndpointConnector
    {
        event EventHandler<DatasourceLogEventArgs> OnLog;
        event EventHandler<DatasourceEndpointProgressInfoEventArgs> OnProgressInfo;
        IEnumerable<object> Endpoints();
        void InitializeEndpoint(object Endpoint);
        IEnumerable<JToken> ReadNextDataFromEndpoint(int Portion);
        bool IsFinishedReadingEndpoint();
    }
}
