using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Agent.Core;

namespace Agent.Windows;

public partial class DayWindow
{
    private List<DayRow> _rows = [];
    private List<MailSuggestionDraft> _suggestions = [];
    private List<GapItem> _gaps = [];
    private List<MeetingItem> _meetings = [];
    private DayPalette _palette = new(Array.Empty<AssignedSegment>());
    private IReadOnlyList<ExtraWorkScope> _orders = Array.Empty<ExtraWorkScope>();
    private List<StripItem> _strip = [];

    /// <summary>
    /// The draft's rows, built from the day's measurements, each remembering
    /// the draft it came from.
    /// </summary>
    private List<DayRow> DraftRows(List<ProjectChoice> choices, IReadOnlyList<Project> projects,
        IReadOnlyList<Segment> segments)
    {
        var settings = _settings();
        var activities = settings.Activities();
        var matcher = new ProjectMatcher(settings.Pattern(), projects);
        var options = settings.DayOptions(matcher, _day, _store);
        // Drafts without a project become no row; their time shows as a gap instead. Descriptions
        // are filled only when suggestions are on or the draft is fixed.
        return DayBuilder.Build(segments, matcher, options).Where(d => d.Project is not null).Select(draft => new DayRow(choices, ChoiceFor(choices, draft.Project), activities,
                draft.Activity, draft.Minutes,
                description: settings.SuggestDescriptions || draft.Fixed ? draft.Description : "",
                reasons: draft.Fixed ? Strings.ReasonFixed
                    : Reasons(draft.Project == options.Internal ? Strings.ReasonInternal : Strings.ReasonFound, draft.Reasons),
                extra: false)
            {
                ColorFor = _palette.For,
                SourceText = DayText.Source(draft),
                // The moments the row adds up.
                Starts = draft.Starts,
                Development = draft.Development?.Name ?? "",
                TestedWith = draft.Development is null ? "" : string.Join(", ", draft.TestedWith),
                PossibleTest = draft.PossibleTest,
                PossibleTestTip = draft.PossibleTest ? Strings.DayPossibleTestTip(draft.Project!.Number) : "",
                BackTo = draft.Development is null ? null : draft.TestedWith.FirstOrDefault(),
                Wbso = draft.Wbso ?? "",
                WbsoMinutes = draft.WbsoMinutes,
                WbsoDoubtMinutes = draft.WbsoDoubtMinutes,
                WbsoDeadlineNote = draft.Wbso is null ? ""
                    : Strings.DayWbsoDeadline(WbsoDeadline.Deadline(_day).ToString(
                        Strings.FormatWeekdayDayMonth, System.Globalization.CultureInfo.CurrentCulture)),
                DraftKey = (draft.Project.Number, draft.Activity),
                DraftMinutes = draft.Minutes,
                DraftDescription = settings.SuggestDescriptions || draft.Fixed ? draft.Description : "",
            }).ToList();
    }

    private static string Reasons(Func<object, string> label, IEnumerable<string> reasons) =>
        label(string.Join("  ·  ", reasons));

    /// <summary>
    /// The choice for a project, reusing the row's list entry — a matcher may
    /// hand back a different instance for the same project, and the combo
    /// box needs its SelectedItem to be in its own list. A project the list
    /// lacks is added to it.
    /// </summary>
    private static ProjectChoice ChoiceFor(List<ProjectChoice> choices, Project? project)
    {
        if (project is null)
            return ProjectChoice.Unassigned;
        // Same instance first, then the same number ignoring case.
        var found = choices.FirstOrDefault(c => c.Project == project)
            ?? choices.FirstOrDefault(c => string.Equals(c.Project?.Number, project.Number, StringComparison.OrdinalIgnoreCase));
        // Adds to the shared list, which every row's combo box uses as its items.
        if (found is null)
            choices.Add(found = ProjectChoice.For(project));
        return found;
    }

    private List<DayRow> ApprovedRows(List<ProjectChoice> choices)
    {
        var settings = _settings();
        var activities = settings.Activities();
        var rows = new List<DayRow>();
        foreach (var entry in _store.Approved(_day, _day))
        {
            // A stored project no longer in the list is rebuilt from the entry's own number and
            // name, so the row still shows what was approved.
            var choice = choices
                .FirstOrDefault(c => string.Equals(c.Project?.Number, entry.ProjectNumber, StringComparison.OrdinalIgnoreCase))
                ?? ProjectChoice.For(new Project(entry.ProjectNumber, entry.ProjectName));
            if (!choices.Contains(choice))
                choices.Add(choice);
            // Extra is the stored figure, not a comparison against the clock at
            // read time: an entry whose budget has since been set must still
            // show its extra minutes.
            rows.Add(new DayRow(choices, choice, activities, entry.Activity,
                entry.Minutes, entry.Description, reasons: "", extra: entry.Extra)
            {
                ColorFor = _palette.For,
                Development = entry.Development,
                TestedWith = entry.TestedWith,
                Wbso = entry.Wbso,
                WbsoMinutes = entry.WbsoMinutes,
                WbsoDoubtMinutes = entry.WbsoDoubtMinutes,
                DraftKey = (entry.ProjectNumber, entry.Activity),
                DraftMinutes = entry.Minutes,
                DraftDescription = entry.Description,
            });
        }
        return rows;
    }

    private void ShowBudgets()
    {
        // Rows without a project never can be extra.
        var countedOn = _store.BudgetProjects();
        // A project's switch says what its hours are asked for, and the row
        // shows the same switch the project list does — visible in both.
        foreach (var row in _rows)
            row.CanBeExtra = row.Choice.Project is { } budgetProject && countedOn.Contains(budgetProject.Number);
        var budgets = _store.Budgets();
        // The budget column stays empty while the settings (or the company's policy) turn it off.
        if (budgets.Count == 0 || !_settings().ShowBudgets)
        {
            foreach (var row in _rows)
                row.Budget = null;
            return;
        }
        // The store's approved entries for this day count only when the day is not pending;
        // otherwise none are passed.
        var approved = _store.PendingDays().All(p => p.Day != _day)
            ? _store.Approved(_day, _day)
            : Array.Empty<ApprovedEntry>();
        // Rows marked extra stay out of the budget figures; only rows with a project count.
        var progress = BudgetProgress.For(budgets, _store.UnsentEntries(_day), approved,
            _rows.Where(r => r.HasProject && !r.Extra)
                .Select(r => (r.Choice.Project!.Number, r.Minutes)));
        // Case-insensitive, matching how project numbers are compared elsewhere.
        var cutoff = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in _rows)
            // Each project's remainder once, on the first row that names it — a
            // second row showing "-8:00" beside another's is not double booking,
            // it is two rows on one project, and the column lines up with itself.
            row.Budget = !row.Extra && row.Choice.Project is { } rowProject
                && progress.TryGetValue(rowProject.Number, out var view)
                && cutoff.Add(rowProject.Number) ? view : null;
    }

    private void ShowStrip()
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Rebuilt on every call, with the shown day marked.
        _strip = WeekStrip.Days(_store, _projects(), _settings(), _day, today)
            .Select(d => new StripItem(d, d.Day == _day)).ToList();
        StripList.ItemsSource = _strip;
    }
}
