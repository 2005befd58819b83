/*
 * Holds the agent's settings as an immutable record that is saved as indented JSON and turned into
 * the objects the rest of the agent uses. LoadProjects reads projects from a folder or CSV source.
 * With a store, it caches that list, or falls back to the cached copy when the source is
 * unreachable, then adds centrally cached projects. Internal and development-rule projects are
 * appended last. DayOptions bundles the settings for one day. Changes yield new copies through
 * `with`, as AddToDevelopmentRule does.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Agent.Core;

/// Aard van de projectbron.
/// Wat in het instellingenscherm wordt ingevuld; ontbrekende velden in de JSON houden hun standaardwaarde.
public sealed record AgentSettings
{
    /// <summary>
    /// Shared by Load, Save, ToJson and FromJson; the string enum converter stores SourceKind by
    /// name instead of by number.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
    /// <summary>
    /// Order matters: for the agenda, ActivityFor takes the activity of the first app in this list
    /// that has a rule.
    /// </summary>
    private static readonly string[] MeetingApps = ["ms-teams", "teams", "zoom", "webex"];

    public ProjectSourceKind SourceKind { get; init; } = ProjectSourceKind.Folder;
    public string SourcePath { get; init; } = "";
    public int    FolderDepth { get; init; } = 1;          // alleen gebruikt bij Folder

    /// Voorbeeldnummers waarvan het systeem zelf het patroon leest
    /// (geen notatie om in te vullen, zie <see cref="NumberPattern"/>).
    public IReadOnlyList<string> Examples { get; init; } = [];

    /// <summary>
    /// Copied unchanged into DayOptions.RoundingMinutes.
    /// </summary>
    public int  RoundingMinutes        { get; init; } = 15;
    public bool UseDocumentPaths       { get; init; } = true;
    public bool UseMailSubjects        { get; init; } = true;
    public bool LearnFromChoices       { get; init; } = true;
    public bool SuggestDescriptions    { get; init; } = true;
    public bool ExtraWorkFromMail      { get; init; } = true;
    public bool ExtraWorkByEmployee    { get; init; } = true;

    /// <summary>
    /// Trimmed before use; when non-empty, LoadProjects adds it as a project if missing, and
    /// DayOptions looks it up both as Internal and for the DevelopmentMatcher.
    /// </summary>
    public string InternalNumber       { get; init; } = "";

    /// Naam bij <see cref="InternalNumber"/> als dat project nog niet in de projectlijst staat.
    public string InternalName         { get; init; } = "";

    /// In procent: werk dat niet op het scherm te zien is; verhoogt de gemeten tijd met deze factor.
    public int OffScreenPercent { get; init; } = 1;

    /// Grens in uren per dag. Nul schakelt de grens uit.
    public double DayCapHours { get; init; } = 14;

    /// Minimale duur van een regel in minuten.
    public int MinEntryMinutes         { get; init; } = 1;

    /// Een vaste dagelijkse regel met deze hoeveelheid minuten.
    public int    DailyEntryMinutes   { get; init; }    // 0 = niet opnemen
    public string DailyEntryDescription { get; init; } = "";
    /// Leeg betekent <see cref="DefaultActivity"/>.
    public string DailyEntryActivity  { get; init; } = "";
    /// <summary>
    /// When true, Saturday and Sunday get no daily entry.
    /// </summary>
    public bool   DailyEntryWeekdaysOnly { get; init; } = true;

    public string BookingStart           { get; init; } = "";
    public string BreakStart             { get; init; } = "";
    public int    BreakMinutes           { get; init; } = 30;

    public bool   ShowBudgets              { get; init; } = true;
    public bool   CountClaude              { get; init; } = true;
    /// <summary>
    /// A blank or whitespace value falls back to the default through ClaudeName.
    /// </summary>
    public string ClaudeActivity           { get; init; } = "Claude";

    public string Employee                 { get; init; } = "";
    public string DefaultActivity          { get; init; } = "Dossierwerk";
    /// <summary>
    /// Apps are matched case-insensitively, and the first matching rule wins.
    /// </summary>
    public IReadOnlyList<ActivityRule>    ActivityRules    { get; init; } =
    [
        new("outlook", "Correspondentie"),
        new("olk", "Correspondentie"),
        new("ms-teams", "Overleg"),
        new("teams", "Overleg"),
        new("zoom", "Overleg"),
    ];
    public IReadOnlyList<DevelopmentRule> DevelopmentRules { get; init; } = [];
    public ExportLayout  Export             { get; init; } = new();

    /// <summary>
    /// Rebuilt from Examples on every call, so edited examples take effect at once.
    /// </summary>
    public NumberPattern Pattern() => NumberPattern.FromExamples(Examples);

    /// De activiteit bij een app; de agenda valt terug op de regel van een vergaderapp, anders op
    /// <see cref="DefaultActivity"/>.
    public string ActivityFor(string app)
    {
        // Example with the default rules: "agenda" has no rule of its own, so it gets the
        // "ms-teams" activity "Overleg"; an unknown app such as "word" gets "Dossierwerk".
        var activity = Rule(app)?.Activity;
        if (activity == null && string.Equals(app, "agenda", StringComparison.OrdinalIgnoreCase))
            activity = MeetingApps.Select(Rule).FirstOrDefault(r => r != null)?.Activity;
        return activity ?? DefaultActivity;
    }

    private ActivityRule? Rule(string app) =>
        ActivityRules.FirstOrDefault(r => string.Equals(r.App, app, StringComparison.OrdinalIgnoreCase));

    /// De activiteiten om uit te kiezen, de standaardactiviteit eerst.
    public IReadOnlyList<string> Activities()
    {
        var names = new List<string>();
        // Prepend puts the default first, and Distinct keeps the first spelling of each name. With
        // the defaults this gives Dossierwerk, Correspondentie, Overleg, Claude, and empty names
        // are dropped.
        names.AddRange(ActivityRules.Select(r => r.Activity)
            .Prepend(DefaultActivity)
            .Concat(CountClaude ? new[] { ClaudeName } : Array.Empty<string>())
            .Where(a => a.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase));
        return names;
    }

    /// <summary>
    /// A fresh instance supplies the default name "Claude" when the configured one is blank.
    /// </summary>
    private string ClaudeName => ClaudeActivity.Trim().Length > 0
        ? ClaudeActivity.Trim()
        : new AgentSettings().ClaudeActivity;

    /// <summary>
    /// Without a store there is no caching, fallback or merging of central projects.
    /// </summary>
    public IReadOnlyList<Project> LoadProjects() => LoadProjects(null);

    public IReadOnlyList<Project> LoadProjects(LocalStore? store)
    {
        // ProjectSourceKind.None, or any other kind, yields an empty list.
        IReadOnlyList<Project> found =
            SourceKind == ProjectSourceKind.Folder ? ProjectSource.FromFolder(SourcePath, Pattern(), FolderDepth) :
            SourceKind == ProjectSourceKind.Csv    ? ProjectSource.FromCsv(SourcePath, Pattern()) :
            Array.Empty<Project>();

        if (store is not null)
        {
            if (SourceKind != ProjectSourceKind.None)
            {
                // A reachable source replaces the local cache. Otherwise the last cached local
                // list is used, so an offline folder or file does not empty the project list.
                if (SourceReachable()) store.SetLocalProjects(found);
                else found = store.CachedProjects(LocalStore.LocalSource);
            }
            // Central projects are added only when their number is not already present, compared
            // case-insensitively, so local entries win.
            var inherited = store.CachedProjects(LocalStore.CentralSource);
            if (inherited.Count > 0)
            {
                var known = found.Select(p => p.Number).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var merged = new List<Project>(found);
                merged.AddRange(inherited.Where(p => !known.Contains(p.Number)));
                found = merged;
            }
        }

        var all = found.ToList();
        // The internal project comes first, then each development rule; a trimmed non-empty number
        // is added with its trimmed name only if no project has it yet, which also skips repeats
        // among the rules.
        foreach (var (number, name) in DevelopmentRules.Select(r => (r.ProjectNumber.Trim(), r.Name.Trim()))
                     .Prepend((InternalNumber.Trim(), InternalName.Trim())))
            if (number.Length > 0 && !all.Any(p => string.Equals(p.Number, number, StringComparison.OrdinalIgnoreCase)))
                all.Add(new(number, name));
        // Returns the original list instance when nothing was appended.
        return all.Count == found.Count ? found : all;
    }

    /// <summary>
    /// Factor example: OffScreenPercent 1 gives 1.01, and a negative value is clamped to 1.0.
    /// DayCap is null when DayCapHours is zero or less. MinEntry is never negative. Claude, WBSO
    /// and Daily are filled only when a day is given.
    /// </summary>
    public DayOptions DayOptions(ProjectMatcher matcher, DateOnly? day = null, LocalStore? store = null) => new()
    {
        Learned = LearnFromChoices && store is not null ? ChoiceLearner.From(store, DateTimeOffset.Now) : ChoiceLearner.Empty,
        Development = DevelopmentRules.Count > 0
            ? new DevelopmentMatcher(DevelopmentRules, matcher,
                InternalNumber.Trim() is { Length: > 0 } number ? matcher.Find(number) : null)
            : DevelopmentMatcher.None,
        Claude = CountClaude && day.HasValue && store is not null ? ClaudeOn(store, day.Value) : [],
        Wbso = day is { } wbsoDay && store is not null
            ? new List<WbsoProject>(store.WbsoProjects().Where(p => p.Covers(wbsoDay)))
            : [],
        ClaudeActivity = ClaudeName,
        RoundingMinutes = RoundingMinutes,
        ActivityFor = ActivityFor,
        Internal = InternalNumber.Trim() is { Length: > 0 } n ? matcher.Find(n) : null,
        Factor = 1 + Math.Max(OffScreenPercent, 0) / 100.0,
        DayCap = DayCapHours > 0 ? TimeSpan.FromHours(DayCapHours) : null,
        MinEntry = TimeSpan.FromMinutes(Math.Max(MinEntryMinutes, 0)),
        Daily = day is { } d
                && DailyEntryMinutes > 0
                && !(DailyEntryWeekdaysOnly && (d.DayOfWeek == DayOfWeek.Saturday || d.DayOfWeek == DayOfWeek.Sunday))
            ? new DailyEntry(DailyEntryMinutes,
                DailyEntryActivity.Trim() is { Length: > 0 } a ? a : DefaultActivity,
                DailyEntryDescription.Trim())
            : null,
    };

    public static IReadOnlyList<Segment> ClaudeOn(LocalStore store, DateOnly day)
    {
        // The range runs from midnight of the day to the next midnight, both at the local offset
        // because ToDateTime yields an unspecified kind.
        var from = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue));
        var to = new DateTimeOffset(day.AddDays(1).ToDateTime(TimeOnly.MinValue));
        return DayBuilder.Within(store.ClaudeBetween(from, to), from, to);
    }

    /// <summary>
    /// Returns this unchanged when no rule has that name, compared case-insensitively, or when
    /// nothing new is added. The folder is trimmed, and the app is trimmed and lowercased.
    /// </summary>
    public AgentSettings AddToDevelopmentRule(string ruleName, string? folder, string? app)
    {
        var rules = DevelopmentRules.ToList();
        var index = rules.FindIndex(r => string.Equals(r.Name, ruleName, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return this;
        var rule = rules[index];
        // Record equality at the check below holds only while neither Folders nor Apps has been
        // replaced by a new list.
        var updated = rule with { };
        if (folder?.Trim() is { Length: > 0 } f && !rule.Folders.Contains(f, StringComparer.OrdinalIgnoreCase))
            updated = updated with { Folders = [.. rule.Folders, f] };
        app = app?.Trim().ToLowerInvariant();
        if (app is { Length: > 0 } && !rule.Apps.Contains(app, StringComparer.OrdinalIgnoreCase))
            updated = updated with { Apps = [.. rule.Apps, app] };
        if (updated == rule) return this;
        rules[index] = updated;
        return this with { DevelopmentRules = rules };
    }

    /// <summary>
    /// For Folder, SourcePath may hold several folders separated by semicolons, and any one
    /// existing folder counts as reachable; None is always reachable.
    /// </summary>
    public bool SourceReachable() => SourceKind switch
    {
        ProjectSourceKind.Folder => SourcePath.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(Directory.Exists),
        ProjectSourceKind.Csv => File.Exists(SourcePath),
        _ => true,
    };

    /// <summary>
    /// A missing file or a JSON null gives default settings; missing fields keep their defaults.
    /// </summary>
    public static AgentSettings Load(string path) =>
        File.Exists(path) ? JsonSerializer.Deserialize<AgentSettings>(File.ReadAllText(path), Json) ?? new() : new();

    public void Save(string path)
    {
        // Creates the parent directory first, so saving into a folder that does not exist yet
        // succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, ToJson());
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// A JSON null yields default settings, as in Load.
    /// </summary>
    public static AgentSettings FromJson(string json) =>
        JsonSerializer.Deserialize<AgentSettings>(json, Json) ?? new();
}
