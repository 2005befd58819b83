using System.Windows.Media;
using Agent.Core;

namespace Agent.Windows;

/// <summary>What the tray panel shows, gathered fresh for each showing.</summary>
internal sealed class TrayState
{
    public TrayMode Mode { get; init; }
    public DateTimeOffset? PausedUntil { get; init; }
    /// <summary>A ready-made end of the pause; empty when the clock time says it.</summary>
    public string PausedUntilText { get; init; } = "";
    public bool PausedTillMorning { get; init; }
    public string NotMeasuringText { get; init; } = "";
    public NowWorking? Now { get; init; }
    public Brush? NowColor { get; init; }
    public int TodayMinutes { get; init; }
    public IReadOnlyList<BarPart> TodayParts { get; init; } = [];
    public TodaySummary Today { get; init; } = new([], 0, 0);
    /// <summary>The days waiting for approval, in date order.</summary>
    public IReadOnlyList<PeriodDay> Waiting { get; init; } = [];
    public bool Admin { get; init; }
}
