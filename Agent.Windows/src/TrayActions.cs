using System.Windows.Controls;
using Agent.Core;

namespace Agent.Windows;

/// <summary>What the tray panel's buttons do.</summary>
internal sealed class TrayActions
{
    public required Action<PauseLength> Pause { get; init; }
    public required Action Resume { get; init; }
    public required Action OpenDay { get; init; }
    public required Action<DateOnly> OpenPeriod { get; init; }
    public required Action Settings { get; init; }
    public required Action Portal { get; init; }
    public required Action Help { get; init; }
    /// <summary>The overflow menu, built fresh for each opening.</summary>
    public required Func<ContextMenu> MoreMenu { get; init; }
}
