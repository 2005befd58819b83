/*
 * Turns calendar events into suggestions for time not yet recorded as work. Each event is clipped
 * to the day, and both the measured segments and the time already given to earlier suggestions are
 * cut out of it; only events with enough free time left are kept. A suggestion carries the free
 * pieces, their rounded minutes, a project matched from the subject or location, and whether any
 * away period overlapped. Accepting imports one segment per free piece under the agenda app name.
 * Dismissing stores a key of id and start, so the event is filtered out on the next pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Agent.Core;

public sealed record MeetingSuggestion(
    CalendarEvent Event, IReadOnlyList<(DateTimeOffset Start, DateTimeOffset End)> Free,
    int Minutes, Project? Project, bool Away)
{
    /// <summary>Den synlige tittelen; et privat møte vises med en fast tekst.</summary>
    public string Title => MeetingSuggester.TitleOf(Event);
}

/// <summary>
/// Møter som ikke står som arbeidsdata ennå.
/// </summary>
public static class MeetingSuggester
{
    public const string App = "agenda";

    public static IReadOnlyList<MeetingSuggestion> Suggest(
        IEnumerable<CalendarEvent> events, IEnumerable<Segment> measured, IEnumerable<AwayPeriod> away,
        ProjectMatcher matcher, IReadOnlySet<string> dismissed, DateTimeOffset dayStart, DateTimeOffset dayEnd)
    {
        var taken = measured.Where(s => s.End > s.Start).OrderBy(s => s.Start).ToList();
        var breaks = away.ToList();

        var result = new List<MeetingSuggestion>();
        var busy = new List<(DateTimeOffset Start, DateTimeOffset End)>();

        // Ved samme start går det lengste møtet først, så et kortere ikke tar tiden fra det.
        foreach (var ev in events.OrderBy(e => e.Start).ThenByDescending(e => e.Duration))
        {
            // Skipped here are all-day, free or empty events, ones longer than MaxLength, and ones
            // whose key was dismissed.
            if (ev.AllDay || ev.Free || ev.End <= ev.Start || ev.Duration > MaxLength
                || dismissed.Contains(Key(ev)))
            {
                continue;
            }

            // Clip to the day; an event lying wholly outside it ends up with end <= start and is
            // dropped.
            var start = ev.Start < dayStart ? dayStart : ev.Start;
            var end = ev.End > dayEnd ? dayEnd : ev.End;
            if (end <= start)
            {
                continue;
            }

            // Busy holds the pieces already given to earlier suggestions, so overlapping events
            // never claim the same minutes twice.
            var free = Subtract(new[] { (start, end) }, taken.Select(s => (s.Start, s.End)).Concat(busy))
                .Where(p => p.End - p.Start >= MinPiece).ToList();
            var freeTime = free.Aggregate(TimeSpan.Zero, (sum, piece) => sum + (piece.End - piece.Start));
            // Example: a 60-minute meeting with 20 free minutes passes MinFree but fails MinShare,
            // since 1200 seconds is under 1800.
            if (freeTime < MinFree || freeTime.TotalSeconds < (end - start).TotalSeconds * MinShare)
            {
                continue;
            }

            busy.AddRange(free);
            // Private events get no project; otherwise the subject is tried first, and the
            // location only when that yields null.
            var project = ev.Private ? null : matcher.Match(ev.Subject) ?? matcher.Match(ev.Location);
            var wasAway = breaks.Any(a => a.End > start && a.Start < end);
            // Minutes round half away from zero, so 15.5 free minutes count as 16.
            result.Add(new MeetingSuggestion(ev, free, (int)Math.Round(freeTime.TotalMinutes,
                MidpointRounding.AwayFromZero), project, wasAway));
        }
        return result;
    }

    /// <summary>Nøkkelen et avvist forslag lagres under, så det holder seg borte.</summary>
    public static string Key(CalendarEvent item) => $"{item.Id}|{item.Start.ToUnixTimeMilliseconds()}";

    public static string TitleOf(CalendarEvent item) =>
        item.Private || string.IsNullOrWhiteSpace(item.Subject)
            ? Strings.MeetingPrivate
            : item.Subject.Trim();

    /// <summary>Hver fri bit blir et segment på prosjektet.</summary>
    public static IReadOnlyList<Segment> ToSegments(MeetingSuggestion suggestion, string projectNumber) =>
        suggestion.Free.Select(piece => new Segment(piece.Start, piece.End, App, suggestion.Title,
            null, projectNumber)).ToList();

    public static void Accept(LocalStore store, MeetingSuggestion suggestion, string projectNumber) =>
        store.Import(ToSegments(suggestion, projectNumber));

    public static void Dismiss(LocalStore store, MeetingSuggestion suggestion) =>
        store.DismissMeeting(Key(suggestion.Event));

    public static readonly TimeSpan MinFree = TimeSpan.FromMinutes(15);

    /// <summary>En bit under dette er ikke et brudd, bare rundingen tilbake til tickene.</summary>
    public static readonly TimeSpan MinPiece = TimeSpan.FromMinutes(2);

    /// <summary>Over dette er det ikke en tastet hendelse, bare en som har stått for lenge.</summary>
    public static readonly TimeSpan MaxLength = TimeSpan.FromHours(10);

    public const double MinShare = 0.5;

    /// <summary>
    /// Removes each cut from every piece in turn: a cut inside a piece splits it in two, a covering
    /// cut removes it, a touching cut leaves it whole, and empty or inverted cuts are ignored.
    /// Example: piece 9:00–10:00 minus 9:20–9:30 leaves 9:00–9:20 and 9:30–10:00.
    /// </summary>
    internal static List<(DateTimeOffset Start, DateTimeOffset End)> Subtract(
        IEnumerable<(DateTimeOffset Start, DateTimeOffset End)> pieces,
        IEnumerable<(DateTimeOffset Start, DateTimeOffset End)> cut)
    {
        var left = pieces.ToList();
        foreach (var c in cut.Where(c => c.End > c.Start))
        {
            var next = new List<(DateTimeOffset Start, DateTimeOffset End)>();
            foreach (var (start, end) in left)
            {
                if (c.End <= start || c.Start >= end)
                {
                    next.Add((start, end));
                    continue;
                }
                if (c.Start > start)
                {
                    next.Add((start, c.Start));
                }
                if (c.End < end)
                {
                    next.Add((c.End, end));
                }
            }
            left = next;
        }
        return left.OrderBy(p => p.Start).ToList();
    }
}
