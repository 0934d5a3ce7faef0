/*
 * Tests the Mysql wrapper against a MySQL server on localhost, using a fixed test database and
 * account. Each test first calls CreateTable, which drops and recreates table t with the columns
 * it needs. Leftovers from an earlier test therefore never affect the next one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Team.Sql.Tests
{
    // One class, so these never run in parallel: they share table t.
    public class MysqlTests
    {
        private readonly Mysql _db = new Mysql(new MysqlConnect
        {
            Server = "localhost", Port = 3306, Database = "team_sql_test", Uid = "team_sql", Password = "te;st", TimeOut = 30
        });

        private void CreateTable(string columns)
        {
            _db.Query("DROP TABLE IF EXISTS t");
            // A CREATE statement affects no rows, so it reports 0.
            Assert.Equal(0, _db.Query("CREATE TABLE t (" + columns + ")"));
        }

        [Fact]
        public void QueryGetRowsGetRowAndGetCount()
        {
            CreateTable("id INT PRIMARY KEY, name VARCHAR(20)");
            // One statement inserts two rows, one from parameters and one from literals, so 2 rows
            // are reported.
            Assert.Equal(2, _db.Query("INSERT INTO t (id, name) VALUES (@id, @name), (2, NULL)",
                new Dictionary<string, object> { { "id", 1 }, { "name", "a" } }));

            var rows = _db.GetRows("SELECT id, name FROM t ORDER BY id");
            // A NULL name reads as an empty string from GetRows but as the text NULL from GetRow.
            Assert.Equal("a", rows[0]["name"]);
            Assert.Equal("", rows[1]["name"]);
            Assert.Equal("NULL", _db.GetRow("SELECT name FROM t WHERE id = @id", new Dictionary<string, object> { { "id", 2 } })["name"]);
            Assert.Equal(2, _db.GetCount("SELECT COUNT(*) FROM t"));
            Assert.Equal(0, _db.Query("DROP TABLE t"));
        }

        [Fact]
        public void InsertIgnoresDuplicateUnlessToldAndLastInsertedIdFollows()
        {
            CreateTable("id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(20) UNIQUE");
            Assert.Equal(1, _db.Insert("t", new Dictionary<string, object> { { "name", "a" } }));
            // The first auto-increment id in the freshly created table is 1.
            Assert.Equal(1, _db.LastInsertedId());
            // Parallel reads leave more than one idle connection in the pool.
            Parallel.For(0, 3, i => _db.GetCount("SELECT SLEEP(0.2)"));
            Assert.Equal(1, _db.Insert("t", new Dictionary<string, object> { { "name", "b" } }));
            // The test expects LastInsertedId to give this insert's id, 2, even with several idle
            // connections pooled.
            Assert.Equal(2, _db.LastInsertedId());

            // name is UNIQUE, so adding a again returns 0 by default and throws when false is
            // passed.
            Assert.Equal(0, _db.Insert("t", new Dictionary<string, object> { { "name", "a" } }));
            Assert.ThrowsAny<Exception>(() => _db.Insert("t", new Dictionary<string, object> { { "name", "a" } }, false));
        }

        [Fact]
        public void UpdateColumnBothSetAndFilteredOn()
        {
            CreateTable("id INT PRIMARY KEY, status VARCHAR(20)");
            _db.Query("INSERT INTO t VALUES (1, 'open'), (2, 'open'), (3, 'closed')");
            Assert.Equal(2, _db.Update("t", new Dictionary<string, object> { { "status", "done" } },
                new Dictionary<string, object> { { "status", "open" } }));
            Assert.Equal(2, _db.GetCount("SELECT COUNT(*) FROM t WHERE status = 'done'"));
        }

        [Fact]
        public void BulkInsertLoadsFile()
        {
            CreateTable("a VARCHAR(10), b VARCHAR(10)");
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.WriteAllText(file, "x1;s1\nx2;s2\n");
            // The file holds two lines with ';' between fields, each ended by a newline, so 2 rows
            // load.
            Assert.Equal(2, _db.BulkInsert("t", file, ";", "\n"));
            Assert.Equal(1, _db.GetCount("SELECT COUNT(*) FROM t WHERE a = 'x2' AND b = 's2'"));
            File.Delete(file);
        }

        [Fact]
        public void ForceSslReachesConnection()
        {
            _db.Option.ForceSsl = true;
            // The query is expected to fail while ForceSsl is set, which shows the option reaches
            // the connection. Clearing it makes queries work again.
            Assert.ThrowsAny<Exception>(() => _db.GetCount("SELECT 1"));
            _db.Option.ForceSsl = false;
            Assert.Equal(1, _db.GetCount("SELECT 1"));
        }
    }
}
