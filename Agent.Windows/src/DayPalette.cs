using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Agent.Core;

namespace Agent.Windows;

/// <summary>One contiguous stretch of time and the project it belongs to; the null Project is time nobody has assigned yet.</summary>
/// <param name="Start">When the stretch began; its lane slice starts here.</param>
/// <param name="End">When it ended; its lane slice ends here.</param>
/// <param name="Fill">The lane's fill style: the project's colour (solid) or the unassigned one (hatched).</param>
/// <param name="Label">What the block is called.</param>
/// <param name="Project">The project the time belongs to; null for time nobody has assigned.</param>
internal sealed record TimeBlock(DateTimeOffset Start, DateTimeOffset End, Brush Fill, string Label, Project? Project = null)
{
    public TimeSpan Duration => End - Start;
}

/// <summary>The colours one day's timeline uses, handed out by who has how much of the day in what.</summary>
internal sealed class DayPalette
{
    /// <summary>
    /// Segments on one project less than this apart are joined into a single block.
    /// </summary>
    private static readonly TimeSpan MergeGap = TimeSpan.FromMinutes(1);

    // Stronger hues first, so the common case (one or two projects) gets the strongest colours.
    private static readonly Brush[] Colors = { Frozen("#B5502B"), Frozen("#0F766E"), Frozen("#E9B44C"), Frozen("#7C6FD6"), Frozen("#3B82C4"), Frozen("#C0577E"), Frozen("#6A8F3A"), Frozen("#8C6A4F") };

    /// <summary>
    /// A diagonal-hatch fill: warm grays, low contrast, so unassigned time reads as "not yet" rather than as
    /// a project. The hatch also carries the distinction without relying on color (high-contrast guidance).
    /// </summary>
    internal static Brush Hatched(string stripe, string between, double size = 6)
    {
        Color Parse(string color) => (Color)ColorConverter.ConvertFromString(color);
        var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(size, size) };
        g.MappingMode = BrushMappingMode.Absolute;          // stripes stay put when the lane's width changes
        g.SpreadMethod = GradientSpreadMethod.Repeat;
        g.GradientStops.Add(new GradientStop(Parse(stripe), 0));
        g.GradientStops.Add(new GradientStop(Parse(stripe), 0.5));   // hard edges between the two halves of the tile
        g.GradientStops.Add(new GradientStop(Parse(between), 0.5));
        g.GradientStops.Add(new GradientStop(Parse(between), 1));
        g.Freeze();
        return g;
    }

    /// <summary>A frozen solid brush in the given colour.</summary>
    internal static Brush Frozen(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        brush.Freeze();     // frozen, so it can be shared freely
        return brush;
    }

    /// <summary>
    /// One shared hatched brush, so every unassigned block looks the same on every day.
    /// </summary>
    public static Brush Unassigned { get; } = Hatched("#C9C0B3", "#E2DACD");
    public static Brush None { get; } = Brushes.Transparent;

    /// <summary>
    /// Keyed case-insensitively, so project numbers differing only in case share a colour.
    /// </summary>
    private readonly Dictionary<string, Brush> _byNumber = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Seeds the palette with the day's projects, biggest share first, so an assignment later in the day can't steal a colour from the main projects.</summary>
    public DayPalette(IEnumerable<AssignedSegment> assigned)
    {
        // Ties on duration fall back to the project number, so the same day always gets the same
        // colours.
        foreach (var g in assigned.Where(a => a.Project is not null)
                                  .GroupBy(a => a.Project!.Number, StringComparer.OrdinalIgnoreCase)
                                  .OrderByDescending(g => g.Sum(a => a.Segment.Duration.TotalSeconds))
                                  .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            For(g.First().Project);
    }

    /// <summary>The one colour a project wears in this palette.</summary>
    public Brush For(Project? project)
    {
        if (project is null) return Unassigned;
        if (!_byNumber.TryGetValue(project.Number, out var brush))
            _byNumber[project.Number] = brush = Colors[_byNumber.Count % Colors.Length];
        return brush;
    }

    /// <summary>Consecutive segments on one project, less than a minute apart, become one block.</summary>
    public IReadOnlyList<TimeBlock> Blocks(IEnumerable<AssignedSegment> assigned)
    {
        var blocks = new List<TimeBlock>();
        Project? last = null;
        // Sorted by start, so merging only needs to compare with the last block.
        foreach (var a in assigned.OrderBy(a => a.Segment.Start))
        {
            // last starts null, but the Count check keeps a first unassigned segment from merging
            // into nothing. Project equality is by ==, not by number.
            if (blocks.Count > 0 && last == a.Project && a.Segment.Start - blocks[^1].End < MergeGap)
                blocks[^1] = blocks[^1] with { End = a.Segment.End };
            else
                blocks.Add(new TimeBlock(a.Segment.Start, a.Segment.End, For(a.Project), LabelOf(a.Project), a.Project));
            last = a.Project;
        }
        return blocks;
    }

    /// <summary>What a project wears in words: its picker label, or the unassigned label for none.</summary>
    public static string LabelOf(Project? project) => project is not null ? ProjectChoice.For(project).Label : ProjectChoice.Unassigned.Label;

    /// <summary>The palette week view seeds per column: the week's projects by who has most of the week in them.</summary>
    public static DayPalette ForTotals(IEnumerable<(Project? Project, int Minutes)> totals)
    {
        // Starts empty, so the order below alone decides which project gets which colour.
        var palette = new DayPalette(Array.Empty<AssignedSegment>());
        // Ties on minutes go by project number; a null project sorts first among ties and always
        // maps to Unassigned without taking a palette slot.
        foreach (var (project, _) in totals.OrderByDescending(t => t.Minutes)
                                           .ThenBy(t => t.Project?.Number, StringComparer.OrdinalIgnoreCase))
            palette.For(project);
        return palette;
    }
}
