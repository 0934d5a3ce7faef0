/*
 * Exception type for SQL-manager failures, with the four usual constructors, including the
 * serialization one that its [Serializable] mark needs.
 */
using System;
using System.Runtime.Serialization;

namespace Team.Sql
{
    [Serializable]
    public class SqLManagerException : Exception
    {
        public SqLManagerException()
        {
        }

        public SqLManagerException(string message) : base(message)
        {
        }

        public SqLManagerException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Rebuilds an instance from serialized data.
        /// </summary>
        protected SqLManagerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
