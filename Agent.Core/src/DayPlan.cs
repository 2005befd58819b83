/*
 * Lays approved entries out on the clock for booking. The first entry starts at the configured
 * booking start, and each later entry starts where the previous one ended. An entry that would run
 * into the break is split into a part before the break and a part after it. Each part's clock time
 * gets the offset of the given zone, which is local by default.
 */
namespace Agent.Core;

using System.Globalization;
using System.Linq;

public static class DayPlan
{
    /// <returns>Approved entries with their planned start times, split around the break; without a
    /// valid booking start every start is <c>null</c>.</returns>
    public static IReadOnlyList<(ApprovedEntry Entry, DateTimeOffset? Start)> Place(
        IReadOnlyList<ApprovedEntry> entries, AgentSettings settings,
        TimeZoneInfo? zone = null)
    {
        if (ParseTime(settings.BookingStart) is not { } planStart)
            return entries.Select(e => (e, default(DateTimeOffset?))).ToList();
        zone ??= TimeZoneInfo.Local;
        // A zero or negative break length, or an unreadable break start, means no break is
        // planned.
        TimeOnly? breakStart = settings.BreakMinutes <= 0 ? null : ParseTime(settings.BreakStart);
        var result = new List<(ApprovedEntry Entry, DateTimeOffset? Start)>();
        DateTime? cursor = null;
        foreach (var entry in entries)
        {
            var planned = cursor ?? entry.Day.ToDateTime(planStart);
            DateTime? breakFrom = breakStart is { } b ? entry.Day.ToDateTime(b) : null;
            var breakTo = breakFrom?.AddMinutes(settings.BreakMinutes);
            var left = entry.Minutes;

            // This is a do-while loop, so an entry of zero minutes still yields one row of zero
            // minutes.
            do
            {
                // Work never starts inside the break and never runs into it.
                if (breakFrom is { } halt && planned >= halt && planned < breakTo)
                    planned = breakTo!.Value;
                // For example, from 08:00 with 300 minutes left and a 30-minute break at 12:00,
                // the first part is 240 minutes. The next pass moves to 12:30 and plans the
                // remaining 60.
                var part = breakFrom is { } clear && planned < clear && planned.AddMinutes(left) > clear
                    ? (int)(clear - planned).TotalMinutes
                    : left;
                result.Add((entry with { Minutes = part }, new DateTimeOffset(planned, zone.GetUtcOffset(planned))));
                planned = planned.AddMinutes(part);
                left -= part;
            } while (left > 0);

            cursor = planned;
        }
        return result;
    }

    /// <summary>
    /// Surrounding whitespace is trimmed; null, empty or unmatched text gives null.
    /// </summary>
    public static TimeOnly? ParseTime(string? text) =>
        TimeOnly.TryParseExact((text ?? "").Trim(), TimeFormats, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var parsed) ? parsed : null;

    private static readonly string[] TimeFormats = ["H:mm", "HH:mm", "H.mm", "HH.mm"];
}
