/*
 * Exception type for failed downloads, with the standard Exception constructors and no extra
 * fields, so catch blocks can target it alone.
 */
using System;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.RUS2015.Exceptions
{
    [Serializable]
    public class DownloadDataFailedException : Exception
    {
        public DownloadDataFailedException()
            : base()
        {
        }

        public DownloadDataFailedException(string message)
            : base(message)
        {
        }

        public DownloadDataFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Serialization constructor, used with the Serializable attribute when the exception is
        /// rebuilt from stored data.
        /// </summary>
        protected DownloadDataFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
