/*
 * Runs SQL against one SQLite database and opens a pooled connection per call, with a fixed
 * 120-second command timeout. Most methods run a single command on their own connection, while
 * QueryWithTransaction runs a list of SqliteQuery items on one connection inside one transaction.
 * Parameter names are passed without the leading @ and bound with it added. Insert and Update
 * build their SQL from the dictionary keys in the same way as the MySQL class, with OR IGNORE in
 * place of IGNORE.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Team.Sql
{
    public class SqLite
    {
        /// <summary>
        /// Path or name that is placed after Data Source in the connection string.
        /// </summary>
        private readonly string _db;

        public SqLite(string db)
        {
            _db = db;
        }

        private string GetConnectionString()
        {
            // Giving the same string on every call lets the pool hand back an open connection for
            // the same database.
            return $"Data Source={_db};Pooling=true;CacheSize=4000;DefaultTimeout=100;Version=3";
        }

        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery.
        /// </summary>
        public int Query(string query, Dictionary<string, object> parameters = null)
        {
            using var connection = new SQLiteConnection(GetConnectionString());
            using var cmd = new SQLiteCommand(query, connection);
            connection.Open();
            cmd.CommandTimeout = 120;
            cmd.CommandType = System.Data.CommandType.Text;
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    cmd.Parameters.Add(new SQLiteParameter("@" + param.Key, param.Value));
                }
            }
            var rows = cmd.ExecuteNonQuery();
            connection.Close();
            return rows;
        }

        /// <summary>
        /// Runs each query in order on one connection and returns the sum of affected rows; counts
        /// of 3 and 2 give 5. Commit happens only after the last query, so if any query throws, the
        /// transaction is disposed uncommitted and none of the changes are kept.
        /// </summary>
        public int QueryWithTransaction(IEnumerable<SqliteQuery> queries)
        {
            using var connection = new SQLiteConnection(GetConnectionString());
            connection.Open();
            using var cmd = new SQLiteCommand(connection);
            cmd.CommandTimeout = 120;
            cmd.CommandType = System.Data.CommandType.Text;
            var res = 0;

            using (var transaction = connection.BeginTransaction())
            {
                foreach (var q in queries)
                {
                    // One command is reused, so the previous query's parameters are cleared before
                    // this query's parameters are bound.
                    cmd.Parameters.Clear();
                    cmd.CommandText = q.Query;

                    // Params must not be null here, unlike the optional dictionaries of the other
                    // methods.
                    foreach (var param in q.Params)
                    {
                        cmd.Parameters.Add(new SQLiteParameter("@" + param.Key, param.Value));
                    }

                    res += cmd.ExecuteNonQuery();
                }

                transaction.Commit();
            }

            connection.Close();
            return res;
        }

        /// <summary>
        /// Returns one dictionary per row, keyed by column name; an empty result gives an empty
        /// list.
        /// </summary>
        public List<Dictionary<string, object>> GetRows(string query, Dictionary<string, object> parameters = null)
        {
            using var connection = new SQLiteConnection(GetConnectionString());
            using var cmd = new SQLiteCommand(query, connection);
            var rows = new List<Dictionary<string, object>>();
            connection.Open();
            cmd.CommandTimeout = 120;
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    cmd.Parameters.Add(new SQLiteParameter("@" + param.Key, param.Value));
                }
            }
            var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var dRow = new Dictionary<string, object>();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // NULL becomes an empty string here, while GetRow turns it into "NULL".
                    dRow.Add(reader.GetName(i), reader.IsDBNull(i) ? "" : reader.GetValue(i));
                }
                rows.Add(dRow);
            }
            reader.Close();
            connection.Close();
            return rows;
        }

        /// <summary>
        /// Expects at most one row: a second row repeats the column names, and Dictionary.Add
        /// throws. No row gives an empty dictionary.
        /// </summary>
        public Dictionary<string, object> GetRow(string query, Dictionary<string, object> parameters = null)
        {
            using var connection = new SQLiteConnection(GetConnectionString());
            using var cmd = new SQLiteCommand(query, connection);
            connection.Open();
            cmd.CommandTimeout = 120;
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    cmd.Parameters.Add(new SQLiteParameter("@" + param.Key, param.Value));
                }
            }
            var reader = cmd.ExecuteReader();
            var row = new Dictionary<string, object>();
            while (reader.Read())
            {
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    row.Add(reader.GetName(i), reader.IsDBNull(i) ? "NULL" : reader.GetValue(i));
                }
            }
            reader.Close();
            connection.Close();
            return row;
        }

        /// <summary>
        /// Returns the first column of the last row as an int, or 0 if the query gives no row.
        /// </summary>
        public int GetCount(string query, Dictionary<string, object> parameters = null)
        {
            using var connection = new SQLiteConnection(GetConnectionString());
            using var cmd = new SQLiteCommand(query, connection);
            connection.Open();
            cmd.CommandTimeout = 120;
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    cmd.Parameters.Add(new SQLiteParameter("@" + param.Key, param.Value));
                }
            }
            var reader = cmd.ExecuteReader();
            var row = 0;
            while (reader.Read())
            {
                row = reader.GetInt32(0);
            }
            reader.Close();
            connection.Close();
            return row;
        }

        /// <summary>
        /// With ignoreDoublicate the statement is INSERT OR IGNORE, so a row that breaks a unique
        /// constraint is skipped and the count is 0.
        /// </summary>
        public int Insert(string table, Dictionary<string, object> data, bool ignoreDoublicate = true)
        {
            using var connection = new SQLiteConnection(GetConnectionString());
            using var cmd = new SQLiteCommand(BuildInsertQuery(table, data, ignoreDoublicate), connection);
            connection.Open();
            cmd.CommandTimeout = 120;
            cmd.CommandType = System.Data.CommandType.Text;
            foreach (var param in data)
            {
                cmd.Parameters.Add(new SQLiteParameter("@" + param.Key, param.Value));
            }

            var rows = cmd.ExecuteNonQuery();
            connection.Close();
            return rows;
        }

        /// <summary>
        /// With where null the statement has no WHERE clause and changes every row of the table.
        /// </summary>
        public int Update(string table, Dictionary<string, object> data, Dictionary<string, object> where = null)
        {
            using var connection = new SQLiteConnection(GetConnectionString());
            using var cmd = new SQLiteCommand(BuildUpdateQuery(table, data, where), connection);
            connection.Open();
            cmd.CommandTimeout = 120;
            cmd.CommandType = System.Data.CommandType.Text;
            foreach (var param in data)
            {
                cmd.Parameters.Add(new SQLiteParameter("@" + param.Key, param.Value));
            }
            if (where != null)
            {
                foreach (var param in where)
                {
                    // The WHERE_ prefix matches the names that BuildUpdateQuery writes, so a
                    // column in both data and where gets two distinct parameters.
                    cmd.Parameters.Add(new SQLiteParameter("@WHERE_" + param.Key, param.Value));
                }
            }
            var rows = cmd.ExecuteNonQuery();
            connection.Close();
            return rows;
        }

        private string BuildUpdateQuery(string table, Dictionary<string, object> data,
            Dictionary<string, object> where = null)
        {
            var query = "UPDATE " + table + " SET ";
            var i = 0;
            foreach (var o in data)
            {
                i++;
                query += i < data.Count ? o.Key + " = @" + o.Key + "," : o.Key + " = @" + o.Key;
            }

            if (where != null)
            {
                query += " WHERE ";
                i = 0;
                foreach (var o in where)
                {
                    i++;
                    // Conditions are joined with AND; {id,k} gives " WHERE id = @WHERE_id AND k = @WHERE_k".
                    query += i < where.Count ? o.Key + " = @WHERE_" + o.Key + " AND " : o.Key + " = @WHERE_" + o.Key;
                }
            }

            return query;
        }

        private string BuildInsertQuery(string table, Dictionary<string, object> data,  bool ignoreDublicates)
        {
            var ignoreD = ignoreDublicates ? " OR IGNORE" : "";

            return
                $"INSERT {ignoreD} INTO {table} ({String.Join(",", data.Keys)}) VALUES (@{String.Join(",@", data.Keys)});";
        }
    }
}
