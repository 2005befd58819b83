/*
 * Shows a week or month of days from the local store for approval, each with a project-coloured
 * bar, a checkbox, and totals tiles above them. Load is the central step: it runs the beforeLoad
 * callback, works out the period around the anchor day, and rebuilds the rows, legend, labels and
 * tiles. ShowSelection then updates the buttons and status text to match the checked rows.
 * Navigation and the week/month switch move or re-read the anchor and reload. Approval writes
 * through PeriodApproval, keeps a result note that the status shows while nothing is checked,
 * reloads, and then notifies the owner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Agent.Core;

namespace Agent.Windows;

/// <summary>
/// Week or month approval: every day of the period with its date and bar, with checkboxes and
/// approve. Days are chosen one by one and approved together.
/// </summary>
public partial class PeriodWindow : Window
{
    private readonly LocalStore _store;
    /// <summary>
    /// Projects and settings are read again on every Load, so later changes show up in the next
    /// reload.
    /// </summary>
    private readonly Func<IReadOnlyList<Project>> _projects;
    private readonly Func<AgentSettings> _settings;
    /// <summary>
    /// Runs first in every Load, before any day is read from the store.
    /// </summary>
    private readonly Action _beforeLoad;
    private readonly Action? _afterApprove;
    private readonly Action<DateOnly>? _openDay;
    /// <summary>
    /// Any day inside the shown period. The period itself comes from this day and the week/month
    /// choice.
    /// </summary>
    private DateOnly _anchor;
    private List<PeriodRow> _rows = [];
    /// <summary>
    /// Result message from the last approval. ShowSelection shows it only while no row is checked.
    /// Move and OnKind clear it, and Load keeps it.
    /// </summary>
    private string _note = "";

    public PeriodWindow(
        LocalStore store, Func<IReadOnlyList<Project>> projects, Func<AgentSettings> settings,
        Action beforeLoad, DateOnly day, Action? afterApprove = null, Action<DateOnly>? openDay = null)
    {
        InitializeComponent();
        _store = store;
        _projects = projects;
        _settings = settings;
        _beforeLoad = beforeLoad;
        _afterApprove = afterApprove;
        _openDay = openDay;
        _anchor = day;
        if (openDay is null)
            BackButton.Visibility = Visibility.Collapsed;

        Load();
        // Every activation reloads the same period but keeps the checkboxes as the user left them.
        Activated += (_, _) => Load(keepSelection: true);
    }

    /// <summary>The day the period shown is anchored on; visible to tests.</summary>
    internal DateOnly ShownDay => _anchor;

    /// The period's day rows; empty until the window has loaded.
    internal IReadOnlyList<PeriodRow> CurrentRows => _rows;

    private bool ByMonth => MonthRadio.IsChecked == true;

    /// <summary>
    /// The week or month containing the given day, depending on the month radio button.
    /// </summary>
    private (DateOnly From, DateOnly To) Period(DateOnly day) =>
        ByMonth ? PeriodApproval.Month(day) : PeriodApproval.Week(day);

    internal void Refresh() => Load(keepSelection: true);

    /// <summary>Show the period of another day: the tray asked for that one.</summary>
    internal void ShowDay(DateOnly day)
    {
        _anchor = day;
        Load();
    }

    private void Load(bool keepSelection = false)
    {
        _beforeLoad();
        var today = Today();
        var (from, to) = Period(_anchor);
        // Remember approval choices when the same period stays: reloading on Window.Activated
        // must not uncheck everything again.
        var before = keepSelection
            ? _rows.ToDictionary(r => r.Day.Day, r => r.Selected)
            : new Dictionary<DateOnly, bool>();
        var days = PeriodApproval.Days(_store, _projects(), _settings(), from, to, today);
        // Colours are laid out over the whole period so a project keeps its colour on every day.
        var palette = DayPalette.ForTotals(days.SelectMany(d => d.Entries)
            .GroupBy(e => e.ProjectNumber, StringComparer.OrdinalIgnoreCase)
            .Select(g => (new Project(g.Key, g.First().ProjectName), g.Sum(e => e.Minutes))));
        // A row keeps its earlier checkbox when the same date was on screen before. Otherwise
        // every day except today starts checked, so a fresh week shown on a Wednesday checks every
        // day but Wednesday.
        _rows = days.Select(d => new PeriodRow(d, d.Day == today, before.TryGetValue(d.Day, out var chosen) ? chosen : d.Day != today)
        {
            Parts = Parts(d, palette),
        }).ToList();
        // Handlers go only on the new rows, so every checkbox change refreshes the buttons and
        // status text.
        foreach (var r in _rows) r.PropertyChanged += (_, _) => ShowSelection();
        Rows.ItemsSource = _rows;
        Legend.ItemsSource = LegendOf(days, palette);

        var culture = CultureInfo.CurrentCulture;
        // The week label uses the ISO week number of the first day. The start date leaves out its
        // month when both ends fall in the same month.
        PeriodText.Text = ByMonth
            ? from.ToString(Strings.FormatMonthYear, culture)
            : Strings.PeriodWeekLabel(
                ISOWeek.GetWeekOfYear(from.ToDateTime(TimeOnly.MinValue)),
                from.ToString(from.Month == to.Month ? Strings.FormatDayOnly : Strings.FormatDayMonth, culture),
                to.ToString(Strings.FormatDayMonthYear, culture));
        // Next is enabled only when the period ends before today, so navigation stops at the
        // period that contains today.
        NextButton.IsEnabled = to < today;

        int done = _rows.Where(r => r.IsDone).Sum(r => r.Day.Minutes);
        int draft = _rows.Where(r => r.IsDraft).Sum(r => r.Day.Minutes);
        // Unassigned time counts only on rows not yet done, and it is not part of the total below.
        int loose = _rows.Where(r => !r.IsDone).Sum(r => r.Day.UnassignedMinutes);
        DoneTile.Text = DayRow.Format(done);
        WaitingTile.Text = DayRow.Format(draft);
        UnassignedTile.Text = DayRow.Format(loose);
        // Unassigned time still needs work, so it is highlighted as a warning;
        // neutral when there is none.
        UnassignedTileBorder.Background = (Brush)FindResource(loose > 0 ? "WarnSoftBrush" : "SurfaceBrush");
        UnassignedTileBorder.BorderBrush = (Brush)FindResource(loose > 0 ? "WarnLineBrush" : "LineBrush");
        UnassignedLabel.Foreground = (Brush)FindResource(loose > 0 ? "WarnTextBrush" : "MutedBrush");
        UnassignedTile.Foreground = (Brush)FindResource(loose > 0 ? "WarnStrongBrush" : "TextBrush");
        // The total covers done and draft minutes only.
        TotalTile.Text = DayRow.Format(done + draft);

        OldText.Text = PeriodApproval.OldDraftsWarning(days, today);
        // An empty warning hides the whole panel.
        OldPanel.Visibility = OldText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        ShowSelection();
    }

    /// <summary>The day's bar in project colours, largest first, unassigned at the end.</summary>
    private static IReadOnlyList<BarPart> Parts(PeriodDay day, DayPalette palette)
    {
        // Entries are grouped by project number ignoring case, and the first entry's project name
        // labels the group.
        var parts = day.Entries
            .GroupBy(e => e.ProjectNumber, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Project: new Project(g.Key, g.First().ProjectName), Minutes: g.Sum(e => e.Minutes)))
            .OrderByDescending(p => p.Minutes)
            .Select(p => new BarPart(palette.For(p.Project), p.Minutes, DayPalette.LabelOf(p.Project)))
            .ToList();

        // Unassigned time always goes last, after the projects sorted by minutes.
        if (day.UnassignedMinutes > 0)
            parts.Add(new BarPart(DayPalette.Unassigned, day.UnassignedMinutes, Strings.DayTileUnassigned));
        return parts;
    }

    /// <summary>The legend: one entry per project with its colour, plus unassigned when it occurs.</summary>
    private static IReadOnlyList<BarPart> LegendOf(IReadOnlyList<PeriodDay> days, DayPalette palette)
    {
        var parts = days.SelectMany(d => d.Entries)
            .GroupBy(e => e.ProjectNumber, StringComparer.OrdinalIgnoreCase)
            .Select(g => (Project: new Project(g.Key, g.First().ProjectName), Minutes: g.Sum(e => e.Minutes)))
            .OrderByDescending(p => p.Minutes)
            .Select(p => new BarPart(palette.For(p.Project), p.Minutes, DayPalette.LabelOf(p.Project)))
            .ToList();
        // The single unassigned legend entry adds up unassigned minutes across all days of the
        // period.
        if (days.Any(d => d.UnassignedMinutes > 0))
            parts.Add(new BarPart(DayPalette.Unassigned, days.Sum(d => d.UnassignedMinutes), Strings.DayTileUnassigned));
        return parts;
    }

    private void ShowSelection()
    {
        var selected = _rows.Where(r => r.Selected).ToList();
        // Approvable rows limit the All button: it stays enabled only while fewer rows are checked
        // than can be approved.
        int openDays = _rows.Count(r => r.CanApprove);
        int minutes = selected.Sum(r => r.Day.Minutes);

        ApproveButton.IsEnabled = selected.Count > 0;
        ApproveButton.Content = DayText.ApproveDays(selected.Count, minutes);
        AllButton.IsEnabled = selected.Count < openDays;
        NoneButton.IsEnabled = selected.Count > 0;

        int loose = selected.Sum(r => r.Day.UnassignedMinutes);
        // Order of status text: the approval warning while anything is checked, then the last
        // result note, then a hint about whether any day is still open.
        StatusText.Text = selected.Count > 0
            ? Strings.PeriodWarning
            : _note.Length > 0
                ? _note
                : openDays == 0 ? Strings.PeriodNothingOpen : Strings.PeriodSelectDays;
        LooseText.Text = selected.Count > 0 && loose > 0
            ? Strings.PeriodWarningLoose(DayRow.Format(loose))
            : "";
        LooseText.Visibility = LooseText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Move(int steps)
    {
        // For months, snapping to the first day before adding keeps the anchor valid, so 31
        // January plus one month becomes 1 February. Weeks move by seven days.
        _anchor = ByMonth
            ? new DateOnly(_anchor.Year, _anchor.Month, 1).AddMonths(steps)
            : _anchor.AddDays(7 * steps);
        _note = "";
        Load();
    }

    private void OnPrevious(object sender, RoutedEventArgs e) => Move(-1);

    private void OnNext(object sender, RoutedEventArgs e) => Move(1);

    private void OnKind(object sender, RoutedEventArgs e)
    {
        // Returns while the window is still initializing and _store is not yet assigned, so Load
        // never runs without a store.
        if (!IsInitialized || _store is null) return;
        _note = "";
        // Switching between week and month keeps checks only for dates that appear in both
        // periods.
        Load(keepSelection: true);
    }

    private void OnAll(object sender, RoutedEventArgs e)
    {
        foreach (var row in _rows) row.Selected = true;
    }

    private void OnNone(object sender, RoutedEventArgs e)
    {
        foreach (var row in _rows) row.Selected = false;
    }

    private void OnOpenDay(object sender, RoutedEventArgs e)
    {
        // The button's data context is the row it belongs to.
        if ((sender as System.Windows.FrameworkElement)?.DataContext is PeriodRow row)
            OpenDay(row.Day.Day);
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        // Today when it lies in the period shown or the period lies ahead, otherwise the
        // period's last day.
        var today = Today();
        var (from, to) = Period(_anchor);
        // Example: with today 12 June and May on screen, May 31 is opened. A later period opens
        // today.
        OpenDay(today >= from && today <= to ? today : _anchor > today ? today : to);
    }

    /// <summary>Ask the owner to open this day; visible to tests.</summary>
    internal void OpenDay(DateOnly day) => _openDay?.Invoke(day);

    /// <summary>Today, replaceable by tests.</summary>
    internal static Func<DateOnly> Today = () => DateOnly.FromDateTime(DateTime.Today);

    private void OnApprove(object sender, RoutedEventArgs e)
    {
        var chosen = _rows.Where(r => r.Selected).Select(r => r.Day).ToList();

        // Approve returns the days it actually approved, so the minutes count only those days, not
        // every checked day.
        var done = PeriodApproval.Approve(_store, chosen, DateTimeOffset.Now);
        int minutes = chosen.Where(d => done.Contains(d.Day)).Sum(d => d.Minutes);
        // The note reflects how many days were approved: none, one, or many.
        _note = done.Count switch
        {
            0 => Strings.PeriodNoneApproved,
            1 => Strings.PeriodApprovedOne(DayRow.Format(minutes)),
            _ => Strings.PeriodApprovedMany(done.Count, DayRow.Format(minutes)),
        };
        // Reloads without keeping the selection, so the checkboxes go back to their defaults for
        // the refreshed rows.
        Load();
        // The owner is told only after the reload, and only when at least one day was approved.
        if (done.Count > 0) _afterApprove?.Invoke();
    }
}
