using Agent.Core;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Agent.Windows;

/// Live view: the agent's state right now, today's segments, and where today's time goes
/// per project. The lists and the graph are drawn from what has been collected.
public partial class MeasurementsWindow : Window
{
    /// Backing for the status card and the once-a-second timer.
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private const int ListEveryTicks = 5;

    private readonly LocalStore _store;
    private readonly Func<IReadOnlyList<Project>> _projects;
    private readonly Func<AgentSettings> _settings;
    private readonly Action _beforeLoad;
    private readonly Func<LiveState> _live;
    private readonly Action _togglePause;
    private readonly Action<IReadOnlyCollection<DateTimeOffset>> _delete;
    private List<AssignedSegment> _assigned = [];
    private List<AssignedSegment> _claude = [];
    /// The segment list before the filter, kept here so filtering does not run the agent's work over again.
    private List<(SegmentRow Row, string Project)> _rows = [];
    private int _ticks;
    /// True while the filter boxes are being filled, so handlers do not recurse.
    private bool _fillingFilters;

    /// The width of a full bar, so every project relates to the largest one.
    private const double FullBar = 70;
    private static string NoProject => Strings.Unassigned;
    private static string AllProjects => Strings.AllProjects;
    /// The app filter's entry for "all", so it cannot collide with a real app name.
    private static string AllApps => Strings.MeasureAllApps;
    /// Paused means collecting has stopped, said in orange.
    private static readonly Brush PausedBrush = Frozen("#E9B44C");

    internal MeasurementsWindow(
        LocalStore store,
        Func<IReadOnlyList<Project>> projects,
        Func<AgentSettings> settings,
        Action beforeLoad,
        Func<LiveState> live,
        Action togglePause,
        Action<IReadOnlyCollection<DateTimeOffset>> delete)
    {
        // This must run before Refresh, because Refresh writes to the named elements the XAML
        // creates.
        InitializeComponent();
        _store = store;
        _projects = projects;
        _settings = settings;
        _beforeLoad = beforeLoad;
        _live = live;
        _togglePause = togglePause;
        _delete = delete;
        _timer.Tick += (_, _) => Refresh();
        // Stopping the timer on close keeps Refresh from running against a window that is gone.
        Closed += (_, _) => _timer.Stop();
        // The window shows filled content before the first tick fires. This call uses up tick 0.
        Refresh();
        _timer.Start();
    }

    /// Raised after segments were assigned or deleted.
    internal event Action? Changed;

    /// What the list currently holds, for the tests to read.
    internal IReadOnlyList<SegmentRow> CurrentSegments =>
        (IReadOnlyList<SegmentRow>?)SegmentsGrid.ItemsSource ?? [];

    /// What the timeline was last filled with, for the tests to read.
    internal IReadOnlyList<TimeBlock> TimelineBlocks => Timeline.Blocks;

    /// What the totals were last filled with, for the tests to read.
    internal IReadOnlyList<TotalRow> CurrentTotals =>
        (IReadOnlyList<TotalRow>?)TotalsGrid.ItemsSource ?? [];

    /// Refreshes the status on every tick, and the lists and the day's graph every few seconds.
    internal void Refresh()
    {
        // _ticks starts at 0, so the first call, from the constructor, fills the lists. After that
        // they are refilled on ticks 5, 10, 15 and so on, about every five seconds, while the
        // status updates every second.
        if (_ticks++ % ListEveryTicks == 0)
        {
            ShowLists();
        }
        ShowStatus();
    }

    /// Assigns the selected segments to a project and refreshes the day's time.
    internal void AssignSelected(string? projectNumber)
    {
        _store.SetProject(SelectedKeys(), projectNumber);
        ShowLists();
        Changed?.Invoke();
    }

    /// Deletes the selected segments and refreshes what is left.
    internal void DeleteSelected()
    {
        _delete(SelectedKeys());
        ShowLists();
        ShowStatus();
        Changed?.Invoke();
    }

    /// <summary>
    /// A segment's start time is its key for deleting and assigning.
    /// </summary>
    private List<DateTimeOffset> SelectedKeys() =>
        [.. SegmentsGrid.SelectedItems.Cast<SegmentRow>().Select(r => r.Key)];

