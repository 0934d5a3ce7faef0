/*
 * Exception type for MySQL-related failures, with the four usual constructors, including the
 * serialization one that its [Serializable] mark needs.
 */
using System;
using System.Runtime.Serialization;

namespace Team.Sql
{
    [Serializable]
    public class MysqlManagerException : Exception
    {
        public MysqlManagerException()
        {
        }

        public MysqlManagerException(string message) : base(message)
        {
        }

        public MysqlManagerException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Rebuilds an instance from serialized data.
        /// </summary>
        protected MysqlManagerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
