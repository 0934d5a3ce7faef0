/*
 * Runs SQL against a MySQL server and creates a new connection for every call from the settings in
 * a MysqlConnect and the SSL options in an OdbcOptions. The query methods each build the
 * connection string, open a connection, run one command and close it, so no connection is shared
 * between calls. Besides the settings, the only value a call leaves behind is the id from the last
 * Insert. Methods that take parameters get the names without the leading @ and add it when
 * binding. Insert and Update build their SQL text from the dictionary keys and bind each value
 * under a name made from the same key, so the text and the parameters line up.
 */
using System.Collections.Generic;
using MySql.Data.MySqlClient;

namespace Team.Sql
{
    public class Mysql
    {
        /// <summary>
        /// Server, credentials, port, zero-date flags and command timeout are read from this on
        /// every call.
        /// </summary>
        private MysqlConnect _mysql;


        /// <summary>
        /// Holds SSL file paths and a flag; GetConnectionString copies them into the builder each
        /// time, and ForceSsl turns on SslMode Required.
        /// </summary>
        public class OdbcOptions
        {
            public string SslCert { get; set; }
            public string SslKey { get; set; }
            public string SslCa { get; set; }
            public bool ForceSsl { get; set; }
        }

        private readonly OdbcOptions _option;

        /// <summary>
        /// Set by Insert and read by LastInsertedId; stays 0 until the first Insert on this
        /// instance.
        /// </summary>
        private int _lastInsertedId;

        public Mysql(MysqlConnect options)
        {
            // The options object is built empty here; GetConnectionString hands its SSL settings
            // on to the connection.
            _option = new OdbcOptions();
            _mysql = options;
        }

        /// <summary>
        /// Builds the string anew on each call, so changes made through Option take effect on the
        /// next query.
        /// </summary>
        private string GetConnectionString()
        {
            // The builder quotes each value, so a password holding ";" stays whole.
            var builder = new MySqlConnectionStringBuilder
            {
                Server = _mysql.Server, Database = _mysql.Database, UserID = _mysql.Uid,
                Password = _mysql.Password, Port = (uint)_mysql.Port,
                AllowZeroDateTime = _mysql.AllowZeroDatetime, ConvertZeroDateTime = _mysql.ConvertZeroDatetime,
                SslCa = _option.SslCa, SslCert = _option.SslCert, SslKey = _option.SslKey
            };
            // Without ForceSsl the SslMode is left at the builder's default.
            if (_option.ForceSsl)
            {
                builder.SslMode = MySqlSslMode.Required;
            }

            return builder.ConnectionString;
        }


        /// <summary>
        /// Runs a statement that returns no rows and gives back the count from ExecuteNonQuery, for
        /// example 3 for an UPDATE that changed three rows.
        /// </summary>
        public int Query(string query, Dictionary<string, object> parameters = null)
        {
            using var connection = new MySqlConnection(GetConnectionString());
            using var cmd = new MySqlCommand(query, connection);
            connection.Open();
            // CommandTimeout is in seconds and comes from the MysqlConnect settings.
            cmd.CommandTimeout = _mysql.TimeOut;
            cmd.CommandType = System.Data.CommandType.Text;
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    // A key of "id" binds as @id, so the query text must use @id.
                    cmd.Parameters.Add(new MySqlParameter("@" + param.Key, param.Value));
                }
            }

