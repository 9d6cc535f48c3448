/*
 * Exception type exposing the usual Exception constructors, so authorization failures can be
 * caught apart from other errors.
 */
using System;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.RUS2015.Exceptions
{
    [Serializable]
    public class AuthorizationFailedException : Exception
    {
        public AuthorizationFailedException()
            : base()
        {
        }

        public AuthorizationFailedException(string message)
            : base(message)
        {
        }

        public AuthorizationFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Needed with the Serializable attribute so runtime serialization can rebuild the
        /// exception from stored data.
        /// </summary>
        protected AuthorizationFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
