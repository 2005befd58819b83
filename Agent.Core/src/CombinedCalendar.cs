namespace Agent.Core;

/// <summary>
/// Several agendas as one <see cref="ICalendarSource"/> (Google next to Graph):
/// the union of the events of all sources readable in the period (duplicates —
/// the same meeting given twice — merged on same start, end and subject);
/// null when no source can be read.
/// </summary>
public sealed class CombinedCalendar(params ICalendarSource[] sources) : ICalendarSource
{
    private readonly ICalendarSource[] sources = sources;

    public IReadOnlyList<CalendarEvent>? Read(DateTimeOffset from, DateTimeOffset to)
    {
        // Sources that return null are left out, so one failing account does not hide the others.
        var lists = sources.Select(s => s.Read(from, to)).OfType<IReadOnlyList<CalendarEvent>>().ToList();
        if (lists.Count == 0)
            return null;
        var merged = new List<CalendarEvent>();
        merged.AddRange(lists
            .SelectMany(l => l)
            .GroupBy(e => (e.Start.UtcTicks, e.End.UtcTicks, Subject: e.Subject.Trim().ToLowerInvariant()))
            .Select(g => g.First()));
        return new System.Collections.ObjectModel.ReadOnlyCollection<CalendarEvent>(merged);
    }
}
