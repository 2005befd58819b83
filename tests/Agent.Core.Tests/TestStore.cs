using Microsoft.Data.Sqlite;

namespace Agent.Core.Tests;

/// <summary>An encrypted store in a temporary folder, removed again after the test.</summary>
public sealed class TestStore : IDisposable
{
    public const string Key = "test-key";

    public string Folder { get; } = Directory.CreateTempSubdirectory("agent-core-test-").FullName;
    public string Path => System.IO.Path.Combine(Folder, "store.db");
    public LocalStore Store { get; private set; }

    public TestStore() => Store = new LocalStore(Path, Key);

    /// <summary>Closes the store and opens the same file again, as after a restart.</summary>
    public LocalStore Reopen()
    {
        Store.Dispose();
        return Store = new LocalStore(Path, Key);
    }

    /// <summary>A local time on a day, in the machine's zone, as the program builds its days.</summary>
    public static DateTimeOffset At(DateOnly day, int hour, int minute = 0) =>
        new(day.ToDateTime(new TimeOnly(hour, minute)));

    public void Dispose()
    {
        Store.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