    /// <summary>
    /// The three actions are enabled together, and only while at least one row is selected.
    /// </summary>
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        DevButton.IsEnabled = AssignButton.IsEnabled = DeleteButton.IsEnabled = SegmentsGrid.SelectedItems.Count > 0;

    private void OnAssign(object sender, RoutedEventArgs e)
    {
        var picker = new ProjectPickWindow(SegmentsGrid.SelectedItems.Count, _projects()) { Owner = this };
        // ShowDialog returns true only when the user confirmed a project. Cancel or close assigns
        // nothing.
        if (picker.ShowDialog() == true)
        {
            AssignSelected(picker.ProjectNumber);
        }
    }

    /// Assigns the selection to the project a development rule names; with more than one in
    /// play the user picks.
    private void OnDevelopment(object sender, RoutedEventArgs e)
    {
        var settings = _settings();
        var targets = DevelopmentActions.Targets(settings, new ProjectMatcher(settings.Pattern(), _projects()));
        // Without any development rule there is nothing to assign, so the user is told and the
        // selection stays as it is.
        if (targets.Count == 0)
        {
            MessageBox.Show(this, Strings.DayDevNoRules, Strings.DayDevThis, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (targets.Count == 1)
        {
            AssignSelected(targets[0].Project.Number);
            return;
        }
        // With several targets, each menu item assigns to its own rule's project when clicked.
        var menu = new ContextMenu { PlacementTarget = DevButton, Placement = PlacementMode.Bottom };
        foreach (var target in targets)
        {
            var item = new MenuItem { Header = target.Rule.Name };
            item.Click += (_, _) => AssignSelected(target.Project.Number);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// Deletes the selection, after asking once.
    private void OnDelete(object sender, RoutedEventArgs e)
    {
        var count = SegmentsGrid.SelectedItems.Count;
        var noun = count == 1 ? Strings.MeasureDeleteOne : Strings.MeasureDeleteMany(count);
        // No is the default button, so pressing Enter does not delete.
        if (MessageBox.Show(this, $"{noun} {Strings.MeasureDeleteWarning}",
                Strings.Delete, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
        {
            DeleteSelected();
        }
    }

    /// Fills the day's hours per project and app and below that, every segment of the day.
    private void ShowLists()
    {
        // This runs before the store is read on every list refresh.
        _beforeLoad();
        // Today, from midnight to midnight.
        var today = DateTime.Today;
        // The offsets come from the local midnight, so "today" follows the machine's time zone.
        var from = new DateTimeOffset(today);
        var to = new DateTimeOffset(today.AddDays(1));
        var settings = _settings();
        var projects = new ProjectMatcher(settings.Pattern(), _projects());
        var segments = _store.Between(from, to);
        var options = settings.DayOptions(projects, store: _store);
        _assigned = [.. DayBuilder.Assign(segments, projects, options)];
        _claude = settings.CountClaude
            ? [.. DayBuilder.AssignClaude(_store.ClaudeBetween(from, to), projects, options)]
            : [];
        // The timeline draws the day's blocks, each in its project's colour.
        var palette = new DayPalette(_assigned);
        var blocks = palette.Blocks(_assigned);
        Timeline.Show(blocks, DateOnly.FromDateTime(today));
        // Today's span runs from the first block to the last.
        var span = blocks.Count == 0 ? ""
            : Strings.MeasureSpan(blocks[0].Start.ToString("HH:mm", CultureInfo.CurrentCulture),
                blocks[^1].End.ToString("HH:mm", CultureInfo.CurrentCulture));
        // For claude segments, a null from Within falls back to the whole segment. The same
        // fallback is used for every duration and time in this method.
        var claudeSeconds = DayBuilder.Union(_claude.Select(a => a.Segment.Within(from, to) ?? a.Segment)).TotalSeconds;
        SpanText.Text = span + (claudeSeconds > 0 ? (blocks.Count == 0 ? "" : "  ·  ") + Strings.MeasureClaudeBeside(Hours(claudeSeconds)) : "");
        var claudeShares = DayBuilder.Shared(_claude.Select(
            a => (Label(a.Project), a.Segment.Within(from, to) ?? a.Segment)));
        var rows = _assigned.GroupBy(a => (Project: Label(a.Project), a.Segment.App)).Select(g => (
                        g.Key.Project, g.Key.App, Color: palette.For(g.First().Project),
                        Seconds: DayBuilder.Union(g.Select(a => a.Segment.Within(from, to) ?? a.Segment)).TotalSeconds))
                     .Concat(_claude.GroupBy(a => Label(a.Project)).Select(g => (
                        Project: g.Key, g.First().Segment.App, Color: palette.For(g.First().Project),
                        Seconds: claudeShares[g.Key].TotalSeconds)))
                     .OrderByDescending(t => t.Seconds)
                     .ToList();
        // The day's total sums only _assigned segments. Claude rows appear in the totals list but
        // add nothing to this figure.
        var seconds = _assigned.Sum(a => (a.Segment.Within(from, to) ?? a.Segment).Duration.TotalSeconds);
        // The rows are sorted in descending order, so rows[0] is the largest. The value 1 only
        // covers an empty list.
        var largest = rows.Count == 0 ? 1 : rows[0].Seconds;
        var totals = rows.Select(t => new TotalRow(
            t.Color, t.Project, t.App,
            Math.Max(Math.Round(FullBar * t.Seconds / largest), 2),
            Hours(t.Seconds))).ToList();
        // The total goes last, in no project's colour.
        if (totals.Count > 0)
        {
            // The total row is added only when at least one project row exists. An empty day shows
            // no totals.
            totals.Add(new TotalRow(DayPalette.None, Strings.Total, "", 0, Hours(seconds)));
        }
        // The rows are listed newest first. The bare project label is kept beside each row,
        // because the filter matches on it and the shown text may carry a manual, internal,
        // learned or assumed wording.
        _rows = [.. _assigned.Concat(_claude)
            .OrderByDescending(a => a.Segment.Start)
            .Select(a => (
                Row: new SegmentRow(
                    palette.For(a.Project),
                    a.Segment.Start,
                    (a.Segment.Within(from, to) ?? a.Segment).Start.ToString("HH:mm"),
                    (a.Segment.Within(from, to) ?? a.Segment).End.ToString("HH:mm"),
                    a.Manual ? Strings.MeasureManual(Label(a.Project))
                        : a.Project is null ? ""
                        : a.Internal ? Strings.MeasureInternal(Label(a.Project))
                        : a.Learned is not null ? Strings.MeasureLearned(Label(a.Project))
                        : a.Source is null ? Strings.MeasureAssumed(Label(a.Project))
                        : Label(a.Project),
                    a.Segment.App, Describe(a.Segment.Title, a.Segment.Document),
                    Minutes((a.Segment.Within(from, to) ?? a.Segment).Duration)),
                Project: Label(a.Project)))];
        // Swapping in an equal ItemsSource makes WPF rebuild the list and close an open tooltip,
        // so it only happens when something changed.
        if (!CurrentTotals.SequenceEqual(totals))
        {
            TotalsGrid.ItemsSource = totals;
        }
        ShowFilterChoices();
        ShowSegments();
        TotalTile.Text = Hours(seconds);
        // Independent claude sessions never count towards the day's top project.
        var top = rows.Where(t => t.App != ClaudeTranscript.App).GroupBy(t => t.Project)
            .Select(g => (Name: g.Key, Seconds: g.Sum(t => t.Seconds)))
            .OrderByDescending(g => g.Seconds).FirstOrDefault();
        // When there are no rows, top is the default tuple and its Name is null, so the tile shows
        // a dash.
        TopTile.Text = top.Name is null ? "—" : top.Name + "  (" + Hours(top.Seconds) + ")";
        // This counts only _assigned segments. Claude segments are listed but not counted here.
        SegmentsTile.Text = _assigned.Count.ToString();
    }

    /// Fills the boxes above the segment list with the values that occur, once per list,
    /// so the narrowing only offers what is there.
    private void ShowFilterChoices()
    {
        // Replacing ItemsSource or SelectedItem raises SelectionChanged. The flag makes
        // OnFilterChoice ignore those events, and ShowLists calls ShowSegments once afterwards.
        _fillingFilters = true;
        Fill(ProjectFilter, AllProjects, _rows.Select(r => r.Project));
        Fill(AppFilter, AllApps, _rows.Select(r => r.Row.App));
        _fillingFilters = false;
    }

    private static void Fill(ComboBox box, string all, IEnumerable<string> values)
    {
        var choices = new List<string> { all };
        choices.AddRange(values.Distinct().OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase));
        // When the choices have not changed, the box is left alone, so its selection and any open
        // drop-down stay as they are.
        if (box.ItemsSource is IEnumerable<string> current && current.SequenceEqual(choices))
        {
            return;
        }
        var chosen = box.SelectedItem as string;
        box.ItemsSource = choices;
        // The previous choice is kept if it still occurs. Otherwise the box falls back to the
        // "all" entry.
        box.SelectedItem = chosen is not null && choices.Contains(chosen) ? chosen : all;
    }

    /// The segment list, narrowed by the project, the app and the text boxes.
    private void ShowSegments()
    {
        // Index 0 is always the "all" entry, so only an index above 0 narrows the list.
        var project = ProjectFilter.SelectedIndex > 0 ? (string?)ProjectFilter.SelectedItem : null;
        var app = AppFilter.SelectedIndex > 0 ? (string?)AppFilter.SelectedItem : null;
        var text = SearchBox.Text.Trim();
        var filtered = project is not null || app is not null || text.Length > 0;
        // A null value never matches the text.
        bool Contains(string? value) => value?.Contains(text, StringComparison.CurrentCultureIgnoreCase) == true;
        var rows = _rows.Where(r =>
                (project is null || r.Project == project)
                && (app is null || r.Row.App == app)
                && (text.Length == 0 || Contains(r.Row.Source) || Contains(r.Project) || Contains(r.Row.App)))
            .Select(r => r.Row).ToList();
        // The timer refills the list every few seconds and would close a tooltip over it.
        if (!CurrentSegments.SequenceEqual(rows))
        {
            SegmentsGrid.ItemsSource = rows;
        }
        // The wording depends on whether the day has no segments or the filter hid them all. It is
        // shown only when the filtered list is empty.
        EmptyText.Text = _rows.Count == 0 ? Strings.MeasureEmptyToday : Strings.MeasureEmptyFilter;
        EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SegmentsTitle.Text = filtered ? Strings.MeasureSegmentsFiltered(rows.Count, _rows.Count) : Strings.MeasureSegmentsTitle;
        // The hint checks the untrimmed text, so typing only spaces still hides it.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        ClearFilterButton.IsEnabled = filtered;
    }

    private void OnFilterChoice(object sender, SelectionChangedEventArgs e) { if (!_fillingFilters) ShowSegments(); }

    private void OnFilterText(object sender, TextChangedEventArgs e) { if (!_fillingFilters) ShowSegments(); }

    private void OnClearFilter(object sender, RoutedEventArgs e)
    {
        _fillingFilters = true;
        // Both index changes and the text change would each refilter the list. With the guard set,
        // they result in a single ShowSegments call below.
        ProjectFilter.SelectedIndex = AppFilter.SelectedIndex = 0;
        SearchBox.Text = "";
        _fillingFilters = false;
        ShowSegments();
    }

    private void ShowStatus()
    {
        var live = _live();
        PauseButton.Content = live.Paused ? Strings.MenuResume : Strings.MenuPause;
        PauseButton.IsEnabled = live.Licensed;
        var muted = (Brush)FindResource("MutedBrush");
        var sample = live.Sample;
        // Dot and headline say the agent's state, not the user's.
        if (!live.Licensed)
        {
            // This falls back to the generic wording when the agent supplies no text of its own.
            Show(muted, live.NotMeasuringText.Length > 0 ? live.NotMeasuringText : Strings.MeasureNotLicensed, muted);
        }
        else if (live.Paused)
        {
            Show(PausedBrush, Strings.MeasurePaused, PausedBrush);
        }
        else if (live.Current is not null && sample?.App is not null)
        {
            var (project, internalLabel) = ProjectNow(live.Current);
            var named = project is null ? Strings.MeasureNoProject
                       : internalLabel is not null ? internalLabel(Label(project))
                       : Label(project);
            Show((Brush)FindResource("AccentBrush"), $"{live.Current.App}  ·  {named}", (Brush)FindResource("TextBrush"));
        }
        else
        {
            // The wording depends on whether this window has focus.
            Show(muted, IsActive ? Strings.MeasureNotCountingFront : Strings.MeasureNotCounting, muted);
        }
        var facts = new List<string>
        {
            Strings.MeasureForeground(sample?.App ?? "–"),
            Strings.MeasureIdle((int)(sample?.IdleFor.TotalSeconds ?? 0))
        };
        var describe = Describe(sample?.Title, sample?.Document);
        if (describe.Length > 0)
        {
            facts.Add(describe);
        }
        SubText.Text = string.Join("    ·    ", facts);
        // The timer reads zero while paused or unlicensed, even if a segment is running.
        var duration = live.Paused || !live.Licensed ? TimeSpan.Zero : live.Current?.Duration ?? TimeSpan.Zero;
        // Hours too, so a long-running segment reads as hours, minutes and seconds.
        TimerText.Text = $"{(int)duration.TotalHours}:{duration.Minutes:00}:{duration.Seconds:00}";
        TimerText.Foreground = duration > TimeSpan.Zero ? (Brush)FindResource("TextBrush") : muted;
    }

    /// The dot, the headline and its colour say the same things.
    private void Show(Brush dot, string text, Brush foreground)
    {
        Dot.Fill = dot;
        MainText.Text = text;
        MainText.Foreground = foreground;
    }

    /// The project the current segment counts for, and how to label it: a match on the segment
    /// itself, else what today's list assigned it, else the day's internal project.
    private (Project? Project, Func<object, string>? Internal) ProjectNow(Segment current)
    {
        var projects = new ProjectMatcher(_settings().Pattern(), _projects());
        // The title is matched first, and the document only when the title gives no match.
        var known = projects.Match(current.Title) ?? projects.Match(current.Document);
        if (known is not null)
        {
            return (known, null);
        }
        // What this very segment already counts for, read from today's list.
        var assigned = _assigned.LastOrDefault(a => a.Segment.Start == current.Start);
        if (assigned?.Project is null)
        {
            // The store is passed as null here, unlike in ShowLists.
            var development = _settings().DayOptions(projects, store: null).Internal;
            return (development, Strings.MeasureInternal);
        }
        // Here internal is checked before manual. The list rows check manual first.
        return (assigned.Project, assigned.Internal ? Strings.MeasureInternal : assigned.Manual ? Strings.MeasureManual
                                : assigned.Learned is not null ? Strings.MeasureLearned
                                : Strings.MeasureAssumed);
    }

    private void OnPause(object sender, RoutedEventArgs e)
    {
        _togglePause();
        // The status is updated immediately rather than on the next tick.
        ShowStatus();
    }

    private static string Label(Project? project) =>
        project is null ? NoProject : project.Name.Length == 0 ? project.Number : $"{project.Number}  {project.Name}";

    /// The window title and the detail line, only what is known.
    private static string Describe(string? title, string? document) =>
        string.Join("    ·    ", new[] { title, document }
            .Where(t => !string.IsNullOrWhiteSpace(t)));

    /// Hours and minutes like "3:08" from seconds, rounded to the minute.
    private static string Hours(double seconds)
    {
        // For example, 11280 s is 188 minutes, which shows as "3:08". 89 s rounds to 1 minute and
        // shows as "0:01".
        var minutes = (int)Math.Round(seconds / 60);
        return $"{minutes / 60}:{minutes % 60:00}";
    }

    /// <summary>
    /// Minutes are not wrapped into hours. For example, 75 s shows as "1:15" and 3725 s as "62:05".
    /// </summary>
    private static string Minutes(TimeSpan duration) => $"{(int)duration.TotalMinutes}:{duration.Seconds:00}";

    private static Brush Frozen(string color)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        // A frozen brush can be shared by the static field across instances and threads.
        brush.Freeze();
        return brush;
    }
}
