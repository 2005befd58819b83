namespace Agent.Core;

/// <summary>One day of the week strip, as the HUD draws it: how long it is,
/// what state it is in, and which WBSO term it falls under.</summary>
/// <param name="Wbso">The WBSO term the day's minutes fall under.</param>
public sealed record StripDay(
    DateOnly Day, StripState State, int Minutes, int UnassignedMinutes,
    WbsoTerm Wbso = WbsoTerm.None)
{
    /// <summary>Locked or approved: the two states the HUD treats as
    /// "done".</summary>
    public bool IsDone => State is StripState.Locked or StripState.Approved;
}

/// <summary>The week strip the HUD draws: what to show for each day of the
/// week a day is shown in, judged against today's date.</summary>
public static class WeekStrip
{
    /// <summary>How many days before today are searched for days that can
    /// still be approved.</summary>
    public const int LookBackDays = 14;

    /// <summary>Every day of the week `day` falls in, as the HUD lays it out.
    /// Sundays and Saturdays are left out when they're empty: a dot for each
    /// of those is noise. `shown` is exempt — the day a click just landed on
    /// has to have a dot even when it's empty.</summary>
    public static IReadOnlyList<StripDay> Days(LocalStore store,
        IReadOnlyList<Project> projects, AgentSettings settings,
        DateOnly shown, DateOnly today)
    {
        var (weekStart, weekEnd) = PeriodApproval.Week(shown);
        // ToDictionary throws if Days yields the same date twice, so this relies on Days giving
        // each date at most once.
        var onWeek = PeriodApproval.Days(store, projects, settings, weekStart, weekEnd, today)
            .ToDictionary(d => d.Day);
        // Days are added in date order from weekStart, so the result keeps calendar order even
        // after weekend days are dropped.
        var shownWeek = new List<StripDay>();
        // DateOnly bounds are inclusive on both ends, so weekEnd itself is part of the loop.
        for (var day = weekStart; day <= weekEnd; day = day.AddDays(1))
        {
            // A day that PeriodApproval.Days returned no entry for is drawn as Future with zero
            // minutes. Because it is Future, a missing weekend day like this is also skipped below
            // unless it is `shown`.
            var strip = onWeek.TryGetValue(day, out var period)
                ? From(period, today)
                : new StripDay(day, StripState.Future, 0, 0);
            // Only weekend days are dropped, and only when they have no minutes and no unassigned
            // minutes. A weekday is kept even when it's empty, so Monday to Friday always draws.
            if ((day.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday)
                && day != shown && strip.Minutes <= 0 && strip.UnassignedMinutes <= 0) continue;
            shownWeek.Add(strip);
        }
        return shownWeek;
    }

    /// <summary>`day` as the strip colours it.</summary>
    public static StripDay From(PeriodDay day, DateOnly today) => new(
        day.Day,
        day.State switch
        {
            PeriodDayState.Locked => StripState.Locked,
            PeriodDayState.Approved => StripState.Approved,
            PeriodDayState.Draft => day.Day == today ? StripState.Running : StripState.Draft,
            _ => StripState.Empty,
        },
        day.Minutes, day.UnassignedMinutes,
        WbsoDeadline.Term(day, today));

    /// <summary>Every day in the look-back before today that can still be
    /// approved.</summary>
    public static IReadOnlyList<PeriodDay> Waiting(LocalStore store,
        IReadOnlyList<Project> projects, AgentSettings settings,
        DateOnly today, int lookBack = LookBackDays)
        => [.. PeriodApproval.Days(store, projects, settings,
                today.AddDays(-lookBack), today.AddDays(-1), today)
            .Where(d => d.CanApprove)];

    /// <summary>The waiting day nearest to `day`, other than `day` itself;
    /// the earlier one on a tie, or null when none is waiting.</summary>
    public static DateOnly? NextOpen(LocalStore store, IReadOnlyList<Project> projects,
        AgentSettings settings, DateOnly day, DateOnly today)
        => Waiting(store, projects, settings, today, LookBackDays)
            .Select(d => d.Day).Where(d => d != day)
            .OrderBy(d => Math.Abs(d.DayNumber - day.DayNumber)).ThenBy(d => d)
            .Cast<DateOnly?>().FirstOrDefault();
}
