/*
 * Wraps an embedded Firebird database file in helper methods that run text SQL. The helpers return
 * affected-row counts, rows as column-name dictionaries, or a single integer. Each public method
 * builds its own connection from the stored file path, binds every dictionary entry as a parameter
 * named "@" plus its key, runs the command and closes the connection. The path is therefore the
 * only state shared between calls, and the methods can be called in any order. Insert and Update
 * build their SQL through private builders whose parameter names must match the ones bound
 * afterwards. QueryWithTransaction runs a batch of FireBirdQuery items on one connection under one
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FirebirdSql.Data.FirebirdClient;

namespace Team.Sql
{
    public class FireBird
    {
        /// <summary>
        /// Path of the database file, set once by the constructor and used as Database in every
        /// connection string; the only state an instance holds.
        /// </summary>
        private readonly string _db;

        public FireBird(string db)
        {
            _db = db;
        }

        /// <summary>
        ///     Build connection string
        /// </summary>
        private string GetConnectionString()
        {
            // Firebird's embedded engine opens the file itself; it asks for no password.
            return new FbConnectionStringBuilder
            {
                Database = _db, ServerType = FbServerType.Embedded, UserID = "SYSDBA", ClientLibrary = "fbclient"
            }.ConnectionString;
        }

        /// <summary>
        /// Execute query
        /// </summary>
        /// <param name="query">Query to execute</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>Affect rows</returns>
        public int Query(string query, Dictionary<string, object> parameters = null)
        {
            // A fresh connection is made per call and disposed by the using block, so nothing
            // stays open between calls, even when the command throws.
            using (var conn = new FbConnection(GetConnectionString()))
            {
                using (var cmd = new FbCommand(query, conn))
                {
                    conn.Open();

                    // CommandTimeout is in seconds; every method here uses the same 120-second
                    // limit.
                    cmd.CommandTimeout = 120;
                    cmd.CommandType = System.Data.CommandType.Text;

                    //add params
                    if (parameters != null)
                    {
                        foreach (var item in parameters)
                        {
                            // Each key becomes a parameter "@key", so the query text must refer to
                            // it the same way; the entry {"id", 5} binds @id to 5.
                            cmd.Parameters.Add(new FbParameter("@" + item.Key, item.Value));
                        }
                    }
                    // The driver's count of rows affected by the statement is what the caller
                    // receives.
                    var result = cmd.ExecuteNonQuery();

                    conn.Close();

                    return result;
                }
            }
        }

        /// <summary>
        /// Execute query
        /// </summary>
        /// <param name="queries">Queries to execute</param>
        /// <returns>Affect rows</returns>
        public int QueryWithTransaction(IEnumerable<FireBirdQuery> queries)
        {
            using (var conn = new FbConnection(GetConnectionString()))
            {
                conn.Open();
                // One command object serves the whole batch; only its text and parameters change
                // from query to query.
                using (var cmd = new FbCommand(null, conn))
                {
                    cmd.CommandTimeout = 120;
                    cmd.CommandType = System.Data.CommandType.Text;
                    var count = 0;

                    using (var transaction = conn.BeginTransaction())
                    {
                        // Without this assignment the statements would not run inside the
                        // transaction begun above.
                        cmd.Transaction = transaction;
                        foreach (var item in queries)
                        {
                            // Clearing is needed because the previous query's parameters would
                            // otherwise stay bound next to the new ones.
                            cmd.Parameters.Clear();
                            cmd.CommandText = item.Query;

                            // There is no null check here, unlike the other methods, so every item
                            // needs a Params dictionary, even an empty one, or the foreach throws.
                            foreach (var par in item.Params)
                            {
                                cmd.Parameters.Add(new FbParameter("@" + par.Key, par.Value));
                            }

                            // Affected rows are summed over the batch; queries affecting 2, 0 and
                            // 3 rows give 5.
                            count += cmd.ExecuteNonQuery();
                        }

                        // Commit is reached only after every query has run; an exception from any
                        // ExecuteNonQuery leaves the block first, and the transaction is disposed
                        // without it.
                        transaction.Commit();
                    }
                    conn.Close();
                    return count;
                }
            }
        }

        /// <summary>
        /// Select from db
        /// </summary>
        /// <param name="query">Query</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>Rows</returns>
        public List<Dictionary<string, object>> GetRows(string query, Dictionary<string, object> parameters = null)
        {
            using (var conn = new FbConnection(GetConnectionString()))
            {
                using (var cmd = new FbCommand(query, conn))
                {
                    // Rows keep the order the reader returns them in; a query with no result rows
                    // yields an empty list.
                    var list = new List<Dictionary<string, object>>();
                    conn.Open();
                    cmd.CommandTimeout = 120;

                    //add params
                    if (parameters != null)
                    {
                        foreach (var item in parameters)
                        {
                            cmd.Parameters.Add(new FbParameter("@" + item.Key, item.Value));
                        }
                    }

                    var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        var row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Column names become the keys, and a NULL column is stored as the
                            // empty string "" rather than null or DBNull.
                            row.Add(reader.GetName(i), reader.IsDBNull(i) ? "" : reader.GetValue(i));
                        }
                        list.Add(row);
                    }

                    reader.Close();
                    conn.Close();
                    return list;
                }
            }
        }

        /// <summary>
        /// Get single row
        /// </summary>
        /// <param name="query">Query to execute</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>Row or an empty dictionary if there is none.</returns>
        public Dictionary<string, object> GetRow(string query, Dictionary<string, object> parameters = null)
        {
            using (var conn = new FbConnection(GetConnectionString()))
            {
                using (var cmd = new FbCommand(query, conn))
                {
                    conn.Open();
                    cmd.CommandTimeout = 120;

                    //add params
                    if (parameters != null)
                    {
                        foreach (var item in parameters)
                        {
                            cmd.Parameters.Add(new FbParameter("@" + item.Key, item.Value));
                        }
                    }

                    var reader = cmd.ExecuteReader();
                    // The dictionary is created before the loop, so a query with no rows returns
                    // it empty.
                    var row = new Dictionary<string, object>();
                    while (reader.Read())
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Here a NULL column becomes the string "NULL", unlike GetRows, which
                            // stores "".
                            row.Add(reader.GetName(i), reader.IsDBNull(i) ? "NULL" : reader.GetValue(i));
                        }
                    }

                    reader.Close();
                    conn.Close();
                    return row;
                }
            }
        }

        /// <summary>
        /// Return count from query
        /// </summary>
        /// <param name="query">Query to exetute</param>
        /// <param name="parameters">Parameters</param>
        /// <returns>Count number</returns>
        public int GetCount(string query, Dictionary<string, object> parameters = null)
        {
            using (var conn = new FbConnection(GetConnectionString()))
            {
                using (var cmd = new FbCommand(query, conn))
                {
                    conn.Open();
                    cmd.CommandTimeout = 120;

                    //add params
                    if (parameters != null)
                    {
                        foreach (var item in parameters)
                        {
                            cmd.Parameters.Add(new FbParameter("@" + item.Key, item.Value));
                        }
                    }

                    // Only the first column is read, as an int.
                    var reader = cmd.ExecuteReader();
                    var result = 0;
                    // Each row overwrites the result, so the last row's value wins; with no rows
                    // the result stays 0. A SELECT COUNT(*) yields one row, so its count is
                    // returned.
                    while (reader.Read())
                    {
                        result = reader.GetInt32(0);
                    }
                    reader.Close();
                    conn.Close();
                    return result;
                }
            }
        }

        /// <summary>
        /// Insert into table rows
        /// </summary>
        /// <param name="table">Table name</param>
        /// <param name="data">Data to insert</param>
        /// <param name="ignoreDoublicate">True to skip a row that breaks a constraint and return 0. Default: TRUE</param>
        /// <returns>Affected rows</returns>
        public int Insert(string table, Dictionary<string, object> data, bool ignoreDoublicate = true)
        {
            using (var conn = new FbConnection(GetConnectionString()))
            {
                // The SQL text is built from the same dictionary that is bound below, so the
                // column list and the parameters line up.
                using (var cmd = new FbCommand(BuildInsertQuery(table, data), conn))
                {
                    conn.Open();
                    cmd.CommandTimeout = 120;
                    cmd.CommandType = System.Data.CommandType.Text;

                    //add params
                    foreach (var item in data)
                    {
                        cmd.Parameters.Add(new FbParameter("@" + item.Key, item.Value));
                    }

                    // The filter applies only when ignoreDoublicate is true and the SQLSTATE is
                    // "23000"; any other error propagates to the caller, while the using blocks
                    // still dispose the command and connection.
                    try
                    {
                        var result = cmd.ExecuteNonQuery();
                        conn.Close();

                        return result;
                    }
                    catch (FbException e) when (ignoreDoublicate && e.SQLSTATE == "23000")
                    {
                        // Firebird has no OR IGNORE, so a row breaking a constraint is skipped here instead.
                        return 0;
                    }
                }
            }
        }

        /// <summary>
        /// Update table
        /// </summary>
        /// <param name="table">Table</param>
        /// <param name="data">Data to update</param>
        /// <param name="where">Where condition. If NULL, DOES NOT MATTER</param>
        /// <returns>Affected rows</returns>
        public int Update(string table, Dictionary<string, object> data, Dictionary<string, object> where = null)
        {
            using (var conn = new FbConnection(GetConnectionString()))
            {
                // Both the SET and WHERE parts come from BuildUpdateQuery, and the binding loops
                // below must use the same name scheme it writes.
                using (var cmd = new FbCommand(BuildUpdateQuery(table, data, where), conn))
                {
                    conn.Open();
                    cmd.CommandTimeout = 120;
                    cmd.CommandType = System.Data.CommandType.Text;

                    //add params
                    foreach (var item in data)
                    {
                        cmd.Parameters.Add(new FbParameter("@" + item.Key, item.Value));
                    }

                    //add params
                    if (where != null)
                    {
                        foreach (var item in where)
                        {
                            // The WHERE_ prefix keeps condition values apart from SET values, so
                            // data {status: 2} with where {status: 1} binds @status = 2 and
                            // @WHERE_status = 1.
                            cmd.Parameters.Add(new FbParameter("@WHERE_" + item.Key, item.Value));
                        }
                    }

                    var result = cmd.ExecuteNonQuery();
                    conn.Close();

                    return result;
                }
            }
        }

        /// <summary>
        /// Build query for update
        /// </summary>
        /// <param name="table">Table name</param>
        /// <param name="data">Data</param>
        /// <param name="where">Where. If NULL, WHERE does not exist in returned string</param>
        /// <returns>SQL Query</returns>
        private string BuildUpdateQuery(string table, Dictionary<string, object> data, Dictionary<string, object> where = null)
        {
            // Table and column names go into the text as given; only values are bound as
            // parameters, so the names must be valid Firebird identifiers.
            var result = "UPDATE " + table + " SET ";
            var itemsCount = 0;
            foreach (var item in data)
            {
                itemsCount++;

                // Only the last pair omits the trailing comma; data {name, age} gives "UPDATE t
                // SET name = @name,age = @age".
                if (itemsCount < data.Count)
                {
                    result += item.Key + " = @" + item.Key + ",";
                }
                else
                {
                    result += item.Key + " = @" + item.Key;
                }
            }

            // When where is null no WHERE clause is added, so the statement applies to every row
            // of the table.
            if (where != null)
            {
                result += " WHERE ";
                itemsCount = 0;
                foreach (var item in where)
                {
                    itemsCount++;
                    // Conditions are joined with AND only, for example {id, kind} gives "WHERE id
                    // = @WHERE_id AND kind = @WHERE_kind".
                    if (itemsCount < where.Count)
                    {
                        result += item.Key + " = @WHERE_" + item.Key + " AND ";
                    }
                    else
                    {
                        result += item.Key + " = @WHERE_" + item.Key;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Build insert query
        /// </summary>
        /// <param name="table">Table name</param>
        /// <param name="data">Data</param>
        /// <returns>Query</returns>
        private string BuildInsertQuery(string table, Dictionary<string, object> data)
        {
            const string stringQuery = "INSERT INTO {0} ({1}) VALUES (@{2});";

            // The keys are joined twice, and the "@" in the template plus the ",@" separator turn
            // the second list into parameter names; keys {id, name} on table t give "INSERT INTO t
            // (id,name) VALUES (@id,@name);".
            return string.Format(stringQuery, table, string.Join(",", data.Keys), string.Join(",@", data.Keys));
        }
        
    }

    /// <summary>
    /// One statement for QueryWithTransaction: its SQL text, plus values bound as "@" plus key,
    /// with Params expected to be non-null.
    /// </summary>
    public class FireBirdQuery
    {
        public string Query { get; set; }
        public Dictionary<string, object> Params { get; set; }
    }
}
