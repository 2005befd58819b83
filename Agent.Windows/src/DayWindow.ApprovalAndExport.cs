using System.IO;
using System.Windows;
using Microsoft.Win32;
using Agent.Core;

namespace Agent.Windows;

public partial class DayWindow
{
    private void OnNextOpen(object? sender, RoutedEventArgs e)
    {
        if (_nextOpen is { } open)
            Load(open, fromMeasurements: false);
    }

    private void OnApprove(object? sender, RoutedEventArgs e) => Approve();

    /// <summary>One table row as the entry that will be written.</summary>
    private ApprovedEntry Approved(DayRow row, AgentSettings settings)
    {
        // Only rows with a project reach here, so the project is never null.
        var number = row.Choice.Project!.Number;
        var development = DevelopmentActions.DevelopmentFor(settings, number, row.DraftKey.Project, row.Development);
        var (wbso, wbsoMinutes, wbsoDoubt) = WbsoActions.Approve(
            row.Wbso, row.DraftKey.Project, row.DraftMinutes, row.WbsoMinutes, row.WbsoDoubtMinutes, number, row.Minutes, row.WbsoDecision);
        return new ApprovedEntry(_day, number, row.Choice.Project.Name,
                row.Activity, row.Minutes, row.Description.Trim(), row.Extra, development,
                development.Length > 0 && string.Equals(number, row.DraftKey.Project, StringComparison.OrdinalIgnoreCase)
                    ? row.TestedWith : "", wbso, wbsoMinutes, wbsoDoubt);
    }

    internal void Approve()
    {
        var settings = _settings();
        // Unassigned and zero-minute rows are not written.
        var entries = _rows.Where(r => r.HasProject && r.Minutes > 0).Select(r => Approved(r, settings));
        _store.Approve(_day, entries, DateTimeOffset.Now);
        // Reloads from the store so the day shows as approved and locked in.
        Load(_day, fromMeasurements: false);
        _afterApprove?.Invoke();
    }

    /// <summary>
    /// The tiles and the approving portion, from the rows as they stand: the draft bar says what
    /// approving sends, the approved bar what was approved and where the next open day is.
    /// </summary>
    private void ShowTotal()
    {
        var booked = _rows.Where(r => r.HasProject).Sum(r => r.Minutes);
        var open = _gaps.Sum(g => g.Gap.Minutes) + _rows.Where(r => !r.HasProject).Sum(r => r.Minutes);
        BookedTile.Text = Strings.DayTotal(DayRow.Format(booked));
        UnassignedLabel.Text = Strings.DayTileUnassigned;
        UnassignedTile.Text = DayRow.Format(open);
        // Open time stands out in the warning colours, as on the period window.
        UnassignedTileBorder.Background = open > 0 ? (System.Windows.Media.Brush)FindResource("WarnSoftBrush") : null;
        UnassignedTile.Foreground = open > 0 ? (System.Windows.Media.Brush)FindResource("WarnStrongBrush") : BookedTile.Foreground;

        var done = _shownApproval is not null || _locked;
        DraftBar.Visibility = done ? Visibility.Collapsed : Visibility.Visible;
        ApprovedBar.Visibility = done ? Visibility.Visible : Visibility.Collapsed;
        PrivacyText.Text = DayText.Privacy(_rows.Count(r => r.HasProject && r.Minutes > 0));
        // A day approved before and rebuilt since is approved again.
        ApproveButton.Content = _approvedAt is null ? Strings.DayApproveHours(DayRow.Format(booked)) : Strings.DayReapprove;
        ApprovedText.Text = _locked && _shownApproval is null ? Strings.StateLocked : Strings.DayApprovedHours(DayRow.Format(booked));
        ApprovedDetail.Text = _shownApproval is { } at ? "  ·  " + DayText.ApprovedAt(at, DateOnly.FromDateTime(DateTime.Today)) : "";
        NextOpenButton.Visibility = _nextOpen is null ? Visibility.Collapsed : Visibility.Visible;
        NextOpenButton.Content = _nextOpen is { } next
            ? Strings.DayNextOpen(next.ToString(Strings.FormatWeekdayDayMonth, System.Globalization.CultureInfo.CurrentCulture)) : "";
    }

    private void OnMeasurements(object? sender, RoutedEventArgs e) => _openMeasurements?.Invoke();

    private void OnSettings(object? sender, RoutedEventArgs e) => _openSettings?.Invoke();

    private void OnPeriod(object? sender, RoutedEventArgs e) => _openPeriod?.Invoke(_day);

    /// <summary>
    /// Write the month's approved entries to a file someone can send.
    /// </summary>
    private void OnExport(object? sender, RoutedEventArgs e)
    {
        // The shown day's whole month: e.g. any day in February 2024 gives 1 to 29 February.
        var start = new DateOnly(_day.Year, _day.Month, 1);
        var entries = _store.Approved(start, start.AddMonths(1).AddDays(-1));
        var month = start.ToString(Strings.FormatMonthYear, System.Globalization.CultureInfo.CurrentCulture);
        if (entries.Count == 0)
        {
            StatusText.Text = Strings.ExportNoneStatus(month);
            MessageBox.Show(this, Strings.ExportNoneText(month), Strings.ExportNoneTitle,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = Strings.ExportDialogTitle(month),
            FileName = Strings.ExportFileName(start.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture)),
            Filter = Strings.ExportHoursFile + " (*.csv)|*.csv|" + Strings.ExportTextFile + " (*.txt)|*.txt",
        };
        if (dialog.ShowDialog(this) != true)
            return;
        var settings = _settings();
        try
        {
            HoursExport.Write(dialog.FileName, entries, settings.Export,
                settings.Employee);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, Strings.ExportFailedText(Path.GetFileName(dialog.FileName)),
                Strings.ExportFailedTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        StatusText.Text = Strings.ExportDone(entries.Count, Path.GetFileName(dialog.FileName));
    }
}
