using System.Windows;

namespace Agent.Windows;

public partial class DayWindow
{
    private void OnStripDay(object? sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: StripItem strip } && strip.Day.Day != _day)
            Load(strip.Day.Day, fromMeasurements: false);
    }

    private void OnPrevious(object? sender, RoutedEventArgs e) =>
        Load(_day.AddDays(-1), fromMeasurements: false);

    private void OnNext(object? sender, RoutedEventArgs e) =>
        Load(_day.AddDays(1), fromMeasurements: false);

    /// <summary>
    /// Rebuilds from the measurements even on an approved day, showing a fresh draft.
    /// </summary>
    private void OnRebuild(object? sender, RoutedEventArgs e) =>
        Load(_day, fromMeasurements: true);
}
