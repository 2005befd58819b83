namespace Agent.Core;

/// De Ontwikkeling-handelingen van de dagweergave.
public static class DevelopmentActions
{
    /// De ontwikkelregels met een project, in de volgorde van
    /// <see cref="AgentSettings.DayOptions"/>.
    public static IReadOnlyList<Development> Targets(AgentSettings settings, ProjectMatcher matcher) =>
        [.. settings.DayOptions(matcher).Development.Rules.Where(d => d.Project is not null)];

    /// Elk voorval in <paramref name="starts"/> naar het project van de ontwikkelregel.
    public static void Book(LocalStore store, IEnumerable<DateTimeOffset> starts, Development target) =>
        store.SetProject(starts, target.Project!.Number);

    /// Elk voorval in <paramref name="starts"/> naar dit projectnummer.
    public static void BookOn(LocalStore store, IEnumerable<DateTimeOffset> starts, string projectNumber) =>
        store.SetProject(starts, projectNumber);

    /// De naam van de ontwikkelregel van dit project: die van de draft als het om het
    /// draftproject gaat, anders de regel met dit projectnummer.
    public static string DevelopmentFor(AgentSettings settings, string projectNumber,
        string? draftNumber, string? draftDevelopment) =>
        draftDevelopment is { Length: > 0 } rule
        && string.Equals(projectNumber, draftNumber, StringComparison.OrdinalIgnoreCase)
            ? rule
            : settings.DevelopmentRules.FirstOrDefault(r =>
                r.ProjectNumber.Trim().Length > 0
                && string.Equals(r.ProjectNumber.Trim(), projectNumber, StringComparison.OrdinalIgnoreCase))?.Name
              ?? "";

    /// De goedgekeurde regel van één draftregel.
    public static ApprovedEntry Approved(DateOnly day, DraftEntry draft, string description) =>
        new(day, draft.Project.Number, draft.Project.Name, draft.Activity, draft.Minutes,
            description, false, draft.Development?.Name ?? "",
            draft.Development is null ? "" : string.Join(", ", draft.TestedWith), draft.Wbso ?? "",
            draft.WbsoMinutes, draft.WbsoDoubtMinutes);

    /// De segmenten van de dag, met die uit Claude, die op één van de gevraagde
    /// starts beginnen.
    public static IReadOnlyList<Segment> Segments(LocalStore store, DateOnly day,
        IEnumerable<DateTimeOffset> starts)
    {
        // A set lets the filter below look up each segment start quickly; duplicate starts
        // collapse into one.
        var wanted = starts.ToHashSet();
        // The day runs from local midnight to the next midnight, each with its own offset.
        var start = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue));
        var end = new DateTimeOffset(day.AddDays(1).ToDateTime(TimeOnly.MinValue));
        var events = store.Between(start, end);
        // Claude segments for the day are added after the tracked ones and filtered on the same
        // starts.
        return [.. DayBuilder.Within(events, start, end).Concat(AgentSettings.ClaudeOn(store, day)).Where(s => wanted.Contains(s.Start))];
    }

    /// Het onthouden-aanbod na een ontwikkelactie: de map of het programma uit de
    /// segmenten, als de regel die nog niet kent.
    public static RememberOffer? Offer(DevelopmentRule rule, IEnumerable<Segment> segments)
    {
        var suggestion = DevelopmentSuggestion.For(segments);
        // A suggested folder takes precedence over an app; no offer is made when the rule already
        // covers the folder or already lists the app.
        return suggestion.Folder is { } folder
            ? rule.Folders.Any(f => DevelopmentMatcher.InFolder(folder, f))
                ? null : new RememberOffer(rule.Name, folder, null)
            : suggestion.App is { } app
                && !rule.Apps.Contains(app, StringComparer.OrdinalIgnoreCase)
                ? new RememberOffer(rule.Name, null, app) : null;
    }
}
