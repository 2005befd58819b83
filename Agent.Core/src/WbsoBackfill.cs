namespace Agent.Core;

using System.Globalization;

/// <summary>
/// Eén goedgekeurde dag van de inhaalslag: per regel teller-gewogen opgesplitst voor aanmelden.
/// Open betekent dat de dag nog niet is goedgekeurd, maar wel S&amp;O- of twijfeltijd heeft.
/// </summary>
public sealed record WbsoBackfillDay(
    DateOnly Day,
    IReadOnlyList<WbsoBackfillLine> Lines,
    int Missed,
    int OpenResearch = 0,
    int OpenDoubt = 0)
{
    public bool Open => OpenResearch + OpenDoubt > 0;
}

/// <summary>
/// Inhalen dat al achter is: de dagen die je wel zelf hebt goedgekeurd, maar waarvan het
/// aanmelden nooit is gaan lopen. Per dag rekent <see cref="DayBuilder"/> opnieuw uit met de
/// WBSO-dossiers die die dag dekken, en de uitkomst wordt op de regels *na goedkeuring* gezet.
/// Die regels zelf blijven wat je hebt goedgekeurd; `Activity` blijft de titel van de tijd.
/// </summary>
public static class WbsoBackfill
{
    /// <summary>
    /// Granularity in minutes for the rounded S&amp;O and doubt minutes.
    /// </summary>
    internal const int Unit = 5;

    /// <summary>
    /// Welke goedgekeurde dagen liggen in een WBSO-periode, met per regel hoeveel minuten S&amp;O
    /// en twijfel uit metingen, of alles twijfel als er geen meting is.
    /// </summary>
    public static IReadOnlyList<WbsoBackfillDay> Plan(
        LocalStore store, IReadOnlyList<Project> projects, AgentSettings settings,
        IReadOnlyList<WbsoProject> wbso, DateOnly from, DateOnly to)
    {
        var matcher = new ProjectMatcher(settings.Pattern(), projects);
        var days = new List<WbsoBackfillDay>();

        for (var day = from; day <= to; day = day.AddDays(1))
        {
            var approved = store.Approved(day, day);
            var overWbso = wbso.Where(p => p.Covers(day)).ToList();

            // Geen dossier op deze dag, of een afgesloten dag zonder goedgekeurde regels: niets in te halen.
            if (overWbso.Count == 0 || store.IsLocked(day) && approved.Count == 0)
            {
                continue;
            }

            // The day is taken as local midnight up to the next midnight, so measurements are cut
            // at the day boundary.
            var localDay = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue));
            var nextDay = new DateTimeOffset(day.AddDays(1).ToDateTime(TimeOnly.MinValue));

            // De dagopties met alleen de dossiers die deze dag dekken.
            var options = settings.DayOptions(matcher, day, store) with { Wbso = overWbso };

            var built = DayBuilder.Build(
                DayBuilder.Within(store.Between(localDay, nextDay), localDay, nextDay),
                matcher, options)
                .Where(d => d.Project is not null && d.Wbso is not null && d.Minutes > 0)
                .ToList();

            // Per project en activiteit wat DayBuilder nu meet: dossier, minuten, S&O en twijfel.
            var measurements = built
                .GroupBy(d => (Project: d.Project.Number.ToUpperInvariant(), d.Activity))
                .ToDictionary(g => g.Key, g => (Wbso: g.First().Wbso!, Minutes: g.Sum(d => d.Minutes),
                              Research: g.Sum(d => d.WbsoMinutes), Doubt: g.Sum(d => d.WbsoDoubtMinutes)));

            // Without approved lines the day is reported as open with all measured time, and only
            // when something was measured.
            if (approved.Count == 0)
            {
                if (built.Count > 0)
                {
                    days.Add(new WbsoBackfillDay(day, [], 0,
                        built.Sum(d => d.WbsoMinutes), built.Sum(d => d.WbsoDoubtMinutes)));
                }
                continue;
            }

