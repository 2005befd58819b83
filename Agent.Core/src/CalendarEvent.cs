/*
 * Holds one calendar event with its flags, plus a period of absence of a given kind; an event's
 * length is end minus start.
 */
using System;

namespace Agent.Core;

public sealed record CalendarEvent(
    string Id,
    DateTimeOffset Start,
    DateTimeOffset End,
    string Subject,
    string Location = "",
    bool Private = false,
    bool AllDay = false,
    bool Free = false)
{
    public TimeSpan Duration => End - Start;
}

/// <summary>Tidsrom med fravær.</summary>
public sealed record AwayPeriod(DateTimeOffset Start, DateTimeOffset End, AwayKind Kind);
