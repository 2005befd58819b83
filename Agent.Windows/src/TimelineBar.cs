using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Agent.Windows;

/// <summary>A day's blocks on a time axis, each in its project's colour, with the hours beneath.</summary>
internal sealed class TimelineBar : FrameworkElement
{
    /// <summary>Room under the lane for the hour labels.</summary>
    private const double LabelHeight = 14;

    private IReadOnlyList<TimeBlock> _blocks = [];
    private DateTimeOffset _from;
    private DateTimeOffset _to;
    private string? _highlight;

    public TimelineBar()
    {
        Height = 40;
        ToolTipService.SetInitialShowDelay(this, 150);
    }

    /// <summary>A block was clicked.</summary>
    public event Action<TimeBlock>? Picked;

    public IReadOnlyList<TimeBlock> Blocks => _blocks;

    /// <summary>The project number shown at full strength; every other block fades. Null shows all.</summary>
    public string? Highlight
    {
        get => _highlight;
        set
        {
            _highlight = value;
            InvalidateVisual();
        }
    }

    public void Show(IReadOnlyList<TimeBlock> blocks, DateOnly day)
    {
        _blocks = blocks;
        var midnight = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue));
        // Office hours at least, widened to whole hours around what was measured.
        var first = blocks.Count == 0 ? 8 : Math.Clamp((int)Math.Floor((blocks.Min(b => b.Start) - midnight).TotalHours), 0, 8);
        var last = blocks.Count == 0 ? 18 : Math.Clamp((int)Math.Ceiling((blocks.Max(b => b.End) - midnight).TotalHours), 18, 24);
        _from = midnight.AddHours(first);
        _to = midnight.AddHours(last);
        InvalidateVisual();
    }

    private double Lane => Math.Max(ActualHeight - LabelHeight, 0);

    private double X(DateTimeOffset at) => (at - _from).TotalSeconds / (_to - _from).TotalSeconds * ActualWidth;

    private Rect Bounds(TimeBlock block) => new(X(block.Start), 0, Math.Max(X(block.End) - X(block.Start), 1), Lane);

    protected override void OnRender(DrawingContext dc)
    {
        if (ActualWidth <= 0 || _to <= _from) return;
        var muted = TryFindResource("MutedBrush") as Brush ?? Brushes.Gray;
        dc.DrawRectangle(TryFindResource("LineBrush") as Brush ?? Brushes.LightGray, null, new Rect(0, 0, ActualWidth, Lane));
        foreach (var block in _blocks)
        {
            var faded = _highlight is not null
                && !string.Equals(block.Project?.Number, _highlight, StringComparison.OrdinalIgnoreCase);
            if (faded) dc.PushOpacity(0.3);
            dc.DrawRectangle(block.Fill, null, Bounds(block));
            if (faded) dc.Pop();
        }
        // Every hour, or every other one when the hours would crowd.
        var hours = (int)Math.Round((_to - _from).TotalHours);
        var step = ActualWidth / hours < 28 ? 2 : 1;
        var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        for (var hour = 0; hour <= hours; hour += step)
        {
            var at = _from.AddHours(hour);
            var text = new FormattedText(at.Hour.ToString(CultureInfo.CurrentCulture), CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 10, muted, dip);
            dc.DrawText(text, new Point(Math.Clamp(X(at) - text.Width / 2, 0, Math.Max(ActualWidth - text.Width, 0)), Lane + 1));
        }
    }

    private TimeBlock? BlockAt(Point point) =>
        point.Y > Lane ? null : _blocks.LastOrDefault(b => Bounds(b).Left <= point.X && point.X <= Bounds(b).Right);

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        if (BlockAt(e.GetPosition(this)) is { } block)
            Picked?.Invoke(block);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var block = BlockAt(e.GetPosition(this));
        var text = block is null ? null
            : $"{block.Label}  ·  {block.Start:HH:mm}–{block.End:HH:mm}  ·  {DayRow.Format((int)Math.Round(block.Duration.TotalMinutes))}";
        // Only when the reading changes, as the stacked bar does.
        if (!Equals(ToolTip, text)) ToolTip = text;
    }
}
