using System.Text.RegularExpressions;

namespace Agent.Core;

/// Herkent ontwikkeluren aan de regels die je hebt ingesteld.
public sealed partial class DevelopmentMatcher
{
    /// <summary>
    /// Only rules with a non-blank name, in settings order; Match and MatchClaude return the first
    /// hit, so order decides which rule wins.
    /// </summary>
    private readonly IReadOnlyList<Development> _rules;

    /// <param name="internal">Eigen werk van het bedrijf — elke ontwikkelregel zonder
    /// eigen nummer valt daar onder.</param>
    public DevelopmentMatcher(IEnumerable<DevelopmentRule> rules, ProjectMatcher projects,
        Project? @internal = null) =>
        _rules = [..rules.Where(r => r.Name.Trim().Length > 0).Select(r =>
        {
            // A rule with no project number of its own falls under the internal project, which may
            // itself be null.
            var project = @internal;
            if (r.ProjectNumber.Trim() is { Length: > 0 } number)
            {
                // A number not found in the project list still gets the rule's trimmed name, so a
                // new project shows up under a readable label.
                project = projects.Find(number);
                if (project.Name.Length is 0)
                    project = project with { Name = r.Name.Trim() };
            }
            return new Development(r, project, Activity(r));
        })];

    public bool IsEmpty => _rules.Count == 0;

    private static string Activity(DevelopmentRule rule) =>
        rule.Activity.Trim() is { Length: > 0 } activity ? activity : DevelopmentRule.DefaultActivity;

    /// Het project van een regel, op nummer.
    public Development? ForProject(string number) =>
        _rules.FirstOrDefault(d => d.Project is { } project
            && string.Equals(project.Number, number.Trim(), StringComparison.OrdinalIgnoreCase));

    /// Is dit project in een ontwikkelregel als testproject genoteerd?
    public bool IsTestProject(string number) =>
        _rules.Any(d => d.Rule.TestProjects.Any(t =>
            string.Equals(t.Trim(), number, StringComparison.OrdinalIgnoreCase)));

    /// De herkende ontwikkelregels.
    public IReadOnlyList<Development> Rules => _rules;

    /// De eerste regel die dit segment raakt,
    /// en de tekst waarop hij raakte.
    public (Development Rule, string Text)? Match(Segment segment)
    {
        foreach (var development in _rules)
        {
            var rule = development.Rule;
            // An app match wins over folder and word matches, and the title is used as text when
            // there is one.
            if (rule.Apps.Any(app => Same(app, segment.App)))
                return (development, segment.Title ?? segment.App);
            // Title is checked before Document, so a title hit is reported even when the document
            // also matches.
            foreach (var text in new[] { segment.Title, segment.Document })
                if (text is not null
                    && (rule.Folders.Any(folder => InFolder(text, folder))
                        || rule.TitleWords.Any(word => HasWord(text, word))))
                    return (development, text);
        }
        return null;
    }

    /// De eerste ontwikkelregel met een map die in de Claude-hints staat,
    /// en het pad dat raakte.
    public (Development Rule, string Path)? MatchClaude(string hints) =>
        ClaudeTranscript.Folders(hints).ToList() is { } paths
            ? _rules.Select(d => paths.FirstOrDefault(path =>
                d.Rule.Folders.Any(folder => InFolder(path, folder))) is { } found
                ? ((Development Rule, string Path)?)(d, found) : null).FirstOrDefault(r => r is not null)
            : null;

    /// Het eerste testproject van de regel dat als heel woord in de tekst staat.
    public static string? TestProjectIn(DevelopmentRule rule, string? text) =>
        text is null ? null : rule.TestProjects.Select(t => t.Trim())
            .FirstOrDefault(t => t.Length > 0 && HasWord(text, t));

    /// Staat de map in het pad — eindigend op een mapgrens, en beginnend op een
    /// grens tenzij de map met een schijf of een / begint.
    public static bool InFolder(string path, string folder)
    {
        // A trailing slash is dropped so "C:/Projecten/" and "C:/Projecten" match the same way.
        var target = Normalize(folder).TrimEnd('/');
        if (target.Length is 0) return false;
        var source = Normalize(path);
        // Every occurrence is tried, because an early one may fail the boundary test while a later
        // one passes, as with "C:/ProjectenOud" before "C:/Projecten".
        for (var i = source.IndexOf(target, StringComparison.OrdinalIgnoreCase);
             i >= 0;
             i = source.IndexOf(target, i + 1, StringComparison.OrdinalIgnoreCase))
        {
            var end = i + target.Length;
            // A folder starting with '/' or a drive may sit right after any character, so a rooted
            // path is found even when glued to a prefix.
            var leading = i is 0 || target[0] is '/' || source[i - 1] is ' ' or '"' or '\'' or '(' or '/' or '=' or '`';
            var trailing = end == source.Length || source[end] is ' ' or '"' or '\'' or ')' or '/' or ';' or '`';
            // A drive folder such as "C:/Projecten" needs no leading boundary, but every folder
            // must end on a boundary, so "C:/ProjectenX" does not match.
            if ((leading || target.Length > 1 && target[1] is ':') && trailing) return true;
        }
        return false;
    }

    /// <summary>
    /// Backslashes become slashes before the bash drive rewrite, so "\c\Projecten" and
    /// "/c/Projecten" both end up as "c:/Projecten".
    /// </summary>
    private static string Normalize(string path) => BashDrive().Replace(path.Trim().Replace('\\', '/'), "$1$2:/");

    /// `/c/Projecten` uit een bash-transcript is dezelfde map als `C:/Projecten`.
    [GeneratedRegex("(^|[\\s\"'=(])/([a-zA-Z])/")]
    private static partial Regex BashDrive();

    private static bool Same(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// Een heel woord telt, niet elk deelwoord.
    private static bool HasWord(string text, string word)
    {
        word = word.Trim();
        if (word.Length is 0) return false;
        // Searching again from i + 1 finds overlapping hits, so "bug" still counts in "debug bug"
        // through its second, free-standing occurrence.
        for (int i = text.IndexOf(word, StringComparison.OrdinalIgnoreCase);
            i >= 0;
            i = text.IndexOf(word, i + 1, StringComparison.OrdinalIgnoreCase))
        {
            var end = i + word.Length;
            // Only letters and digits break a word; "_" or "-" next to it still count as a
            // boundary, so "api" matches in "my-api".
            var startOk = i is 0 || !char.IsLetterOrDigit(text[i - 1]);
            var endOk = end == text.Length || !char.IsLetterOrDigit(text[end]);
            if (startOk && endOk) return true;
        }
        return false;
    }

    /// <summary>
    /// A matcher with no rules, for callers that need one before any are set.
    /// </summary>
    public static DevelopmentMatcher None { get; } =
        new([], new ProjectMatcher(NumberPattern.FromExamples([]), []));
}
