/*
 * Base for the COM-facing datasources: it declares the four operations and the OnProgress and
 * OnLog events, and gives subclasses helpers that raise them. fireProgress and fireLog do nothing
 * while no handler is attached, and fireLog prefixes each message with the local time.
 */
using BravaLor.Datasources.DelphiComDll.Interface;
using BravaLor.Datasources.DelphiComDll.Support;
using BravaLor.Datasources.RUS2015.Interface;
using System;


namespace BravaLor.Datasources.DelphiComDll
{
    public abstract class DatasourceDelphiComDll : IDatasourceDelphiComDll
    {
        public delegate void DatasourceDelphiComDllProgressEventHandler(int ExportIndex, int RecordCount);
        public delegate void DatasourceDelphiComDllLogEventHandler(string Log);

        private string jsonSettings;
                
        public string JsonSettings { get => jsonSettings; set => jsonSettings = value; }

        public abstract bool ExportData(string aFileName);
        public abstract string RequestData(int aCount);
        public abstract void SetSettings(string aSettings);
        public abstract string Test();

        public event DatasourceDelphiComDllProgressEventHandler OnProgress;
        public event DatasourceDelphiComDllLogEventHandler OnLog;

        /// <summary>
        /// A null Target becomes -1, the same unknown-total value the converter subclass uses; Info
        /// is not passed on.
        /// </summary>
        protected void datasource_OnProgress(string Info, int Progress, int? Target)
        {
            if (Target == null)
                fireProgress(Progress, -1);
            else
                fireProgress(Progress, Target.Value);
        }

        protected void datasource_OnLog(LogLevel Level, string LogMessage)
        {
            // Gives "[Level]: message" before fireLog adds the time.
            fireLog("[" + Level.ToString() + "]: " + LogMessage);
        }

        protected void fireProgress(int ExportIndex, int RecordCount)
        {
            if (OnProgress != null)
                OnProgress(ExportIndex, RecordCount);
        }

        protected void fireLog(string Log)
        {
            if (OnLog != null)
                OnLog(DateTime.Now.ToString() + ": " + Log);
        }

    }
}
