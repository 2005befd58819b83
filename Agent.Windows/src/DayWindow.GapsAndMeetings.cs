using System.Windows;
using System.Windows.Controls;
using Agent.Core;

namespace Agent.Windows;

public partial class DayWindow
{
    private void ShowGaps()
    {
        Gaps.ItemsSource = _gaps;
        GapsPanel.Visibility = _gaps.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The title sums every gap's minutes, Claude gaps included.
        GapsTitle.Text = Strings.DayGapsTitle(DayRow.Format(_gaps.Sum(g => g.Gap.Minutes)));
        // The note mentions the internal project only when some gap offers one.
        GapsNote.Text = _gaps.Any(g => g.Internal is not null)
            ? Strings.DayGapsNoteInternal : Strings.DayGapsNote;
    }

    private void ShowMeetings()
    {
        Meetings.ItemsSource = _meetings;
        MeetingsPanel.Visibility = _meetings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        MeetingsTitle.Text = Strings.DayMeetingsTitle(DayRow.Format(_meetings.Sum(m => m.Meeting.Minutes)));
    }

    internal void AcceptMeeting(MeetingItem item, string? projectNumber)
    {
        MeetingSuggester.Accept(_store, item.Meeting, projectNumber ?? item.Meeting.Project?.Number);
        // Edits typed on the rows survive the redraw the stored choice triggers.
        Load(_day, _fromMeasurements, _rows);
    }

    internal void SkipMeeting(MeetingItem item)
    {
        MeetingSuggester.Dismiss(_store, item.Meeting);
        Load(_day, _fromMeasurements, _rows);
    }

    private void OnMeetingAccept(object? sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: MeetingItem item })
            AcceptMeeting(item, null);
    }

    private void OnMeetingSkip(object? sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: MeetingItem item })
            SkipMeeting(item);
    }

    /// <summary>A project among all of them, when the named one is not the right one.</summary>
    private void OnMeetingOther(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { DataContext: MeetingItem item, SelectedItem: ProjectChoice { Project: { } project } })
            Dispatcher.BeginInvoke(() => AcceptMeeting(item, project.Number));
    }
    internal void ChooseGap(GapItem gap, string projectNumber)
    {
        // The choice is stored first, then the day rebuilt so the gap becomes a row.
        DayGaps.Choose(_store, gap.Gap, projectNumber);
        Load(_day, _fromMeasurements, _rows);
    }

    private void OnGapSuggest(object? sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: GapItem gap } && gap.Gap?.Suggestion is { } project)
            ChooseGap(gap, project.Number);
    }

    private void OnGapInternal(object? sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: GapItem gap } && gap.Internal is { } project)
            ChooseGap(gap, project.Number);
    }

    private void OnGapSkip(object? sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: GapItem gap })
            ChooseGap(gap, "");
    }

    private void OnGapOther(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox { DataContext: GapItem gap, SelectedItem: ProjectChoice { Project: { } project } })
            Dispatcher.BeginInvoke(() => ChooseGap(gap, project.Number));
    }
}
