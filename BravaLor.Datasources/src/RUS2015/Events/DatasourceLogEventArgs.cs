/*
 * Log entry raised by LogBase.fireLog: a level and a message already prefixed with the sender's
 * type name.
 */
using BravaLor.Datasources.RUS2015.Support;
using System;

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceLogEventArgs : EventArgs
    {
        public DatasourceLogLevel Level { get; set; }
        public string Message { get; set; }
    }
}
