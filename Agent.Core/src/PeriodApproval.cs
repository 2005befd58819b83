namespace Agent.Core;

/// <summary>
/// Approval of the days of a week or month at once.
/// </summary>
public static class PeriodApproval
{
    /// How long, in days, a day stays approvable from the desktop.
    public const int TitleRetentionDays = 30;

    /// How much history stays browseable.
    public static readonly TimeSpan TitleRetention = TimeSpan.FromDays(TitleRetentionDays);

    /// Draft days left longer than this are warned about.
    public const int OldDraftDays = 21;

    /// <summary>
    /// Draft days left unapproved past <see cref="OldDraftDays"/> but no older than
    /// <see cref="TitleRetentionDays"/>.
    /// </summary>
    public static IReadOnlyList<PeriodDay> OldDrafts(IEnumerable<PeriodDay> days, DateOnly today)
    {
        return [.. days.Where(d =>
        {
            if (!d.CanApprove)
            {
                return false;
            }

            // Age in whole days, e.g. 22 for a day 22 days before today; days 22 through 30 are
            // warned about, older ones are past the retention window.
            var age = today.DayNumber - d.Day.DayNumber;
            return age > OldDraftDays && age <= TitleRetentionDays;
        })];
    }

    /// The warning the period banner carries, "" when nothing is long overdue.
    public static string OldDraftsWarning(IEnumerable<PeriodDay> days, DateOnly today)
    {
        return OldDrafts(days, today).Count switch
        {
            0 => "",
            1 => Strings.PeriodOldDraftsOne,
            var n => Strings.PeriodOldDraftsMany(n),
        };
    }

    /// The Monday-to-Sunday week and the whole month around a day.
    public static (DateOnly From, DateOnly To) Week(DateOnly day)
    {
        // Maps Sunday=0 to 6 and Monday=1 to 0, so a Sunday belongs to the week that began six
        // days earlier.
        var monday = day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
        return (monday, monday.AddDays(6));
    }

    public static (DateOnly From, DateOnly To) Month(DateOnly day)
    {
        var first = new DateOnly(day.Year, day.Month, 1);
        // The last day is the day before the first of the next month, so it covers 28 to 31 days.
        return (first, first.AddMonths(1).AddDays(-1));
    }

    /// The period's days up to today: what, if anything, is on each now.
    public static IReadOnlyList<PeriodDay> Days(
        LocalStore store, IReadOnlyList<Project> projects, AgentSettings settings,
        DateOnly from, DateOnly to, DateOnly today)
    {
        var matcher = new ProjectMatcher(settings.Pattern(), projects);
        var days = new List<PeriodDay>();

        // Future days of the period are left out; an empty list comes back when from is after
        // today.
        for (var day = from; day <= to && day <= today; day = day.AddDays(1))
        {
            days.Add(For(store, matcher, settings, day));
        }

        return days;
    }

    private static PeriodDay For(LocalStore store, ProjectMatcher matcher, AgentSettings settings, DateOnly day)
    {
        // A locked day counts as approved even without an approval time, and its stored entries
        // are shown instead of being rebuilt from activity.
        if (store.ApprovedAt(day) is not null || store.IsLocked(day))
        {
            return new PeriodDay(day, store.IsLocked(day) ? PeriodDayState.Locked : PeriodDayState.Approved,
                                 store.Approved(day, day), 0);
        }

        // The day's bounds use the local offset at midnight.
        var start = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue));
        var end = new DateTimeOffset(day.AddDays(1).ToDateTime(TimeOnly.MinValue));
        var entries = DayBuilder.Build(
            DayBuilder.Within(store.Between(start, end), start, end),
            matcher,
            settings.DayOptions(matcher, day, store));

        var approved = entries
            .Where(d => d.Project is not null && d.Minutes > 0)
            .Select(d => DevelopmentActions.Approved(day, d, d.Fixed ? d.Description.Trim() : ""))
            .ToArray();

        return new PeriodDay(
            day,
            approved.Length == 0 ? PeriodDayState.Empty : PeriodDayState.Draft,
            approved,
            entries.Where(d => d.Project is null).Sum(d => d.Minutes));
    }

    /// Approves the draft days among the given ones — the period's one action. Returns
    /// the days approved, so the caller knows which to open in the report.
    public static IReadOnlyList<DateOnly> Approve(LocalStore store, IEnumerable<PeriodDay> days, DateTimeOffset at)
    {
        var approved = new List<DateOnly>();
        foreach (var day in days)
        {
            // The store is checked again, so a day approved or locked since the list was built is
            // skipped rather than overwritten.
            if (day.CanApprove && store.ApprovedAt(day.Day) is null && !store.IsLocked(day.Day))
            {
                store.Approve(day.Day, day.Entries, at);
                approved.Add(day.Day);
            }
        }

        return approved;
    }
}

/// One day of a period: its state, its entries and the minutes left without a project.
public sealed record PeriodDay(
    DateOnly Day, PeriodDayState State, IReadOnlyList<ApprovedEntry> Entries, int UnassignedMinutes)
{
    public int Minutes => Entries.Sum(e => e.Minutes);

    /// Only a draft day gets approved.
    public bool CanApprove => State == PeriodDayState.Draft;
}
