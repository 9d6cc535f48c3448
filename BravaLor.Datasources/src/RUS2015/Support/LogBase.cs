/*
 * Base class that raises OnLog for messages allowed by the configured LogLevel, prefixing each
 * message with the runtime type name of the object that logs it.
 */
using System;
using BravaLor.Datasources.RUS2015.Events;

namespace BravaLor.Datasources.RUS2015.Support
{
	public abstract class LogBase
	{
		public event EventHandler<DatasourceLogEventArgs> OnLog;

		private DatasourceLogLevel _loglevel = DatasourceLogLevel.Info;
		public DatasourceLogLevel LogLevel
		{
            get { return this._loglevel; }
            set { this._loglevel = value; }
		}

		protected void fireLog(DatasourceLogLevel level, string message)
		{
			// With no subscribers nothing is built or sent.
			if (this.OnLog != null) {
				// Compares enum values numerically: a message goes out when its level is not
				// greater than LogLevel, which defaults to Info.
				if (this.LogLevel >= level) {
					this.OnLog(this,
						new DatasourceLogEventArgs
						{
                            Level = level,
                            Message = this.GetType().Name + "> " + message
						});
				}
			}
		}

	}
}
