namespace Agent.Core;

using System.Collections.Generic;
using System.Linq;

/// <summary>A stretch of time without a project of its own, with the project its neighbours suggest.</summary>
public sealed record DayGap(
    DateTimeOffset Start,
    DateTimeOffset End,
    int Minutes,
    string App,
    string Title,
    IReadOnlyList<DateTimeOffset> Starts,
    Project? Suggestion);

public static class DayGaps
{
    public const string Skip = "";

    /// <summary>Two segments this close still read as a <b>run</b>.</summary>
    public static readonly TimeSpan Join = TimeSpan.FromMinutes(1);

    /// <summary>How far a neighbour counts as <b>the same activity</b>.</summary>
    public static readonly TimeSpan Reach = TimeSpan.FromHours(2);

    /// <summary>Joins neighbouring open segments into gaps, each with a suggested project.</summary>
    /// <param name="internal">The internal project: its segments count as open and it is never suggested.</param>
    public static IReadOnlyList<DayGap> Find(
        IEnumerable<AssignedSegment> assigned,
        Project? @internal = null)
    {
        // Sorted by start, so a gap's segments are contiguous and neighbours before and after are
        // found by index.
        var items = assigned.OrderBy(a => a.Segment.Start).ToList();
        var found = new List<DayGap>();
        for (var i = 0; i < items.Count; i++)
        {
            if (!IsOpen(items[i])) continue;
            var first = i;
            var end = items[i].Segment.End;
            // A run continues only while the next open segment starts less than Join after the
            // run so far ends; a manual or assigned segment always ends it.
            while (i + 1 < items.Count && IsOpen(items[i + 1]) &&
                items[i + 1].Segment.Start - end < Join)
            {
                i++;
                if (items[i].Segment.End > end) end = items[i].Segment.End;
            }
            var group = items.GetRange(first, i - first + 1);
            // Caption comes from the longest segment; on a tie MaxBy keeps the first, which is the
            // earliest.
            var longest = group.MaxBy(a => a.Segment.Duration)!.Segment;
            // End is the latest end in the group, not the last segment's, since an earlier segment
            // can outlast a later one.
            found.Add(new DayGap(
                group[0].Segment.Start,
                end,
                (int)Math.Round(group.Sum(a => a.Segment.Duration.TotalMinutes), MidpointRounding.AwayFromZero),
                longest.App,
                longest.Title ?? longest.Document ?? "",
                [.. group.Select(a => a.Segment.Start)],
                Suggest(items, first, i, @internal)));
        }
        return found;
    }

    /// <summary>Without a project, or on the internal one, and not set by hand.</summary>
    private static bool IsOpen(AssignedSegment item) =>
        (item.Project is null || item.Internal) && !item.Manual;

    /// <summary>
    /// The project of the nearest neighbouring segment that has one, other than the internal project.
    /// A neighbour counts only within <see cref="Reach"/>; when both count, the nearer one wins, and
    /// on a tie the one before the gap.
    /// </summary>
    private static Project? Suggest(List<AssignedSegment> items, int first, int last, Project? @internal)
    {
        // Manual segments may be neighbours too; only a project counts, and the internal project
        // is matched by number, ignoring case.
        var before = items.Take(first).LastOrDefault(a => a.Project is { } p
            && (@internal is null || !string.Equals(p.Number, @internal.Number, StringComparison.OrdinalIgnoreCase)));
        var after = items.Skip(last + 1).FirstOrDefault(a => a.Project is { } p
            && (@internal is null || !string.Equals(p.Number, @internal.Number, StringComparison.OrdinalIgnoreCase)));
        var start = items[first].Segment.Start;
        var end = items.Skip(first).Take(last - first + 1).Max(a => a.Segment.End);
        // A missing neighbour gets MaxValue, so the Reach check below always drops it.
        var beforeGap = before is null ? TimeSpan.MaxValue : start - before.Segment.End;
        var afterGap = after is null ? TimeSpan.MaxValue : after.Segment.Start - end;
        if (beforeGap > Reach) before = null;
        if (afterGap > Reach) after = null;
        // Strictly nearer after wins; equal distances keep the project before the gap.
        return before is null ? after?.Project : after is null ? before.Project
            : afterGap < beforeGap ? after.Project : before.Project;
    }

    /// <summary>
    /// The draft with <paramref name="projectNumber"/> filed against every segment starting in <paramref name="gap"/>.
    /// </summary>
    public static IReadOnlyList<Segment> Apply(IEnumerable<Segment> segments, DayGap gap, string projectNumber)
    {
        // Segments are matched by start time alone, so any segment sharing a gap start gets the
        // project.
        var starts = gap.Starts.ToHashSet();
        return segments.Select(s => starts.Contains(s.Start) ? s with { ProjectNumber = projectNumber } : s).ToList();
    }

    public static void Choose(LocalStore store, DayGap gap, string projectNumber) =>
        store.SetProject(gap.Starts, projectNumber);
}
