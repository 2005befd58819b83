namespace Agent.Core;

using System.IO;

/// <summary>Een project met zijn nummer en naam.</summary>
public sealed record Project(string Number, string Name);

/// <summary>Waar projecten vandaan komen: projectmappen waarvan de mapnaam het nummer
/// bevat, of een CSV-export (nummer;naam;...).</summary>
public static class ProjectSource
{
    /// <summary>Mappen scannen, puntkomma-gescheiden. Alleen mappen waarvan de naam
    /// (een deel van) het patroon bevat — de rest van de mapnaam is de projectnaam.</summary>
    /// <param name="depth">Hoe diep er onder de wortel mag worden gezocht: 1 = de mappen
    /// zelf moeten nummers bevatten; 2 = een niveau dieper mag ook, bv. de klantmap.</param>
    public static IReadOnlyList<Project> FromFolder(string roots, NumberPattern pattern, int depth = 1)
    {
        // Keys compare without regard to case, so two folders whose numbers differ only in case
        // yield one project, and the first one scanned wins.
        var projects = new Dictionary<string, Project>(StringComparer.OrdinalIgnoreCase);

        void Scan(string folder, int levels)
        {
            IEnumerable<string> subFolders;
            // An unreadable or vanished folder is skipped quietly, so one bad root or subfolder
            // does not stop the rest of the scan.
            try { subFolders = Directory.EnumerateDirectories(folder); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }

            foreach (var sub in subFolders)
            {
                var name = Path.GetFileName(sub);
                // Only the first number in a folder name counts. A folder that holds a number is
                // never searched deeper, even when depth allows it.
                if (pattern.FindAll(name).FirstOrDefault() is { } number)
                    projects.TryAdd(number, new Project(number,
                        name.Replace(number, "").Trim(' ', '-', '_', '.')));
                else if (levels > 1)
                    Scan(sub, levels - 1);      // pas in een submap het nummer zoeken
            }
        }

        // Empty entries and spaces around the separators are dropped, so "a; ;b" scans only "a"
        // and "b".
        foreach (var root in roots.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            Scan(root, depth);

        // Sorted by number, ignoring case, so the order does not depend on the order of the roots
        // or on the file system.
        return [.. projects.Values.OrderBy(p => p.Number, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>CSV-regels naar projecten. De eerste cel moet in zijn geheel een nummer
    /// volgens het patroon zijn, de naam staat in de tweede cel. Het scheidingsteken wordt
    /// van de eerste niet-lege regel afgeleid.</summary>
    public static IReadOnlyList<Project> FromCsv(string path, NumberPattern pattern)
    {
        var projects = new Dictionary<string, Project>(StringComparer.OrdinalIgnoreCase);
        char? separator = null;

        foreach (var raw in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // The separator is fixed by the first non-empty line: ';' if it has one, else tab,
            // else ',', and ';' when it has none of them. Later lines never change it.
            var sep = separator ??= new[] { ';', '\t', ',' }.FirstOrDefault(raw.Contains, ';');
            var cells = SplitLine(raw, sep);

            var number = cells[0].Trim();
            // The first match has to equal the whole trimmed cell, so "P1234 total" or a header
            // cell is skipped, not cut down to its number.
            if (pattern.FindAll(number).FirstOrDefault() != number) continue;   // kopregel of totalen
            // With duplicate numbers the first line wins. A row with a single cell gets an empty
            // name.
            projects.TryAdd(number, new Project(number, cells.Count > 1 ? cells[1].Trim() : ""));
        }

        return [.. projects.Values.OrderBy(p => p.Number, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>CSV met dubbele aanhalingstekens om cellen met het scheidingsteken erin.</summary>
    private static List<string> SplitLine(string line, char separator)
    {
        var cells = new List<string>();
        var current = new System.Text.StringBuilder();
        var quoted = false;

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                // Inside quotes a doubled quote stands for one literal quote. Outside quotes every
                // quote only toggles the quoted state and is not kept.
                if (quoted && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                else quoted = !quoted;
            }
            else if (c == separator && !quoted) { cells.Add(current.ToString()); current.Clear(); }
            else current.Append(c);
        }

        // The last cell is always added, so a line ending in the separator gives an empty last
        // cell and an empty line gives one empty cell.
        cells.Add(current.ToString());
        return cells;
    }
}

/// <summary>Zoekt het projectnummer uit een mapnaam-of-vensterkop — altijd via het
/// patroon uit <see cref="NumberPattern"/>, nooit op postcodes/tijden vertrouwen.</summary>
public sealed class ProjectMatcher
{
    private readonly NumberPattern _pattern;
    private readonly Dictionary<string, Project> _byNumber;

    public ProjectMatcher(NumberPattern pattern, IEnumerable<Project> projects)
    {
        _pattern = pattern;
        // Duplicate numbers, even when they differ only in case, keep the first project given.
        _byNumber = projects.GroupBy(p => p.Number, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An unknown number still gives a project, with an empty name, so callers never get null here.
    /// </summary>
    public Project Find(string number) =>
        _byNumber.TryGetValue(number, out var project) ? project : new Project(number, "");

    /// <summary>Eerste bekende project waarvan het nummer in <paramref name="text"/> voorkomt.</summary>
    public Project? Match(string text)
    {
        // Numbers are tried in the order the pattern finds them; numbers that are not known are
        // skipped, not returned.
        foreach (var number in _pattern.FindAll(text))
            if (_byNumber.TryGetValue(number, out var project))
                return project;
        return null;
    }
}