            var lines = new List<WbsoBackfillLine>();
            for (var i = 0; i < approved.Count; i++)
            {
                var entry = approved[i];
                // Lines that already have a dossier, or that are the Claude activity, are left
                // alone, so a second run does not split them again.
                if (entry.Wbso.Length > 0 || string.Equals(entry.Activity, options.ClaudeActivity, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Bewaarde ontwikkeling gaat voor het project.
                var rule = settings.DevelopmentRules.FirstOrDefault(r =>
                               entry.Development.Length > 0 && string.Equals(r.Name.Trim(), entry.Development.Trim(), StringComparison.OrdinalIgnoreCase))
                           ?? settings.DevelopmentRules.FirstOrDefault(r =>
                               r.ProjectNumber.Trim().Length > 0 && string.Equals(r.ProjectNumber.Trim(), entry.ProjectNumber, StringComparison.OrdinalIgnoreCase));
                // The first dossier covering this day that includes the rule wins; a line without
                // a matching dossier is skipped rather than counted as doubt.
                var dossier = overWbso.FirstOrDefault(p => p.Includes(rule));
                if (dossier is null)
                {
                    continue;
                }

                // A measurement counts only if it falls under the same dossier as the rule and has
                // minutes; otherwise dividing by the measured minutes would be meaningless, and
                // the whole line goes to doubt.
                if (measurements.TryGetValue((entry.ProjectNumber.ToUpperInvariant(), entry.Activity), out var m) &&
                    m.Wbso == dossier.Number && m.Minutes > 0)
                {
                    // Teller-gewogen op metingen; twijfel is begrensd zodat S&O plus twijfel de regel niet overschrijdt.
                    var sno = Round((double)entry.Minutes * m.Research / m.Minutes, entry.Minutes);
                    // Doubt is capped at what S&O leaves over, so S&O plus doubt never exceeds the
                    // line even when both round up.
                    var doubt = Math.Min(Round((double)entry.Minutes * m.Doubt / m.Minutes, entry.Minutes), entry.Minutes - sno);
                    // The index i refers to the position in store.Approved for this day; Apply
                    // writes back by that position, so the order of Approved must stay the same
                    // between Plan and Apply.
                    lines.Add(new WbsoBackfillLine(i, entry, entry with
                    {
                        Wbso = dossier.Number, WbsoMinutes = sno, WbsoDoubtMinutes = doubt,
                    }, WbsoBackfillSource.Measurements));
                }
                else
                {
                    // Geen bruikbare meting: alles in twijfel.
                    lines.Add(new WbsoBackfillLine(i, entry, entry with
                    {
                        Wbso = dossier.Number, WbsoMinutes = 0, WbsoDoubtMinutes = entry.Minutes,
                    }, WbsoBackfillSource.AllDoubt));
                }
            }

            // Wat DayBuilder meet onder een project en activiteit die niet zo zijn goedgekeurd.
            var approvedKeys = approved.Select(e => (e.ProjectNumber.ToUpperInvariant(), e.Activity)).ToHashSet();
            // Missed is measured S&O and doubt under a project and activity combination that was
            // never approved; it is only reported, never written back.
            var missed = measurements.Where(s => !approvedKeys.Contains(s.Key)).Sum(s => s.Value.Research + s.Value.Doubt);

            if (lines.Count > 0 || missed > 0)
            {
                days.Add(new WbsoBackfillDay(day, lines, missed));
            }
        }

        return days;
    }

    /// <summary>
    /// Rounds half away from zero to multiples of Unit and then clamps to 0..max, so a negative or
    /// oversized share never reaches a line.
    /// </summary>
    private static int Round(double minutes, int max) =>
        Math.Clamp((int)Math.Round(minutes / Unit, MidpointRounding.AwayFromZero) * Unit, 0, max);

