/*
 * Tests the FireBird wrapper against an embedded Firebird database. xUnit builds a new instance
 * for each test, so the constructor creates a uniquely named database file with table t, and no
 * test sees another's rows. The tests pin how inserts, reads, updates and transactions report
 * rows, and how NULL values and duplicate keys are handled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FirebirdSql.Data.FirebirdClient;
using Xunit;

namespace Team.Sql.Tests
{
    public class FireBirdTests
    {
        private readonly FireBird _db;

        public FireBirdTests()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fdb");
            // The file is created with the embedded server type and the SYSDBA user, so the
            // fbclient native library must be loadable.
            FbConnection.CreateDatabase(new FbConnectionStringBuilder
            {
                Database = file, ServerType = FbServerType.Embedded, UserID = "SYSDBA", ClientLibrary = "fbclient"
            }.ConnectionString);
            _db = new FireBird(file);
            _db.Query("CREATE TABLE t (id INTEGER PRIMARY KEY, name VARCHAR(20), status VARCHAR(20))");
        }

        [Fact]
        public void QueryAndReadsReturnRows()
        {
            Assert.Equal(1, _db.Query("INSERT INTO t (id, name) VALUES (@id, @name)",
                new Dictionary<string, object> { { "id", 1 }, { "name", "a" } }));
            _db.Query("INSERT INTO t (id) VALUES (2)");

            var rows = _db.GetRows("SELECT id, name FROM t ORDER BY id");
            Assert.Equal(2, rows.Count);
            // Firebird stores unquoted identifiers in upper case, so the row keys are NAME, not
            // name.
            Assert.Equal("a", rows[0]["NAME"]);
            // Row 2 has a NULL name. GetRows gives it as an empty string, while GetRow below gives
            // the text NULL.
            Assert.Equal("", rows[1]["NAME"]);

            Assert.Equal("NULL", _db.GetRow("SELECT name FROM t WHERE id = @id", new Dictionary<string, object> { { "id", 2 } })["NAME"]);
            // A query matching nothing yields an empty row, not null.
            Assert.Empty(_db.GetRow("SELECT name FROM t WHERE id = 9"));
            Assert.Equal(2, _db.GetCount("SELECT COUNT(*) FROM t"));
        }

        [Fact]
        public void QueryWithTransactionSumsRowsAndKeepsNothingOnFailure()
        {
            _db.Query("INSERT INTO t (id, status) VALUES (1, 'open')");
            _db.Query("INSERT INTO t (id, status) VALUES (2, 'open')");
            _db.Query("INSERT INTO t (id, status) VALUES (3, 'open')");
            // 4 is the sum of 1 inserted row and the 3 updated 'open' rows. The new row has status
            // 'new', so the update skips it.
            Assert.Equal(4, _db.QueryWithTransaction(new List<FireBirdQuery>
            {
                new FireBirdQuery { Query = "INSERT INTO t (id, status) VALUES (@id, 'new')", Params = new Dictionary<string, object> { { "id", 4 } } },
                new FireBirdQuery { Query = "UPDATE t SET name = @name WHERE status = 'open'", Params = new Dictionary<string, object> { { "name", "x" } } },
            }));

            // The second statement repeats primary key 1 and fails. The count staying at 4 shows
            // the id 5 insert was rolled back with it.
            Assert.ThrowsAny<FbException>(() => _db.QueryWithTransaction(new List<FireBirdQuery>
            {
                new FireBirdQuery { Query = "INSERT INTO t (id) VALUES (5)", Params = new Dictionary<string, object>() },
                new FireBirdQuery { Query = "INSERT INTO t (id) VALUES (1)", Params = new Dictionary<string, object>() },
            }));
            Assert.Equal(4, _db.GetCount("SELECT COUNT(*) FROM t"));
        }

        [Fact]
        public void InsertSkipsDuplicateUnlessTold()
        {
            var data = new Dictionary<string, object> { { "id", 1 }, { "name", "a" } };
            Assert.Equal(1, _db.Insert("t", data));
            // Inserting the same key again returns 0 and adds nothing, while passing false makes
            // the duplicate throw instead.
            Assert.Equal(0, _db.Insert("t", data));
            Assert.Equal(1, _db.GetCount("SELECT COUNT(*) FROM t"));
            Assert.ThrowsAny<FbException>(() => _db.Insert("t", data, false));
        }

        [Fact]
        public void UpdateWithWhereOnASetColumn()
        {
            _db.Query("INSERT INTO t (id, status) VALUES (1, 'open')");
            _db.Query("INSERT INTO t (id, status) VALUES (2, 'open')");
            _db.Query("INSERT INTO t (id, status) VALUES (3, 'closed')");
            // status is both the set column and the filter column. Only the two 'open' rows may
            // change, so the two values must stay apart.
            Assert.Equal(2, _db.Update("t", new Dictionary<string, object> { { "status", "done" } },
                new Dictionary<string, object> { { "status", "open" } }));
            Assert.Equal(2, _db.GetCount("SELECT COUNT(*) FROM t WHERE status = 'done'"));
        }
    }
}
