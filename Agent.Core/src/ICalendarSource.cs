namespace Agent.Core;

/// <summary>Reads events from a calendar.</summary>
public interface ICalendarSource
{
    /// <summary>
    /// Both bounds carry an offset, so events compare as absolute instants.
    /// </summary>
    IReadOnlyList<CalendarEvent> Read(DateTimeOffset from, DateTimeOffset to);
}
