using System.Text.RegularExpressions;

namespace Agent.Core;

/// <summary>A plain-words caption for a capture: which program was in front, and about what.</summary>
/// <remarks>
/// Raw captures are useless in a report ("winword", "ms-teams"). This maps them to names a user
/// recognises, and turns a window title into its document or subject by removing the program's name
/// from it.
/// </remarks>
public static partial class Describer
{
    /// <summary>
    /// Characters trimmed from both ends of a subject once parts were removed.
    /// </summary>
    private static readonly char[] Edges = [' ', '-', '–', '—', '|', ':', '_', ','];

    public static string AppName(string app) =>
        AppNames.TryGetValue(app, out var name) ? name : app.Length == 0 ? app : $"{char.ToUpperInvariant(app[0])}{app[1..]}";

    private static readonly Dictionary<string, string> AppNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["winword"] = "Word", ["excel"] = "Excel", ["powerpnt"] = "PowerPoint",
        ["outlook"] = "Outlook", ["olk"] = "Outlook", ["ms-teams"] = "Teams",
        ["teams"] = "Teams", ["chrome"] = "Chrome", ["msedge"] = "Edge",
        ["firefox"] = "Firefox", ["acrobat"] = "Acrobat", ["acrord32"] = "Acrobat",
        ["explorer"] = "Verkenner", ["layout"] = "LayOut", ["sketchup"] = "SketchUp",
        ["notepad"] = "Kladblok", ["code"] = "VS Code", [ClaudeTranscript.App] = "Claude",
    };

    public static string Subject(Segment segment, Project? project)
    {
        var app = AppName(segment.App);
        string subject;
        // Mail captures carry their subject after a fixed prefix, which is cut off whole.
        if (segment.Document is { } document && document.StartsWith(MailPrefix, StringComparison.Ordinal))
            subject = document[MailPrefix.Length..];
        else if (segment.Document is { } path && (path.Contains('\\') || path.Contains('/')))
            subject = FileName(path);
        else
            subject = Extension().Replace(WithoutApp(segment.Title ?? "", segment.App), "");

        if (project is not null)
        {
            // The project's number and name are removed anywhere in the subject, ignoring case, so
            // it doesn't repeat what the row's project already says.
            subject = subject.Replace(project.Number, "", StringComparison.OrdinalIgnoreCase);
            if (project.Name.Length > 0)
                subject = subject.Replace(project.Name, "", StringComparison.OrdinalIgnoreCase);
        }
        // Removing text can leave separators side by side, as "a - - b"; they collapse to one " -
        // ".
        subject = EmptyParts().Replace(subject, " - ");
        return Whitespace().Replace(subject, " ").Trim(Edges);
    }

    private const string MailPrefix = "E-mail: ";

    private static readonly string[] TitleSeparators = [" - ", " – ", " — ", " | "];
    // Program names a title carries next to the subject; removed by matching a whole part,
    // never by substring.
    private static readonly HashSet<string> TitleNoise = new(StringComparer.OrdinalIgnoreCase)
    {
        "Word", "Excel", "PowerPoint", "Outlook", "Microsoft Teams", "Google Chrome",
        "Microsoft Edge", "Microsoft\u200B Edge", "Mozilla Firefox", "Adobe Acrobat",
        "Adobe Acrobat Pro", "Adobe Acrobat Reader", "Verkenner", "File Explorer", "Kladblok",
        "Notepad", "Visual Studio Code",
    };

    /// <summary>The title without the parts that only name the program.</summary>
    private static string WithoutApp(string title, string app) =>
        string.Join(" - ", title.Split(TitleSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(part => !TitleNoise.Contains(part)
                && !part.Equals(app, StringComparison.OrdinalIgnoreCase)
                && !part.Equals(AppName(app), StringComparison.OrdinalIgnoreCase)));

    private static string FileName(string path)
    {
        var name = path.TrimEnd('\\', '/');
        // Trailing separators were trimmed first, so a folder path still yields its last folder
        // name.
        name = name[(name.LastIndexOfAny(['\\', '/']) + 1)..];
        return Extension().Replace(name, "");
    }

    /// <summary>
    /// Only a final dot with a letter and 2 to 8 characters counts as an extension, so "v1.2" or
    /// "Report 3.5" keep their tail.
    /// </summary>
    [GeneratedRegex(@"\.[A-Za-z][A-Za-z0-9]{1,7}$")]
    private static partial Regex Extension();

    /// <summary>Separators left next to each other once parts of a title were removed.</summary>
    [GeneratedRegex(@"\s[-–—|](\s+[-–—|])+\s")]
    private static partial Regex EmptyParts();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();

    /// <summary>
    /// One activity line for a run of work: <i>App: subject, subject</i>, from the busiest subjects
    /// by time, the busiest programme first.
    /// </summary>
    public static string Compose(IEnumerable<(string App, string Title, double Hours)> work)
    {
        // Subjects are grouped by display name, so "teams" and "ms-teams" add up as one program.
        var entries = work
            .GroupBy(w => (App: AppName(w.App), w.Title))
            .Select(g => (g.Key.App, g.Key.Title, Hours: g.Sum(w => w.Hours)))
            .OrderByDescending(w => w.Hours)
            .Take(MaxSubjects)
            .ToList()
            .GroupBy(w => w.App)
            .Select(g =>
            {
                var subjects = g.Where(w => w.Title.Length > 0).Select(w => w.Title).ToList();
                // A program whose subjects are all empty shows its name alone.
                return subjects is { Count: > 0 } ? $"{g.Key}: {string.Join(", ", subjects)}" : g.Key;
            });
        var line = string.Join("; ", entries);
        // Cut to 199 characters plus an ellipsis, so the line never exceeds 200.
        return line.Length > MaxLength ? line[..(MaxLength - 1)].TrimEnd() + "…" : line;
    }

    private const int MaxSubjects = 3;

    private const int MaxLength = 200;
}
