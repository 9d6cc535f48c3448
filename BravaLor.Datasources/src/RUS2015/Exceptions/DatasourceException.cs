/*
 * General exception type for datasource errors, mirroring every standard Exception constructor
 * with no extra state.
 */
using System;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.RUS2015.Exceptions
{
    [Serializable]
    public class DatasourceException : Exception
    {
        public DatasourceException()
            : base()
        {
        }

        public DatasourceException(string message)
            : base(message)
        {
        }

        public DatasourceException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// Restores the exception from SerializationInfo; pairs with the Serializable attribute for
        /// runtime serialization.
        /// </summary>
        protected DatasourceException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
