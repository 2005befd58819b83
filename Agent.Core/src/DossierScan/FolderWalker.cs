namespace Agent.Core.DossierScan;

/// <summary>
/// Loopt een boom af en levert elke map als kandidaat, en daarnaast elk bestand met minstens
/// drie cijfers achter elkaar in de naam als los, zwak kandidaat.
///
/// <para>Eerst: we vragen <c>EnumerateFileSystemInfos</c>, niet <c>EnumerateDirectories</c>.
/// Dat is het verschil tussen "loop de mappen af" en "sta in de map en kijk wat erin ligt".
/// Op een map met zevenduizend bestanden zijn dat niet twee iteraties maar één.</para>
/// </summary>
public static class FolderWalker
{
    // Mappen waar nooit een dossier in staat: systeemmappen, ontwikkelmappen en
    // synchronisatie-caches.
    private static readonly HashSet<string> SkipNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Windows.old", "Program Files", "Program Files (x86)", "ProgramData",
        "AppData", "$Recycle.Bin", "System Volume Information", "Recovery", "PerfLogs", "MSOCache",
        "$WinREAgent", "$SysReset", "Config.Msi", "node_modules", ".git", ".svn", ".vs", "bin", "obj",
        "__pycache__", "OneDriveTemp", ".dropbox.cache",
    };

    /// <summary>
    /// Depth limit used when the caller passes none; see the check where subfolders are pushed.
    /// </summary>
    public const int DefaultDepth = 8;
    /// <summary>
    /// Upper bound on weak file candidates per walk, to keep memory and result size bounded on huge
    /// shares.
    /// </summary>
    public const int MaxFileCandidates = 200_000;
    /// <summary>
    /// Upper bound on list paths collected per walk.
    /// </summary>
    public const int MaxLists = 200;

    /// <summary>
    /// Loopt <paramref name="root"/> af en levert zowel de mappen zelf als de bestanden erin op.
    /// Lui: de aanroeper mag afbreken, en de wandeling stopt ook zelf bij
    /// <paramref name="deadline"/> of <paramref name="ct"/>.
    /// </summary>
    /// <param name="exclude">Mappen die niet worden opgeleverd en niet worden betreden.
    /// Matching op het volledige pad zonder afsluitend scheidingsteken, niet alleen op de
    /// naam, want andere mappen in dezelfde boom kunnen dezelfde naam dragen.</param>
    /// <param name="lists">Wordt gevuld met de paden van bestanden die op een lijst lijken,
    /// tot hoogstens <see cref="MaxLists"/>.</param>
    /// <param name="visited">Wordt aangeroepen voor elke map die de wandeling bezoekt.</param>
    public static IEnumerable<ScanCandidate> Walk(IScanFileSystem fs, string root, string source,
        int maxDepth = DefaultDepth, DateTime? deadline = null, CancellationToken ct = default, IReadOnlySet<string>? exclude = null, ICollection<string>? lists = null, Action? visited = null)
    {
        var files = 0;
        // A stack makes the walk depth-first without recursion, so a deep tree cannot overflow the
        // call stack.
        var pending = new Stack<(string Path, int Depth)>();
        pending.Push((root, 0));

        while (pending.Count > 0)
        {
            // Cancellation and the deadline are checked once per folder, not per entry, so a
            // single large folder is always finished once started.
            if (ct.IsCancellationRequested) yield break;
            if (deadline is { } d && DateTime.UtcNow > d) yield break;

            var (path, depth) = pending.Pop();
            visited?.Invoke();
            foreach (var entry in fs.Children(path))
            {
                // Names starting with '~' or '.' are treated like the fixed skip list: neither
                // yielded nor entered, files included.
                if (entry.Skip || SkipNames.Contains(entry.Name) || entry.Name.StartsWith('~') || entry.Name.StartsWith('.'))
                    continue;
                // Trailing separators are trimmed so "C:\Data\" and "C:\Data" match the same
                // exclude entry; the set's own comparer decides case.
                if (entry.IsDirectory && exclude?.Contains(entry.FullPath.TrimEnd('\\', '/')) == true)
                    continue;

                if (!entry.IsDirectory)
                {
                    // List detection runs on every non-skipped file, independent of the file
                    // candidate cap below.
                    if (lists != null && lists.Count < MaxLists && DossierFinder.LooksLikeList(entry.Name)) lists.Add(entry.FullPath);
                }

                if (entry.IsDirectory)
                {
                    yield return new ScanCandidate(entry.Name, source, entry.FullPath, false);
                    // Depth counts from the root at 0; with maxDepth 8, folders at depth 7 are
                    // still yielded but never entered.
                    if (depth + 1 < maxDepth)
                        pending.Push((entry.FullPath, depth + 1));
                }
                else if (files < MaxFileCandidates && DigitRun(entry.Name) >= 3)
                {
                    // The counter only caps file candidates; folders are always yielded, whatever
                    // the count.
                    files++;
                    // De naam zonder extensie is de kandidaat.
                    yield return new ScanCandidate(Path.GetFileNameWithoutExtension(entry.Name), source, entry.FullPath, true);
                }
            }
        }
    }

    // De langste aaneengesloten reeks cijfers in de tekst.
    internal static int DigitRun(string text)
    {
        var best = 0;
        var run = 0;
        foreach (var c in text)
        {
            // Only ASCII 0-9 count, so other Unicode digits break a run. Example: "A12-3456" gives
            // 4.
            run = char.IsAsciiDigit(c) ? run + 1 : 0;
            if (run > best) best = run;
        }
        return best;
    }
}
