using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Agent.Windows;

/// <summary>The week chart's bar: one span of time, cut into its projects' shares, proportional to their minutes.</summary>
/// <param name="Fill">The part's colour; pass the palette's <see cref="DayPalette.For"/>.</param>
/// <param name="Minutes">The part's share in minutes.</param>
/// <param name="Label">What the hover reads for this part.</param>
internal sealed record BarPart(Brush Fill, int Minutes, string Label);

/// <summary>A stacked bar, segments in the projects' own colours.</summary>
internal sealed class StackedBar : FrameworkElement
{
    /// <summary>Two pixels between parts, so neighbouring parts don't run together.</summary>
    private const double Gap = 2;

    public StackedBar()
    {
        Height = 14;
        ToolTipService.SetInitialShowDelay(this, 150);
    }

    public static readonly DependencyProperty PartsProperty =
        DependencyProperty.Register(nameof(Parts),
            typeof(IReadOnlyList<BarPart>), typeof(StackedBar), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<BarPart> Parts
    {
        get => (IReadOnlyList<BarPart>)GetValue(PartsProperty);
        set => SetValue(PartsProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var parts = Parts;
        // A null or empty list, or a bar not yet laid out, draws nothing.
        if (parts is not { Count: > 0 } || ActualWidth <= 0) return;

        // Rounded ends: every part is clipped to the bar's rounded outline.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight), radiusX: 4, radiusY: 4));
        foreach (var (part, bounds) in Layout(parts))
            dc.DrawRectangle(part.Fill, null, bounds);      // no pen — a stroke would blur the section's edge into the next
        dc.Pop();
    }

    private IEnumerable<(BarPart Part, Rect Bounds)> Layout(IReadOnlyList<BarPart> parts)
    {
        // Negative minutes count as zero, so one bad part can't shrink the total or push later
        // parts left.
        var total = parts.Sum(p => Math.Max(p.Minutes, 0));
        if (total <= 0) yield break;                        // nothing to cut — every part is zero or less, so there's no bar to draw
        // Gaps come off the width first; with more parts than pixels this clamps to zero and every
        // part falls back to the one-pixel minimum.
        var available = Math.Max(ActualWidth - Gap * (parts.Count - 1), 0);
        var x = 0.0;
        foreach (var part in parts)
        {
            // Example: 300 px wide, parts of 30 and 90 minutes: available is 298, widths 74.5 and
            // 223.5.
            var width = available * Math.Max(part.Minutes, 0) / total;
            // A zero-minute part still gets a one-pixel sliver, but x advances only by its real
            // width, so the sliver overlaps the next part.
            yield return (part, new Rect(x, 0, Math.Max(width, 1), ActualHeight));
            x += width + Gap;
        }
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var x = e.GetPosition(this).X;
        // The gap after each part counts as that part, so hovering between two parts still shows
        // the left one's tooltip.
        var part = Parts is { } parts ? Layout(parts).FirstOrDefault(p => p.Bounds.Left <= x && x <= p.Bounds.Right + Gap).Part : null;

        // Only when the reading changes — writing ToolTip on every mouse move would fire a change notification each time.
        var text = part is null ? null : $"{part.Label}  ·  {part.Minutes / 60}:{part.Minutes % 60:00}";
        if (!Equals(ToolTip, text)) ToolTip = text;
    }
}
