using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Agent.Core;

namespace Agent.Windows;

/// <summary>
/// One day: the draft beside the timeline, with the reasons shown within reach.
/// Yesterday and forgotten days open here to be checked and approved. Nothing
/// leaves the computer until approved; an approved day is locked until it is
/// reopened, and Export takes only the approved half.
/// </summary>
public partial class DayWindow
{
    /// <summary>
    /// The store and the callbacks are fixed for the window's life; projects and settings are read
    /// through functions on every load, so a change made elsewhere shows at the next redraw.
    /// </summary>
    private readonly LocalStore _store;
    private readonly Func<IReadOnlyList<Project>> _projects;
    private readonly Func<AgentSettings> _settings;
    private readonly Func<bool> _useCalendar;
    private readonly Action _beforeLoad;
    private readonly Action? _afterApprove;
    private readonly Action? _openSettings;
    private readonly Action? _openMeasurements;
    private readonly Action<DateOnly>? _openPeriod;

    /// <summary>Whether the day was loaded without any projects, so it redraws once they arrive.</summary>
    private bool _withoutProjects;

    /// <summary>The workday the table is showing, for dragging a selection onto the timeline.</summary>
    internal DateOnly ShownDay => _day;

    private DateOnly _day;

    /// <summary>Saves the settings when an offered rule is remembered.</summary>
    private readonly Action<AgentSettings>? _saveSettings;

    /// <summary>Whether the settings are managed, in which case no rule is offered to remember.</summary>
    private readonly Func<bool> _managed;

    /// <summary>The standing offer for the row just turned, if it still applies.</summary>
    private RememberOffer? _offer;
    /// <summary>
    /// Whether the store holds the shown day locked; a locked day gets no gaps, meetings, selection
    /// bar or rebuild, and its rows are disabled.
    /// </summary>
    private bool _locked;

    /// <summary>Whether this day was rebuilt from the measurements rather than shown as approved.</summary>
    private bool _fromMeasurements;

    /// <summary>When the shown day was approved, so a change in another window reaches it.</summary>
    private DateTimeOffset? _approvedAt;

    /// <summary>The approval the rows were being shown for, so a concurrent reopen is noticed.</summary>
    private DateTimeOffset? _shownApproval;

    /// <summary>The open day the approving portion points forward to, on an approved day.</summary>
    private DateOnly? _nextOpen;

    /// <summary>The project currently highlighted — one at a time.</summary>
    private string? _highlight;

    /// <summary>Opens the window on a day; a missing action hides its button.</summary>
    public DayWindow(LocalStore store, Func<IReadOnlyList<Project>> projects,
        Func<AgentSettings> settings, Action beforeLoad, DateOnly day,
        Action? afterApprove = null, Action? openSettings = null,
        Action? openMeasurements = null, Action<DateOnly>? openPeriod = null,
        Action<AgentSettings>? saveSettings = null, Func<bool>? managed = null,
        Func<bool>? useCalendar = null)
    {
        // Must run first: every named element used below exists only after it.
        InitializeComponent();
        _useCalendar = useCalendar ?? (() => false);
        _saveSettings = saveSettings;
        _managed = managed ?? (() => false);
        _store = store;
        _projects = projects;
        _settings = settings;
        _beforeLoad = beforeLoad;
        _afterApprove = afterApprove;
        _openSettings = openSettings;
        _openMeasurements = openMeasurements;
        _openPeriod = openPeriod;
        // A missing action hides its button, so a click never reaches a null callback.
        if (openPeriod == null) PeriodButton.Visibility = Visibility.Collapsed;

        if (openSettings == null) SettingsButton.Visibility = Visibility.Collapsed;
        if (openMeasurements == null) MeasurementsButton.Visibility = Visibility.Collapsed;
        // A block with no project passes null, which clears the highlight.
        Timeline.Picked += block => ToggleHighlight(block.Project?.Number);
        KeyDown += (_, e) =>
        {
            // Enter only switches the current highlight off; with nothing highlighted it does
            // nothing.
            if (e.Key == Key.Enter && _highlight != null) ToggleHighlight(_highlight);
        };
        // Runs last, because loading reads every field assigned above.
        Load(day, fromMeasurements: false);
    }

    /// <summary>The day's rows, unfiltered.</summary>
    internal IReadOnlyList<DayRow> CurrentRows => _rows;

