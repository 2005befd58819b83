using System;
using System.Collections.Generic;

namespace Agent.Core;

public static class CalendarRefresh
{
    /// <summary>Hvor mange dager bakover kalenderen leses.</summary>
    public const int DaysBack = 7;

    /// <summary>
    /// Null når kilden ikke svarte: listen som står, blir stående. Ellers antallet hendelser som ble lagret.
    /// </summary>
    public static int? Run(ICalendarSource source, LocalStore store, DateOnly today)
    {
        // The window covers the seven days before today plus today, ending at the next midnight as
        // an exclusive bound.
        var from = new DateTimeOffset(today.AddDays(-DaysBack).ToDateTime(TimeOnly.MinValue));
        var to = new DateTimeOffset(today.AddDays(1).ToDateTime(TimeOnly.MinValue));
        var read = source.Read(from, to);
        if (read is null)
        {
            return null;
        }
        // The stored calendar is replaced only after a successful read, so a failed read keeps the
        // old cache.
        store.ReplaceCalendar(from, to, read);
        return read.Count;
    }

    /// <summary>Forslag for én dag, lest fra lageret alene.</summary>
    public static IReadOnlyList<MeetingSuggestion> For(
        LocalStore store, DateOnly day, IEnumerable<Segment> measured, ProjectMatcher matcher)
    {
        // Day bounds use the local offset of midnight, and suggestions never reach past them.
        var from = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue));
        var to = new DateTimeOffset(day.AddDays(1).ToDateTime(TimeOnly.MinValue));
        return MeetingSuggester.Suggest(store.CalendarBetween(from, to), measured,
            store.AwayBetween(from, to), matcher, store.DismissedMeetings(), from, to);
    }
}
