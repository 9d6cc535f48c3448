/*
 * Base event data holding the IntegrationGuid and Reference strings that the datasource event
 * types inherit.
 */
using System;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceEventArgs : EventArgs
    {
        public string IntegrationGuid { get; set; }
        public string Reference { get; set; }
    }
}