    /// <summary>The standing offer, while it stands.</summary>
    internal RememberOffer? CurrentOffer => _offer;
    internal IReadOnlyList<GapItem> CurrentGaps => _gaps;
    internal IReadOnlyList<MeetingItem> CurrentMeetings => _meetings;
    /// <summary>
    /// Redraw the table as it stands — called when something arrives that the
    /// draft was waiting on: a pattern just filed, a development just named.
    /// The table keeps whatever has been typed, as any other redraw does.
    /// </summary>
    internal void Reload() => Load(_day, _fromMeasurements, _shownApproval is null ? _rows : null);

    /// <summary>The week strip's days, as shown.</summary>
    internal IReadOnlyList<StripItem> CurrentStrip => _strip;

    /// <summary>The project highlighted, if any.</summary>
    internal string? Highlighted => _highlight;

    /// <summary>The open day to point forward to, on an approved day.</summary>
    internal DateOnly? NextOpenDay => _nextOpen;

    /// <summary>What the approving portion says, for the screen reader — the line itself, not a copy of it.</summary>
    internal string ApprovedLine => ApprovedText.Text + ApprovedDetail.Text;

    /// <summary>Redraw if the day was locked or unlocked somewhere else.</summary>
    internal void RefreshLock()
    {
        // Compares the lock the store holds now with the one the rows were drawn under; the reload
        // keeps no typed edits.
        if (_store.IsLocked(_day) != _locked)
            Load(_day, fromMeasurements: false);
    }

    /// <summary>Redraw if the day has been approved or reopened elsewhere — the log window may have done it since.</summary>
    internal void RefreshApproval()
    {
        // A different stamp, including one that became null on reopen, redraws the day; otherwise
        // only the strip, since other days may have changed.
        if (_store.ApprovedAt(_day) != _approvedAt)
            Load(_day, fromMeasurements: false);
        else
            ShowStrip();
    }

    /// <summary>Show another day — the log window decides which one and moves this one along.</summary>
    internal void ShowDay(DateOnly day) => Load(day, fromMeasurements: false);

    /// <summary>Redraw when projects arrive while the window is open and none were there.</summary>
    internal void RefreshProjects()
    {
        // Only a day loaded with no projects redraws here; once projects were present, later
        // changes to the list wait for the next load.
        if (_withoutProjects && _projects().Count > 0)
            Load(_day, fromMeasurements: false);
    }

    /// <summary>The rows the table is showing now — filtered, unlike the day's rows.</summary>
    internal IReadOnlyList<DayRow> ShownRows => (IReadOnlyList<DayRow>?)Rows.ItemsSource ?? [];

    /// <summary>
    /// Show the day's rows, or the filtered subset — the filter is a case-insensitive
    /// search, and an edit made through a filtered row reaches the whole table.
    /// </summary>
    private void ShowRows()
    {
        // Trimmed, so text of only spaces filters nothing.
        var text = SearchBox.Text.Trim();
        var filtering = text.Length > 0;
        var filtered = filtering ? _rows.Where(r => Matches(r)).ToList() : _rows;
        // Rows are compared by reference, so this switches off exactly the rows the filter hides.
        foreach (var row in _rows.Except(filtered))
            row.Selected = false; // a selection hidden by the filter does not come along
        Rows.ItemsSource = filtered;
        ShowSelection();
        RowCountText.Text = " · " + DayText.RowCount(_rows.Count);
        // The first case that holds wins: rows hidden by the filter, then open gaps, then measured
        // time with nothing booked, then an empty day.
        EmptyText.Text = _rows.Count > 0 ? Strings.DayEmptyFilter
            : _gaps.Count > 0 ? Strings.DayEmptyAllOpen
            : Timeline.Blocks.Count > 0 ? Strings.DayEmptyNothingBooked
            : Strings.DayEmpty;
        FilterNote.Text = filtering ? Strings.DayFilterNote(filtered.Count, _rows.Count) : "";
        // Keyed to the filtered count, so an unfiltered empty day shows the text too.
        EmptyText.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        FilterNote.Visibility = filtering ? Visibility.Visible : Visibility.Collapsed;
        // Uses the untrimmed text: typed spaces hide the hint even though nothing is filtered.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClearFilterButton.Visibility = filtering ? Visibility.Visible : Visibility.Collapsed;
        ClearFilterButton.IsEnabled = filtering;
    }

