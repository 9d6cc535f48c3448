/*
 * Exception type with the four standard Exception constructors, letting callers catch
 * authentication failures separately from other errors.
 */
using System;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.RUS2015.Exceptions
{
    [Serializable]
    public class AuthenticationFailedException : Exception
    {
        public AuthenticationFailedException()
            : base()
        {
        }

        public AuthenticationFailedException(string message)
            : base(message)
        {
        }

        public AuthenticationFailedException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Serialization constructor; together with the Serializable attribute it lets the
        /// exception be restored by runtime serialization.
        /// </summary>
        protected AuthenticationFailedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
