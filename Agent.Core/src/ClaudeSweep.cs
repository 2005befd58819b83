namespace Agent.Core;

/// <summary>
/// Reads Claude Code's session transcripts into the store: <c>.claude/projects</c> in the home
/// folder holds one folder per project and one <c>.jsonl</c> file per session; a session's helper
/// transcripts sit in <c>&lt;session&gt;/subagents</c> beside it.
/// </summary>
public static class ClaudeSweep
{
    /// <summary>
    /// Reads every session whose transcript or helper transcripts changed since the stamp
    /// <see cref="LocalStore.ClaudeFiles"/> gives, saves its spans and marks the file. Returns how
    /// many sessions were read.
    /// </summary>
    public static int Run(LocalStore store, NumberPattern pattern, string? home = null)
    {
        var root = Path.Combine(home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects");
        if (!Directory.Exists(root)) return 0;
        var known = store.ClaudeFiles();
        var read = 0;
        foreach (var file in Directory.EnumerateDirectories(root).SelectMany(folder => Directory.EnumerateFiles(folder, "*.jsonl")))
        {
            try
            {
                var session = Path.GetFileNameWithoutExtension(file);
                var helpers = Path.Combine(Path.GetDirectoryName(file)!, session, "subagents");
                var helperFiles = Directory.Exists(helpers) ? Directory.GetFiles(helpers, "*.jsonl") : [];
                // The stamp is the latest write of the session's files, taken before reading, so a
                // write during the read is picked up by the next sweep.
                var stamp = helperFiles.Append(file).Max(f => new DateTimeOffset(File.GetLastWriteTimeUtc(f)).ToUnixTimeMilliseconds());
                if (known.TryGetValue(file, out var last) && last == stamp) continue;
                store.SaveClaude(ClaudeTranscript.Read(session, Lines(file), helperFiles.SelectMany(Lines).ToList(), pattern));
                store.MarkClaudeFile(file, stamp);
                read++;
            }
            // A transcript that vanishes or can't be opened is left unmarked and tried again next
            // time.
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return read;
    }

    /// <summary>Claude Code keeps appending to a running session, so the file is shared for writing.</summary>
    private static List<string> Lines(string path)
    {
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        var lines = new List<string>();
        while (reader.ReadLine() is { } line) lines.Add(line);
        return lines;
    }
}