    /// <summary>
    /// Whether a row matches the filter — the project, the activity, what was
    /// said about it: a name finds every line written to that person.
    /// </summary>
    private bool Matches(DayRow row) =>
        Matches(row.Choice.Label) || Matches(row.Activity)
        || Matches(row.Description) || Matches(row.Reasons) || Matches(row.SourceText);

    /// <summary>Redraw the figures behind the budget cells — an entry was just booked, from the timeline.</summary>
    internal void RefreshBudgets() => ShowBudgets();
    /// <summary>
    /// Trims on every call; it is only reached while the trimmed text is non-empty.
    /// </summary>
    private bool Matches(string value) =>
        value.Contains(SearchBox.Text.Trim(), StringComparison.CurrentCultureIgnoreCase);

    private void OnFilterText(object? sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while the XAML is still loading, before the store is set; skipping
        // then avoids touching empty state.
        if (IsInitialized && _store != null) ShowRows();
    }

    private void OnClearFilter(object? sender, RoutedEventArgs e)
    {
        SearchBox.Text = "";
        ShowRows(); // restores the rows, and the empty state when that is what they say
    }

    /// <summary>The rows that are switched on.</summary>
    internal IReadOnlyList<DayRow> SelectedRows =>
        new List<DayRow>(_rows.Where(r => r.Selected));

    /// <summary>
    /// What the selection toolbar shows and lets through: how many rows are
    /// switched on, and whether what is switched on is actionable — a row with
    /// no project cannot be assigned an activity any more than it can be
    /// logged, so it is switched off here.
    /// </summary>
    private void ShowSelection()
    {
        var shown = ShownRows;
        var chosen = shown.Count(r => r.Selected);
        // Counts only shown rows: e.g. 2 of 5 shown selected gives the indeterminate state.
        SelectAllBox.IsChecked = chosen == 0 ? false
            : chosen == shown.Count ? true
            : null; // indeterminate, a tri-state header
        // A locked day never shows the bar, even with rows selected.
        SelectionBar.Visibility = chosen > 0 && !_locked
            ? Visibility.Visible : Visibility.Collapsed;
        var unassigned = shown.Count(r => r.Selected && !r.HasProject);
        SelectionText.Text = DayText.Selected(chosen, unassigned);
        // Needs at least one selected row with a project and a chosen activity; e.g. 3 selected, 3
        // unassigned leaves it disabled.
        BulkApplyButton.IsEnabled = chosen > unassigned && BulkActivity.SelectedItem is string;
    }

    /// <summary>Select or clear every shown row — what the header box does.</summary>
    private void OnSelectAll(object? sender, RoutedEventArgs e)
    {
        // If any shown row is off, all shown rows go on; only when all are on do they all go off.
        // Hidden rows are never touched.
        var select = ShownRows.Any(r => !r.Selected);
        foreach (var row in ShownRows)
            row.Selected = select;
        ShowSelection();
    }

    private void OnClearSelection(object? sender, RoutedEventArgs e)
    {
        // Clears every row, not just the shown ones.
        foreach (var row in _rows)
            row.Selected = false;
        ShowSelection();
    }

    /// <summary>
    /// Give the selected rows one activity. Only rows with a project take it:
    /// assigning an activity to nothing would only trip the export's mapping
    /// a minute later.
    /// </summary>
    private void OnBulkApply(object? sender, RoutedEventArgs e)
    {
        if (BulkActivity.SelectedItem is not string activity)
            return;
        var assigned = 0;
        foreach (var row in _rows.Where(r => r.Selected))
        {
            if (row.HasProject)
            {
                row.Activity = activity;
                assigned++;
            }
            // Rows without a project are deselected too, so the selection never lingers on rows
            // the activity skipped.
            row.Selected = false; // applied or not — the bar's work is done
        }
        ShowSelection();
        StatusText.Text = DayText.BulkDone(assigned, activity);
    }

    private void Load(DateOnly day, bool fromMeasurements)
        => Load(day, fromMeasurements, null);

