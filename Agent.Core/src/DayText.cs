/*
 * Turns day-page data into display text: hour totals, where a draft row came from, time spans,
 * project labels, counts and states. Wording comes from Strings, chosen by singular or plural
 * count or by enum value, and times use 24-hour HH:mm.
 */
namespace Agent.Core;

using System.Globalization;

/// <summary>The day page's wording and number formats, as pure functions of their inputs.</summary>
public static class DayText
{
    /// <summary>Minutes as the page shows hours.</summary>
    public static string Hours(int minutes) => BudgetView.Format(minutes);

    /// <summary>Where a draft row came from: its first source, and how many more there are.</summary>
    public static string Source(DraftEntry entry)
    {
        // A fixed entry shows the fixed reason even when it has sources.
        if (entry.Fixed)
            return Strings.ReasonFixed;
        if (entry.Sources.Count == 0)
            return "";
        var first = entry.Sources[0];
        var app = Describer.AppName(first.App);
        var text = first.Text.Trim();
        // Each kind except Learned falls back to an app-only wording when the source text is
        // blank; Learned always passes the trimmed text, even when it is empty.
        var line = first.Kind switch
        {
            DraftSourceKind.Manual => text.Length == 0 ? Strings.DaySourceManualApp(app) : Strings.DaySourceManual(app, text),
            DraftSourceKind.Internal => text.Length == 0 ? Strings.DaySourceInternalApp(app) : Strings.DaySourceInternal(app, text),
            DraftSourceKind.Development => text.Length == 0 ? Strings.DaySourceDevelopmentApp(app) : Strings.DaySourceDevelopment(app, text),
            DraftSourceKind.Learned => Strings.DaySourceLearned(app, text),
            _ => text.Length == 0 ? Strings.DaySourceFoundApp(app) : Strings.DaySourceFound(app, text),
        };
        // For example, three sources give the first source's line plus a note counting 2 more.
        return entry.Sources.Count <= 1 ? line : line + "  ·  " + Strings.DaySourceMore(entry.Sources.Count - 1);
    }

    /// <summary>
    /// Clock times are those of each value's own offset and are not converted to local time.
    /// </summary>
    public static string Span(DayGap gap) => $"{gap.Start:HH:mm}–{gap.End:HH:mm}";

    public static string Span(MeetingSuggestion meeting) => $"{meeting.Event.Start:HH:mm}–{meeting.Event.End:HH:mm}";

    public static string ProjectLabel(Project project) =>
        project.Name.Length == 0 ? project.Number : project.Number + " " + project.Name;

    public static string RowCount(int rows) =>
        rows == 1 ? Strings.DayRowsOne : Strings.DayRowsMany(rows);

    /// <summary>
    /// The without-project note is appended only when that count is non-zero.
    /// </summary>
    public static string Selected(int rows, int withoutProject) =>
        (rows == 1 ? Strings.DaySelectedOne : Strings.DaySelectedMany(rows))
        + (withoutProject == 0 ? "" : "  ·  " + Strings.DaySelectedWithoutProject(withoutProject));

    public static string BulkDone(int rows, string activity) =>
        rows == 1 ? Strings.DayBulkDoneOne(activity) : Strings.DayBulkDoneMany(rows, activity);

    public static string Privacy(int rows) =>
        rows == 1 ? Strings.DayPrivacyOne : Strings.DayPrivacyMany(rows);

    /// <summary>When a day was approved: the time alone today, the date and time otherwise.</summary>
    public static string ApprovedAt(DateTimeOffset at, DateOnly today)
    {
        var culture = CultureInfo.CurrentCulture;
        // Compares the calendar date of at in its own offset, not converted to local time, against
        // today.
        return DateOnly.FromDateTime(at.DateTime) == today
            ? Strings.DayApprovedAt(at.ToString("HH:mm", culture))
            : Strings.DayApprovedOnAt(at.ToString(Strings.FormatDayMonth, culture), at.ToString("HH:mm", culture));
    }

    /// <summary>
    /// Any state other than the four listed reads as nothing measured.
    /// </summary>
    public static string State(StripState state) => state switch
    {
        StripState.Locked => Strings.StateLocked,
        StripState.Approved => Strings.StateApproved,
        StripState.Running => Strings.StateDraftRunning,
        StripState.Draft => Strings.StateDraft,
        _ => Strings.NothingMeasured,
    };

    /// <summary>
    /// With zero days the prompt to pick days is shown, and the minutes are ignored.
    /// </summary>
    public static string ApproveDays(int days, int minutes) => days switch
    {
        0 => Strings.PeriodPickDays,
        1 => Strings.PeriodApproveOneHours(Hours(minutes)),
        _ => Strings.PeriodApproveManyHours(days, Hours(minutes)),
    };
}
