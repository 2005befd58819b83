using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Agent.Core.Tests;

public class StoreTests
{
    static readonly DateOnly Day = new(2025, 3, 12);

    [Fact]
    public void OpensEncryptedGivesBackWhatWasSavedAndRefusesAWrongKey()
    {
        using var temp = new TestStore();
        var segment = new Segment(TestStore.At(Day, 9), TestStore.At(Day, 10), "winword", "Offerte P1001", @"C:\d\Offerte.docx");
        temp.Store.Save([segment]);
        temp.Store.Approve(Day, [new ApprovedEntry(Day, "P1001", "Bakker", "Dossierwerk", 60, "Offerte")], TestStore.At(Day, 17));

        var again = temp.Reopen();
        Assert.Equal([segment], again.Between(TestStore.At(Day, 0), TestStore.At(Day, 23)));
        Assert.Equal("Offerte", Assert.Single(again.Approved(Day, Day)).Description);
        again.Dispose();

        // Neither the header nor the saved text may be readable on disk.
        var bytes = File.ReadAllBytes(temp.Path);
        Assert.False(bytes.AsSpan().StartsWith("SQLite format 3"u8));
        Assert.DoesNotContain("Offerte", Encoding.Latin1.GetString(bytes));
        Assert.ThrowsAny<SqliteException>(() => new LocalStore(temp.Path, "another-key"));
    }

    [Fact]
    public void MigratesAnOlderStoreAndRefusesANewerOne()
    {
        using var temp = new TestStore();
        temp.Store.Dispose();
        File.Delete(temp.Path);
        var start = TestStore.At(Day, 9);
        // A store as the second schema version left it: segments without document or project,
        // approved entries without activity.
        Execute(temp.Path, $"""
            CREATE TABLE segment (start_ms INTEGER PRIMARY KEY, end_ms INTEGER NOT NULL, offset_min INTEGER NOT NULL, app TEXT NOT NULL, title TEXT);
            CREATE INDEX segment_end ON segment (end_ms);
            CREATE TABLE approved_entry (day TEXT NOT NULL, line INTEGER NOT NULL, project_number TEXT NOT NULL, project_name TEXT NOT NULL,
                minutes INTEGER NOT NULL, description TEXT NOT NULL, approved_ms INTEGER NOT NULL, PRIMARY KEY (day, line));
            INSERT INTO segment VALUES ({start.ToUnixTimeMilliseconds()}, {start.AddHours(1).ToUnixTimeMilliseconds()}, {(int)start.Offset.TotalMinutes}, 'excel', 'Begroting');
            INSERT INTO approved_entry VALUES ('{Day:O}', 0, 'P1001', 'Bakker', 45, 'Oud', 1);
            PRAGMA user_version = 2;
            """);

        var store = temp.Reopen();
        Assert.Equal([new Segment(start, start.AddHours(1), "excel", "Begroting")], store.Between(start, start.AddDays(1)));
        Assert.Equal(new ApprovedEntry(Day, "P1001", "Bakker", "", 45, "Oud"), Assert.Single(store.Approved(Day, Day)));
        // The added columns and tables are there to write to.
        store.SetProject([start], "P1002");
        store.SetWbsoNoticeDay(Day);
        Assert.Equal("P1002", Assert.Single(store.ChosenBetween(start, start.AddDays(1))).ProjectNumber);
        Assert.Equal(Day, store.WbsoNoticeDay());
        store.Dispose();

        Execute(temp.Path, "PRAGMA user_version = 99;");
        Assert.Throws<InvalidOperationException>(() => new LocalStore(temp.Path, TestStore.Key));
    }

    static void Execute(string path, string sql)
    {
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Password = TestStore.Key, Pooling = false }.ToString());
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
