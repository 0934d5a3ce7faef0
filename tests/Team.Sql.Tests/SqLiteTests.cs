/*
 * Tests the SqLite wrapper on a new database file in the temp folder. xUnit makes one instance per
 * test, so each test gets its own file and calls CreateTable itself. The tests pin write row
 * counts and transaction rollback. They also pin how reads render NULL and missing rows, duplicate
 * handling in Insert, and Update with and without a filter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Team.Sql.Tests
{
    public class SqLiteTests
    {
        private readonly SqLite _db = new SqLite(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));

        private void CreateTable()
        {
            _db.Query("CREATE TABLE t (id INTEGER PRIMARY KEY, name TEXT, status TEXT)");
        }

        [Fact]
        public void QueryReturnsAffectedRows()
        {
            CreateTable();
            Assert.Equal(1, _db.Query("INSERT INTO t (id, name) VALUES (@id, @name)",
                new Dictionary<string, object> { { "id", 1 }, { "name", "a" } }));
            _db.Query("INSERT INTO t (id, name) VALUES (2, 'b')");
            // Both rows have an id of 1 or more, so the delete reports 2.
            Assert.Equal(2, _db.Query("DELETE FROM t WHERE id >= @id", new Dictionary<string, object> { { "id", 1 } }));
        }

        [Fact]
        public void QueryWithTransactionSumsRowsAndKeepsNothingOnFailure()
        {
            CreateTable();
            _db.Query("INSERT INTO t (id, status) VALUES (1, 'open'), (2, 'open'), (3, 'open')");
            var count = _db.QueryWithTransaction(new List<SqliteQuery>
            {
                new SqliteQuery { Query = "INSERT INTO t (id, status) VALUES (@id, 'new')", Params = new Dictionary<string, object> { { "id", 4 } } },
                new SqliteQuery { Query = "UPDATE t SET name = @name WHERE status = 'open'", Params = new Dictionary<string, object> { { "name", "x" } } },
            });
            // The count is 1 inserted row plus 3 updated 'open' rows. Row 4 has status 'new' and
            // is not matched.
            Assert.Equal(4, count);

            Assert.ThrowsAny<Exception>(() => _db.QueryWithTransaction(new List<SqliteQuery>
            {
                new SqliteQuery { Query = "INSERT INTO t (id) VALUES (5)", Params = new Dictionary<string, object>() },
                new SqliteQuery { Query = "INSERT INTO t (id) VALUES (1)", Params = new Dictionary<string, object>() },
            }));
            // Id 1 already exists, so the batch throws. The count staying at 4 shows the id 5
            // insert was undone too.
            Assert.Equal(4, _db.GetCount("SELECT COUNT(*) FROM t"));
        }

        [Fact]
        public void GetRowsGetRowAndGetCountReadRows()
        {
            CreateTable();
            _db.Query("INSERT INTO t (id, name) VALUES (1, 'a'), (2, NULL)");

            var rows = _db.GetRows("SELECT id, name FROM t ORDER BY id");
            Assert.Equal(2, rows.Count);
            Assert.Equal("a", rows[0]["name"]);
            // The NULL name comes back as an empty string from GetRows.
            Assert.Equal("", rows[1]["name"]);

            var row = _db.GetRow("SELECT id, name FROM t WHERE id = @id", new Dictionary<string, object> { { "id", 2 } });
            // SQLite INTEGER values arrive as a 64-bit long, hence 2L. Unlike GetRows, GetRow
            // renders the NULL name as the text NULL.
            Assert.Equal(2L, row["id"]);
            Assert.Equal("NULL", row["name"]);
            // A query with no match gives an empty row rather than null.
            Assert.Empty(_db.GetRow("SELECT id FROM t WHERE id = 9"));

            Assert.Equal(1, _db.GetCount("SELECT COUNT(*) FROM t WHERE name = @name", new Dictionary<string, object> { { "name", "a" } }));
        }

        [Fact]
        public void InsertSkipsDuplicateUnlessTold()
        {
            CreateTable();
            var data = new Dictionary<string, object> { { "id", 1 }, { "name", "a" } };
            Assert.Equal(1, _db.Insert("t", data));
            // The repeated key is skipped, giving 0 rows and leaving the count at 1. Passing false
            // makes it throw instead.
            Assert.Equal(0, _db.Insert("t", data));
            Assert.Equal(1, _db.GetCount("SELECT COUNT(*) FROM t"));
            Assert.ThrowsAny<Exception>(() => _db.Insert("t", data, false));
        }

        [Fact]
        public void UpdateWithAndWithoutWhere()
        {
            CreateTable();
            _db.Query("INSERT INTO t (id, status) VALUES (1, 'open'), (2, 'open'), (3, 'closed')");

            Assert.Equal(2, _db.Update("t", new Dictionary<string, object> { { "status", "done" } },
                new Dictionary<string, object> { { "status", "open" } }));
            Assert.Equal(2, _db.GetCount("SELECT COUNT(*) FROM t WHERE status = 'done'"));

            // Without a filter every row is updated, so all 3 change.
            Assert.Equal(3, _db.Update("t", new Dictionary<string, object> { { "name", "x" } }));
            Assert.Equal(3, _db.GetCount("SELECT COUNT(*) FROM t WHERE name = 'x'"));
        }
    }
}
