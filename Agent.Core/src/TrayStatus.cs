/*
 * Builds what the tray icon shows about today. Assigned merges the running segment into today's
 * stored segments and assigns projects, and Now and Today both read its result. Now walks back to
 * find since when the same project has run without a break. Today merges runs into rounded blocks,
 * counts projects and sums open gaps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Agent.Core;

// Wat het pictogram in het systeemvak over vandaag laat zien.
public static class TrayStatus
{
    // Hoe groot een gat mag zijn dat aan hetzelfde project doorgewerkt blijft.
    private static readonly TimeSpan Continuous = TimeSpan.FromMinutes(5);

    public static IReadOnlyList<AssignedSegment> Assigned(IEnumerable<Segment> today, Segment? current,
        ProjectMatcher matcher, DayOptions options)
    {
        // A stored segment with the running one's start is dropped so the running segment is not
        // counted twice.
        var segments = today.Where(s => current is null || s.Start != current.Start).ToList();
        // A running segment of zero length is left out, so Now then finds no match and returns
        // null.
        if (current is not null && current.End > current.Start) segments.Add(current);
        return [.. DayBuilder.Assign(segments, matcher, options)];
    }

    // Waar nu aan gewerkt wordt, en sinds wanneer zonder onderbreking.
    public static NowWorking? Now(IReadOnlyList<AssignedSegment> assigned, Segment? current)
    {
        if (current is null) return null;
        var index = assigned.ToList().FindIndex(a => a.Segment.Start == current.Start);
        if (index < 0) return null;

        var running = assigned[index];
        var since = running.Segment.Start;
        for (var i = index - 1; i >= 0; i--)
        {
            var before = assigned[i];
            // Example: running starts 10:00 and the previous same-project segment ended 9:56, so a
            // 4-minute gap extends since; a 6-minute gap stops the walk.
            if (!Same(before.Project, running.Project) || since - before.Segment.End > Continuous) break;
            since = before.Segment.Start;
        }

        var subject = Describer.Subject(current, running.Project);
        return new NowWorking(running.Project, Describer.AppName(current.App), subject, since);
    }

    // De blokken van vandaag, hoeveel projecten er zijn geraakt en hoeveel minuten er open liggen.
    public static TodaySummary Today(IReadOnlyList<AssignedSegment> assigned, Project? @internal = null)
    {
        var blocks = new List<(Project? Project, double Minutes)>();
        foreach (var segment in assigned.OrderBy(s => s.Segment.Start))
        {
            // Only the last block is compared, so projects A, B, A give three blocks.
            if (blocks.Count > 0 && Same(blocks[^1].Project, segment.Project))
                blocks[^1] = (segment.Project, blocks[^1].Minutes + segment.Segment.Duration.TotalMinutes);
            else
                blocks.Add((segment.Project, segment.Segment.Duration.TotalMinutes));
        }

        // Unassigned segments and the internal project are not counted; numbers that differ only
        // in case count once.
        var projects = assigned
            .Where(s => s.Project is not null && !Same(s.Project, @internal))
            .Select(s => s.Project!.Number)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

        // Rounding happens after merging, so a block of 0.4 minutes becomes 0 and is dropped.
        IReadOnlyList<TodayBlock> today =
        [
            .. blocks
                .Select(b => new TodayBlock(b.Project, (int)Math.Round(b.Minutes, MidpointRounding.AwayFromZero)))
                .Where(b => b.Minutes > 0)
        ];

        return new TodaySummary(today, projects, DayGaps.Find(assigned, @internal).Sum(g => g.Minutes));
    }

    // De dagen die nog op goedkeuring wachten — tot drie bij naam, anders als reeks — met hun tijd.
    public static string WaitingDetail(IReadOnlyList<PeriodDay> waiting)
    {
        if (waiting.Count == 0) return "";
        var culture = CultureInfo.CurrentCulture;
        string Day(DateOnly day) => day.ToString(Strings.FormatWeekdayDayMonth, culture);

        // With more than three days, only the first and last list entries name the range.
        var days = waiting.Count <= 3
            ? string.Join(", ", waiting.Select(d => Day(d.Day)))
            : Strings.TrayWaitingRange(Day(waiting[0].Day), Day(waiting[^1].Day));
        return days + "  ·  " + BudgetView.Format(waiting.Sum(d => d.Minutes));
    }

    /// <summary>
    /// Two nulls count as the same project, so consecutive unassigned segments merge into one
    /// block.
    /// </summary>
    private static bool Same(Project? a, Project? b) =>
        a is null ? b is null : b is not null && string.Equals(a.Number, b.Number, StringComparison.OrdinalIgnoreCase);
}
