/*
 * Holds one SQL text and its parameters, keyed without the @ prefix, for QueryWithTransaction.
 */
using System.Collections.Generic;

namespace Team.Sql
{
    public class SqliteQuery
    {
        public string Query { get; set; }
        public Dictionary<string, object> Params { get; set; }
    }
}