    /// <summary>
    /// Rebuilding from the measurements keeps what the person did to the day:
    /// a project chosen in error, an activity that was right, a note written
    /// to the client — none of them saved until approval, and none of them
    /// alive in a freshly built row. A row changed since the draft was written
    /// is matched against the draft it changed from, which says what on it was
    /// theirs; a restructured day has no such row, and the measurements speak.
    /// </summary>
    private void Load(DateOnly day, bool fromMeasurements, IReadOnlyList<DayRow>? keep)
    {
        // Compared before _day is overwritten; reloading the same day keeps the highlight.
        if (day != _day)
            _highlight = null; // a project highlighted on one day is not highlighted on the next
        _day = day;
        _fromMeasurements = fromMeasurements;
        // Runs before projects and settings are read, so whatever it refreshes is seen by this
        // load.
        _beforeLoad();
        var projects = _projects();
        _withoutProjects = projects.Count == 0;
        var choices = new List<ProjectChoice> { ProjectChoice.Unassigned };
        choices.AddRange(projects.Select(ProjectChoice.For));

        var settings = _settings();
        var matcher = new ProjectMatcher(settings.Pattern(), projects);
        var options = settings.DayOptions(matcher, null, _store);
        var segments = DaySegments();
        var assigned = DayBuilder.Assign(segments, matcher, options).ToList();
        // Must come before the rows: it replaces the palette whose For method each new row takes
        // as its colour source.
        ShowTimeline(assigned);
        _approvedAt = _store.ApprovedAt(day);
        // A rebuild ignores the approval, so an approved day shows as a fresh draft built from the
        // measurements.
        _shownApproval = fromMeasurements ? null : _approvedAt;
        _locked = _store.IsLocked(day);
        _rows = _shownApproval is null ? DraftRows(choices, projects, segments)
            : ApprovedRows(choices);
        // Kept edits are applied only to draft rows; an approved day shows exactly what was
        // stored.
        if (keep != null && _shownApproval is null)
            Keep(keep, choices);
        // An approved day gets no current orders; ApplyOrder also returns early for it.
        _orders = _shownApproval is null ? _store.ExtraWorkOrders() : [];
        foreach (var row in _rows)
            ApplyOrder(row, _orders);
        foreach (var row in _rows)
        {
            // Handlers attach to the new rows only; the previous rows are dropped with their
            // handlers.
            row.PropertyChanged += (_, e) =>
            {
                // A selection change redraws only the selection bar, not the totals or budgets.
                if (e.PropertyName == nameof(DayRow.Selected)) { ShowSelection(); return; }
                if (e.PropertyName is nameof(DayRow.Choice) or nameof(DayRow.Activity))
                    ApplyOrder(row, _orders);
                ShowTotal();
                if (e.PropertyName is nameof(DayRow.Choice) or nameof(DayRow.Duration) or nameof(DayRow.Extra))
                    ShowBudgets();
                if (e.PropertyName == nameof(DayRow.Choice))
                    ApplyHighlight();
            };
        }

        // Claude sessions give their own gaps, merged with the measured ones and ordered by start
        // time; approved and locked days get none.
        _gaps = _shownApproval is not null || _locked ? [] : [.. DayGaps.Find(assigned, options.Internal)
            .Concat(settings.CountClaude
                ? DayGaps.Find(DayBuilder.AssignClaude(AgentSettings.ClaudeOn(_store, day), matcher, options), options.Internal)
                : [])
            .OrderBy(g => g.Start)
            .Select(g => new GapItem(g, options.Internal, choices))];
        // Meetings are offered only on an open draft, and only when the calendar is switched on.
        _meetings = _shownApproval is null && !_locked && _useCalendar()
            ? (CalendarRefresh.For(_store, day, segments, matcher).Select(m => new MeetingItem(m, choices)).ToList())
            : [];
        BulkActivity.ItemsSource = settings.Activities();
        // Preselects the first activity; with no activities nothing is selected and bulk apply
        // stays disabled.
        BulkActivity.SelectedIndex = BulkActivity.Items.Count > 0 ? 0 : -1;
        ShowGaps();
        ShowMeetings();
        ShowRows();
        ShowBudgets();
        ShowStrip();
        DateText.Text = day.ToString(day.Year == DateTime.Today.Year
            ? Strings.FormatWeekdayDayMonthLong : Strings.FormatDayLong, System.Globalization.CultureInfo.CurrentCulture);
        // No stepping to today's tomorrow: Next works only while the shown day is before today.
        NextButton.IsEnabled = day < DateOnly.FromDateTime(DateTime.Today);
        // && binds tighter than ||: hidden when locked, or when a draft has nothing measured; an
        // approved day keeps Rebuild even without blocks.
        RebuildButton.Visibility = _locked || Timeline.Blocks.Count == 0 && _shownApproval is null
            ? Visibility.Collapsed : Visibility.Visible;
        Rows.IsEnabled = SelectAllBox.IsEnabled = !_locked;
        ShowSelection();
        // The first case that holds sets the status: locked, then approved, then no projects, then
        // an empty day, then draft.
        StatusText.Text = _locked ? Strings.DayStatusLocked
            : _shownApproval is {} stamp ? Strings.DayStatusApproved(
                stamp.ToString(Strings.FormatDayMonth, System.Globalization.CultureInfo.CurrentCulture),
                stamp.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture))
            : projects.Count == 0 ? Strings.DayStatusNoProjects
            : _rows.Count == 0 && _gaps.Count == 0 ? ""
                : Strings.DayStatusDraft;
        // Only an approved or locked day points to a next open day.
        _nextOpen = _shownApproval is not null || _locked
            ? WeekStrip.NextOpen(_store, projects, settings, day, DateOnly.FromDateTime(DateTime.Today))
            : null;
        ShowTotal();
        ApplyHighlight();
        // Suggestions depend on today, not on the shown day, so they come last and show the same
        // on every day.
        ShowSuggestions();
    }

    /// <summary>The drafts above the rows, as shown.</summary>
    internal IReadOnlyList<MailSuggestionDraft> CurrentSuggestions => _suggestions;

    /// <summary>Redraw the drafts — something changed elsewhere, such as a reply sent from another window.</summary>
    public void RefreshSuggestions() => ShowSuggestions();

    private void ShowSuggestions()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var settings = _settings();
        var budget = _store.BudgetProjects();
        // Reads open suggestions for today, whichever day is shown.
        _suggestions = _store.OpenSuggestions(today)
            .Select(s => MailSuggestionDraft.For(s, _projects(), budget, settings.Activities(),
                settings.ExtraWorkByEmployee))
            .ToList();
        Suggestions.ItemsSource = _suggestions;
        Suggestions.Visibility = _suggestions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSuggestionAccept(object? sender, RoutedEventArgs e)
    {
        // A suggestion that fails to accept leaves the view untouched.
        if (sender is not FrameworkElement { DataContext: MailSuggestionDraft draft } || !draft.Accept(_store, DateTimeOffset.Now))
            return;
        SuggestionHandled(draft.DoneText);
        // Accepting may add an extra-work order, so the orders are reread and applied to every row
        // before the budgets redraw.
        _orders = _shownApproval is not null ? [] : _store.ExtraWorkOrders();
        foreach (var row in _rows)
            ApplyOrder(row, _orders);
        ShowBudgets();
        // Accepting writes to the store, so the same follow-up as an approval runs.
        _afterApprove?.Invoke();
    }

    private void OnSuggestionFixedPrice(object? sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: MailSuggestionDraft draft })
            return;
        draft.Decline(_store, DateTimeOffset.Now);
        // An empty text hides the confirmation line.
        SuggestionHandled("");
    }

    private void OnSuggestionLater(object? sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: MailSuggestionDraft draft })
            return;
        draft.Later(_store, DateOnly.FromDateTime(DateTime.Today));
        SuggestionHandled("");
    }

    private void SuggestionHandled(string text)
    {
        SuggestionDone.Text = text;
        SuggestionDone.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowSuggestions();
    }

    private void ApplyOrder(DayRow row, IReadOnlyList<ExtraWorkScope> orders)
    {
        // An approved day is history: the order it was logged under shows, not
        // what the criteria say now.
        if (_shownApproval is not null)
            return;
        // A row without a project gets no order.
        row.ApplyOrder(row.Choice.Project is { } project
            ? ExtraWorkScopes.For(orders, project.Number, row.Activity, _day) : null);
    }

    private void Keep(IReadOnlyList<DayRow> before, List<ProjectChoice> choices)
    {
        foreach (var row in _rows)
        {
            // Only rows the person edited are carried over, matched on the project and activity of
            // the draft; the first match wins.
            var draft = before.FirstOrDefault(b => b.DraftKey == row.DraftKey && b.Edited);
            if (draft == null)
                continue;
            // An unassigned draft compares as "", so choosing a project on it counts as a change.
            if ((draft.Choice.Project?.Number ?? "") != row.DraftKey.Project)
                row.Choice = ChoiceFor(choices, draft.Choice.Project);
            if (draft.Activity != row.DraftKey.Activity)
                row.Activity = draft.Activity;
            if (draft.Description != draft.DraftDescription)
                row.Description = draft.Description;
            // A changed duration is kept only while the draft's own figure is unchanged.
            if (draft.Minutes != draft.DraftMinutes && draft.DraftMinutes == row.DraftMinutes)
                row.Duration = DayRow.Format(draft.Minutes);
            if (draft.ExtraByHand)
                row.Extra = draft.Extra;
            // The development-hours decision is always copied from an edited match, whatever its
            // value.
            row.WbsoDecision = draft.WbsoDecision;
        }
    }

    private void OnWbsoYes(object? sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DayRow row })
            row.WbsoDecision = true;
    }

    private void OnWbsoNo(object? sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DayRow row })
            row.WbsoDecision = false;
    }

    private void ShowTimeline(IReadOnlyList<AssignedSegment> assigned)
    {
        // Colours come from this day's assignments, so the same project can take a different
        // colour on another day.
        _palette = new DayPalette(assigned);
        var blocks = _palette.Blocks(assigned);
        Timeline.Show(blocks, _day);
        // Rounded to whole minutes: e.g. 59.6 measured minutes show as 60.
        var measuredMinutes = (int)Math.Round(assigned.Sum(a => a.Segment.Duration.TotalMinutes));
        var cultureInfo = System.Globalization.CultureInfo.CurrentCulture;
        MeasuredLabel.Text = blocks.Count == 0
            ? Strings.DayTileMeasuredNone
            : Strings.DayTileMeasured(blocks[0].Start.ToString("HH:mm", cultureInfo), blocks[blocks.Count - 1].End.ToString("HH:mm", cultureInfo));
        MeasuredTile.Text = blocks.Count == 0 ? "—" : DayRow.Format(measuredMinutes);
        MeasuredText.Text = (blocks.Count == 0 ? Strings.NothingMeasured : Strings.DayTimelineHint)
            + RulesNote(_settings()) + ClaudeNote();
        MeasuredText.ToolTip = MeasuredText.Text;
    }

    /// <summary>How many minutes of Claude sessions the day holds — shown next to the measured time.</summary>
    private string ClaudeNote()
    {
        if (!_settings().CountClaude)
            return "";
        // The union counts overlapping sessions once: e.g. 10:00–11:00 and 10:30–11:30 give 90
        // minutes.
        var minutes = (int)Math.Round(DayBuilder.Union(AgentSettings.ClaudeOn(_store, _day)).TotalMinutes);
        return minutes == 0 ? "" : "  ·  " + Strings.DayClaudeNote(DayRow.Format(minutes));
    }
    /// <summary>The timeline's blocks, outside-hours ones included — for the highlight and its checks.</summary>
    internal IReadOnlyList<TimeBlock> TimelineBlocks => Timeline.Blocks;
    /// <summary>The day's segments, from midnight to midnight.</summary>
    private IReadOnlyList<Segment> DaySegments()
    {
        // Local midnight to local midnight; on a daylight-saving change the span is 23 or 25
        // hours.
        var start = new DateTimeOffset(_day.ToDateTime(TimeOnly.MinValue));
        var end = new DateTimeOffset(_day.AddDays(1).ToDateTime(TimeOnly.MinValue));
        return DayBuilder.Within(_store.Between(start, end), start, end);
    }

    /// <summary>The rules the day is carrying, so none of them is a surprise in the numbers.</summary>
    private static string RulesNote(AgentSettings settings)
    {
        var parts = new List<string>();
        // Each rule is listed only when its setting is above zero; zero means switched off.
        if (settings.OffScreenPercent > 0)
            parts.Add(Strings.DayRuleSurcharge(settings.OffScreenPercent));
        if (settings.DayCapHours > 0)
            parts.Add(Strings.DayRuleCap(settings.DayCapHours.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)));
        if (settings.DailyEntryMinutes > 0)
            parts.Add(Strings.DayRuleDaily(DayRow.Format(settings.DailyEntryMinutes)));
        return parts.Count == 0 ? "" : "  ·  " + Strings.DayRules(string.Join(", ", parts));
    }
}
