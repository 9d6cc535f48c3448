/*
 * Exception type for failed reads, offering the standard Exception constructors so callers can
 * catch read failures on their own.
 */
using System;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.RUS2015.Exceptions
{
    [Serializable]
    public class ReadDataFailedException : Exception
    {
        public ReadDataFailedException()
            : base()
        {
        }

        public ReadDataFailedException(string message)
            : base(message)
        {
        }

        public ReadDataFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Lets runtime serialization rebuild the exception; works together with the Serializable
        /// attribute.
        /// </summary>
        protected ReadDataFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
