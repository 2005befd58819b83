/*
 * Writes timestamped, level-tagged lines to one log file per local day, after stripping absolute
 * paths and e-mail addresses from the message. A per-instance lock serializes appends, and I/O or
 * access errors are swallowed so logging never throws into the caller. Prune removes day files
 * whose last write is older than KeepDays.
 */
using System.Text.RegularExpressions;

namespace Agent.Core;

/// <summary>Daglog op schijf.</summary>
public sealed partial class FileLog
{
    public const int KeepDays = 14;

    private readonly object _gate = new();

    public FileLog(string directory)
    {
        Directory = directory;
    }

    public string Directory { get; }

    public void Info(string message) => Write("INFO", message);

    public void Error(string message, Exception? exception = null)
        => Write("FOUT", exception == null ? message : $"{message}: {exception}");

    private void Write(string level, string message)
    {
        // The time is read once, so the timestamp and the day in the file name always agree, even
        // for a line written just before midnight.
        DateTimeOffset time = DateTimeOffset.Now;
        // Invariant culture keeps the format the same on every machine culture.
        string line = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"{time:yyyy-MM-dd HH:mm:ss.fff zzz} {level} {Scrub(message)}{Environment.NewLine}");
        try
        {
            // The lock only covers writers that share this instance; separate instances on the
            // same directory are not serialized by it.
            lock (_gate)
            {
                System.IO.Directory.CreateDirectory(Directory);
                File.AppendAllText(Path.Combine(Directory, $"agent-{time:yyyyMMdd}.log"), line);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Loggen mag de werking niet raken.
        }
    }

    /// <summary>Vervangt absolute paden en adressen. In een logregel horen geen mappen van een gebruiker.</summary>
    public static string Scrub(string text)
    {
        // Quoted paths go first and are replaced whole with their quotes kept, so
        // 'C:\Users\x\a.txt' becomes '[pad]'.
        text = QuotedPath().Replace(text, m => m.Groups["q"].Value + "[pad]" + m.Groups["q"].Value);
        text = PathLike().Replace(text, m => m.Value.EndsWith(".cs", StringComparison.OrdinalIgnoreCase)
            ? $"[pad]{Path.DirectorySeparatorChar}{m.Value[(m.Value.LastIndexOfAny(['\\', '/']) + 1)..]}"
            : "[pad]");
        return Email().Replace(text, "[e-mail]");
    }

    [GeneratedRegex("(?<q>['\"])(?:[A-Za-z]:[\\\\/]|\\\\\\\\|/(?:Users|home|Volumes|private|var|tmp|mnt)/)[^'\"\\r\\n]*\\k<q>")]
    private static partial Regex QuotedPath();

    [GeneratedRegex("(?:(?<![\\w])[A-Za-z]:[\\\\/]|\\\\\\\\|(?<![\\w.])/(?:Users|home|Volumes|private|var|tmp|mnt)/)[^\\r\\n'\"<>|*?]+?(?=:line|['\"<>|*?]|\\r|\\n|$)", RegexOptions.Multiline)]
    private static partial Regex PathLike();

    [GeneratedRegex(@"[\w.+-]+@[\w-]+(?:\.[\w-]+)+")]
    private static partial Regex Email();

    /// <summary>Ruimt logs op die langer dan <see cref="KeepDays"/> dagen oud zijn.</summary>
    public void Prune()
    {
        if (!System.IO.Directory.Exists(Directory)) return;
        // The age comes from the file's last-write time, not the date in its name.
        DateTime cutoff = DateTime.Now.AddDays(-KeepDays);
        foreach (string path in System.IO.Directory.EnumerateFiles(Directory, "agent-*.log"))
        {
            try
            {
                // Errors are caught per file, so one locked file doesn't stop the others from
                // being pruned.
                if (File.GetLastWriteTime(path) < cutoff) File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