    /// <summary>
    /// De tijd per activiteit en kennis- of ontwikkelcategorie over een periode, zoals het
    /// aanmelden hem ziet: per segment, met de minuten van de indeling.
    /// </summary>
    public static IReadOnlyList<(string App, WbsoKind Kind, int Minutes)> ByApp(
        LocalStore store, IReadOnlyList<Project> projects, AgentSettings settings,
        IReadOnlyList<WbsoProject> wbso, DateOnly from, DateOnly to)
    {
        var matcher = new ProjectMatcher(settings.Pattern(), projects);
        var totals = new Dictionary<(string App, WbsoKind Kind), double>();
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            var overWbso = wbso.Where(p => p.Covers(day)).ToList();
            if (overWbso.Count == 0)
            {
                continue;
            }
            var localDay = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue));
            var nextDay = new DateTimeOffset(day.AddDays(1).ToDateTime(TimeOnly.MinValue));
            var options = settings.DayOptions(matcher, day, store) with { Wbso = overWbso };
            foreach (var assigned in DayBuilder.Assign(
                DayBuilder.Within(store.Between(localDay, nextDay), localDay, nextDay), matcher, options))
            {
                // Segments outside every dossier of the day do not count toward the totals.
                if (!overWbso.Any(p => p.Includes(assigned.Development?.Rule)))
                {
                    continue;
                }
                var key = (assigned.Segment.App, WbsoClassifier.Classify(assigned.Segment, WbsoClassifier.ClaudeFor(assigned.Development?.Rule, options)));
                // Minutes are summed as doubles and rounded only once per application and kind, so
                // rounding errors do not add up across segments.
                totals[key] = totals.GetValueOrDefault(key) + assigned.Segment.Duration.TotalMinutes;
            }
        }
        // Sorted from most to least time.
        return [.. totals.Select(t => (t.Key.App, t.Key.Kind, Minutes: (int)Math.Round(t.Value))).OrderByDescending(t => t.Minutes)];
    }

    /// <summary>Zet het aanmelden op de lopende aanmelding. Geeft het aantal regels.</summary>
    public static int Apply(LocalStore store, IEnumerable<WbsoBackfillDay> days)
    {
        var count = 0;
        // Open days without lines carry nothing to write and are skipped.
        foreach (var day in days.Where(d => d.Lines.Count > 0))
        {
            store.UpdateWbso(day.Day, day.Lines.Select(l => (l.Line, l.After.Wbso, l.After.WbsoMinutes, l.After.WbsoDoubtMinutes)));
            count += day.Lines.Count;
        }
        return count;
    }

    public static IReadOnlyList<string> Report(IReadOnlyList<WbsoBackfillDay> days)
    {
        // Formats minutes as hours:minutes, for example 125 becomes 2:05.
        static string H(int minutes) => $"{minutes / 60}:{minutes % 60:00}";

        var lines = new List<string>();
        foreach (var day in days)
        {
            lines.Add(day.Day.ToString("yyyy-MM-dd ddd", CultureInfo.CurrentCulture));
            foreach (var l in day.Lines)
            {
                lines.Add($"    {l.Before.ProjectNumber} {l.Before.Activity} {H(l.Before.Minutes)}  ->  S&O {H(l.After.WbsoMinutes)}, twijfel {H(l.After.WbsoDoubtMinutes)}" +
                          (l.Source == WbsoBackfillSource.AllDoubt ? "  (titels gewist: alles twijfel)" : ""));
            }
            if (day.Open)
            {
                lines.Add($"    nog niet goedgekeurd: S&O {H(day.OpenResearch)}, twijfel {H(day.OpenDoubt)} (komt erbij zodra je de dag goedkeurt)");
            }
            if (day.Missed > 0)
            {
                lines.Add($"    let op: {H(day.Missed)} ontwikkeltijd onder het project staat op een ander dossier goedgekeurd en telt niet mee");
            }
        }
        var all = days.SelectMany(d => d.Lines).ToList();
        lines.Add("");
        lines.Add($"Totaal: {all.Count} regels op {days.Count(d => d.Lines.Count > 0)} dagen. " +
                  $"S&O {H(all.Sum(l => l.After.WbsoMinutes))}, twijfel {H(all.Sum(l => l.After.WbsoDoubtMinutes))} " +
                  $"(waarvan {H(all.Where(l => l.Source == WbsoBackfillSource.AllDoubt).Sum(l => l.After.WbsoDoubtMinutes))} omdat de titels gewist zijn), " +
                  $"niet meegeteld op ander dossier {H(days.Sum(d => d.Missed))}.");
        lines.Add($"Nog niet goedgekeurd: {days.Count(d => d.Open)} dagen, S&O {H(days.Sum(d => d.OpenResearch))}, twijfel {H(days.Sum(d => d.OpenDoubt))}.");
        return lines;
    }
}
