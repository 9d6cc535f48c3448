/*
 * Event payload pairing a LogLevel with a message, both set only by the constructor.
 */
using System;

namespace BravaLor.Datasources.DelphiComDll.Support
{
    public class LogEventArgs : EventArgs
    {
        private readonly LogLevel _level;

        public LogEventArgs(LogLevel level, string message)
        {
            _level = level;
            Message = message;
        }

        public string Message { get; private set; }

        public LogLevel Level
        {
            get { return _level; }
        }
    }
}
