/*
 * Demonstrates the SqLite wrapper on the database file named on the command line. It resets a task
 * table, inserts and updates rows, and runs a two-statement transaction. It then prints rows and
 * counts, returning exit code 1 when the argument is missing.
 */
using System;
using System.Collections.Generic;
using Team.Sql;

if (args.Length != 1)
{
    Console.WriteLine("usage: dotnet run --project example -- <database file>");
    return 1;
}

var db = new SqLite(args[0]);
db.Query("CREATE TABLE IF NOT EXISTS task (id INTEGER PRIMARY KEY, title TEXT, status TEXT)");
// Clearing the table lets the fixed ids 1 and 2 be inserted again on every run.
db.Query("DELETE FROM task");

db.Insert("task", new Dictionary<string, object> { { "id", 1 }, { "title", "write" }, { "status", "open" } });
db.Insert("task", new Dictionary<string, object> { { "id", 2 }, { "title", "test" }, { "status", "open" } });
// Id 2 already exists, and SqLiteTests expects Insert to skip such a row and report 0.
var skipped = db.Insert("task", new Dictionary<string, object> { { "id", 2 }, { "title", "again" }, { "status", "open" } });
Console.WriteLine($"duplicate insert: {skipped} rows");

db.Update("task", new Dictionary<string, object> { { "status", "done" } }, new Dictionary<string, object> { { "id", 1 } });

// With task 1 already done, the insert adds id 3 and the update matches ids 2 and 3. Summed as the
// tests expect, that prints 3, and the titles become test! and ship!.
var batch = db.QueryWithTransaction(new List<SqliteQuery>
{
    new SqliteQuery { Query = "INSERT INTO task (id, title, status) VALUES (@id, @title, 'open')", Params = new Dictionary<string, object> { { "id", 3 }, { "title", "ship" } } },
    new SqliteQuery { Query = "UPDATE task SET title = title || '!' WHERE status = @status", Params = new Dictionary<string, object> { { "status", "open" } } },
});
Console.WriteLine($"batch: {batch} rows");

foreach (var row in db.GetRows("SELECT id, title, status FROM task ORDER BY id"))
{
    Console.WriteLine($"{row["id"]} {row["title"]} {row["status"]}");
}

var first = db.GetRow("SELECT title FROM task WHERE id = @id", new Dictionary<string, object> { { "id", 1 } });
Console.WriteLine($"row 1: {first["title"]}");
Console.WriteLine($"open: {db.GetCount("SELECT COUNT(*) FROM task WHERE status = 'open'")}");
return 0;