            var count = cmd.ExecuteNonQuery();
            // The using declarations also dispose the command and connection when an exception
            // leaves the method early.
            connection.Close();
            return count;
        }

        /// <summary>
        /// Reads every row into its own dictionary keyed by column name, in read order; an empty
        /// result gives an empty list.
        /// </summary>
        public List<Dictionary<string, object>> GetRows(string query, Dictionary<string, object> parameters = null)
        {
            using var connection = new MySqlConnection(GetConnectionString());
            using var cmd = new MySqlCommand(query, connection);
            var rows = new List<Dictionary<string, object>>();
            connection.Open();
            cmd.CommandTimeout = _mysql.TimeOut;
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    cmd.Parameters.Add(new MySqlParameter("@" + param.Key, param.Value));
                }
            }

            var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var dRow = new Dictionary<string, object>();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // NULL comes back here as an empty string, as in SqLite.GetRows.
                    dRow.Add(reader.GetName(i), reader.IsDBNull(i) ? "" : reader.GetValue(i));
                }

                rows.Add(dRow);
            }

            reader.Close();
            connection.Close();
            return rows;
        }

        /// <summary>
        /// Meant for a query with at most one row: a second row would Add the same column names
        /// again, and Dictionary.Add throws on a duplicate key. No row gives an empty dictionary.
        /// </summary>
        public Dictionary<string, object> GetRow(string query, Dictionary<string, object> parameters = null)
        {
            using var connection = new MySqlConnection(GetConnectionString());
            using var cmd = new MySqlCommand(query, connection);
            connection.Open();
            cmd.CommandTimeout = _mysql.TimeOut;
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    cmd.Parameters.Add(new MySqlParameter("@" + param.Key, param.Value));
                }
            }

            var reader = cmd.ExecuteReader();
            var row = new Dictionary<string, object>();
            while (reader.Read())
            {
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // Unlike GetRows, a NULL column here becomes the string "NULL", not an empty
                    // string.
                    row.Add(reader.GetName(i), reader.IsDBNull(i) ? "NULL" : reader.GetValue(i));
                }
            }

            reader.Close();
            connection.Close();
            return row;
        }

        /// <summary>
        /// Returns the first column of the last row read as an int, or 0 when the query returns no
        /// rows; meant for a single-value query such as SELECT COUNT(*).
        /// </summary>
        public int GetCount(string query, Dictionary<string, object> parameters = null)
        {
            using var connection = new MySqlConnection(GetConnectionString());
            using var cmd = new MySqlCommand(query, connection);
            connection.Open();
            cmd.CommandTimeout = _mysql.TimeOut;
            if (parameters != null)
            {
                foreach (var param in parameters)
                {
                    cmd.Parameters.Add(new MySqlParameter("@" + param.Key, param.Value));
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
        /// Loads a delimited file into a table with MySqlBulkLoader and returns the number of rows
        /// that Load reports.
        /// </summary>
        public int BulkInsert(string table, string file, string fieldTerminator, string lineTerminator)
        {
            using var connection = new MySqlConnection(GetConnectionString());
            var bulk = new MySqlBulkLoader(connection);
            bulk.TableName = table;
            bulk.FieldTerminator = fieldTerminator;
            bulk.LineTerminator = lineTerminator;
            bulk.FileName = file;
            // 0 means the first line of the file is loaded as data, so the file must not start
            // with a header.
            bulk.NumberOfLinesToSkip = 0;
            var rows = bulk.Load();
            connection.Close();
            return rows;
        }

        /// <summary>
        /// Inserts one row built from data, where each key is a column name; with ignoreDuplicate
        /// the statement becomes INSERT IGNORE, so a row that clashes with a unique key is skipped
        /// and the count is 0.
        /// </summary>
        public int Insert(string table, Dictionary<string, object> data, bool ignoreDuplicate = true)
        {
            using var connection = new MySqlConnection(GetConnectionString());
            using var cmd = new MySqlCommand(BuildInsertQuery(table, data, ignoreDuplicate), connection);
            connection.Open();
            cmd.CommandTimeout = _mysql.TimeOut;
            cmd.CommandType = System.Data.CommandType.Text;
            foreach (var param in data)
            {
                cmd.Parameters.Add(new MySqlParameter("@" + param.Key, param.Value));
            }

            var rows = cmd.ExecuteNonQuery();
            // Read before Close, while the command still belongs to the session that ran the
            // INSERT; the long id is cast to int.
            _lastInsertedId = (int)cmd.LastInsertedId;
            connection.Close();
            return rows;
        }

        /// <summary>
        /// Sets the columns in data on the rows that match every pair in where; with where null
        /// there is no WHERE clause and every row of the table is updated.
        /// </summary>
        public int Update(string table, Dictionary<string, object> data, Dictionary<string, object> where = null)
        {
            using var connection = new MySqlConnection(GetConnectionString());
            using var cmd = new MySqlCommand(BuildUpdateQuery(table, data, where), connection);
            connection.Open();
            cmd.CommandTimeout = _mysql.TimeOut;
            cmd.CommandType = System.Data.CommandType.Text;
            foreach (var param in data)
            {
                cmd.Parameters.Add(new MySqlParameter("@" + param.Key, param.Value));
            }

            if (where != null)
            {
                foreach (var param in where)
                {
                    // The WHERE_ prefix keeps a column that is both set and matched from binding
                    // two values under one name: data {status} and where {status} give @status and
                    // @WHERE_status.
                    cmd.Parameters.Add(new MySqlParameter("@WHERE_" + param.Key, param.Value));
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
                    // Several conditions are joined with AND, so all of them must hold.
                    query += i < where.Count
                        ? o.Key + " = @WHERE_" + o.Key + " AND "
                        : o.Key + " = @WHERE_" + o.Key;
                }
            }

            return query;
        }

        private string BuildInsertQuery(string table, Dictionary<string, object> data,
            bool ignoreDuplicate)
        {
            var ignoreD = "";
            if (ignoreDuplicate)
            {
                ignoreD = "IGNORE";
            }

            return "INSERT " + ignoreD + " INTO " + table + "(" + string.Join(",", data.Keys) +
                   ") VALUES (@" + string.Join(",@", data.Keys) + ");";
        }

        /// <summary>
        /// Returns the id that the last Insert of this instance got on its own connection, as
        /// last_insert_id() is per session and a later connection from the pool may be another one.
        /// </summary>
        public int LastInsertedId()
        {
            return _lastInsertedId;
        }

        /// <summary>
        /// Gives callers the same OdbcOptions instance that GetConnectionString reads, so SSL
        /// settings are set here after construction and before the first query.
        /// </summary>
        public OdbcOptions Option => _option;
    }
}
