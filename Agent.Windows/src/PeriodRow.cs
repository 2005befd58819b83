using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using Agent.Core;

namespace Agent.Windows;

/// <summary>
/// Only Selected raises PropertyChanged; every other property is read from Day, so nothing else
/// updates while the row lives.
/// </summary>
internal sealed class PeriodRow : INotifyPropertyChanged
{
    const int MaxProjects = 3;
    const string Separator = "  ·  ";

    bool _today;
    bool _selected;

    public PeriodRow(PeriodDay day, bool today, bool selected)
    {
        _today = today;
        // A day that can't be approved never starts ticked.
        _selected = selected && day.CanApprove;
        Day = day;
        Parts = [];
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public PeriodDay Day { get; }

    /// <summary>Whether the day can be approved.</summary>
    public bool CanApprove => Day.CanApprove;

    /// <summary>The row's checkbox, hidden for a day that can't be approved.</summary>
    public Visibility CheckVisibility => CanApprove ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The date follows the user's current culture, so weekday and month names change with it.
    /// </summary>
    public string DateLabel => Day.Day.ToString(Strings.FormatWeekdayDayMonth, CultureInfo.CurrentCulture);

    /// <summary>The day's checkbox label: its date and what ticking it does.</summary>
    public string PickLabel => $"{DateLabel}: {Strings.PeriodApproveDayTip}";

    /// <summary>
    /// The day's timesheet state, in words. Today's draft says it is still running.
    /// </summary>
    public string StateLabel => Day.State switch
    {
        PeriodDayState.Locked => Strings.StateLocked,
        PeriodDayState.Approved => Strings.StateApproved,
        PeriodDayState.Draft => _today ? Strings.StateDraftRunning : Strings.StateDraft,
        _ => Day.UnassignedMinutes > 0 ? Strings.StateNothingAssigned : Strings.NothingMeasured,
    };

    /// <summary>A day that is approved or locked.</summary>
    public bool IsDone => Day.State is PeriodDayState.Approved or PeriodDayState.Locked;
    public bool IsDraft => Day.State == PeriodDayState.Draft;

    /// <summary>A draft day stands out; every other day recedes.</summary>
    public double Emphasis => Day.State == PeriodDayState.Draft ? 1.0 : 0.6;

    /// <summary>
    /// A day with no booked minutes shows blank rather than a zero time.
    /// </summary>
    public string Booked => Day.Minutes == 0 ? "" : DayRow.Format(Day.Minutes);

    /// <summary>The day's unassigned time, blank when there is none.</summary>
    public string Unassigned => Day.UnassignedMinutes == 0 ? "" : DayRow.Format(Day.UnassignedMinutes);

    /// <summary>
    /// The time the day left unbooked, a dash on a day with something measured but nothing
    /// unbooked, or blank on a day with nothing on it.
    /// </summary>
    public string NotBooked => Day.UnassignedMinutes > 0
        ? Strings.PeriodNotBooked(DayRow.Format(Day.UnassignedMinutes))
        : HasMeasure ? "—" : "";

    /// <summary>Whether the day has unassigned time.</summary>
    public bool HasNotBooked => Day.UnassignedMinutes > 0;

    /// <summary>Whether the day has anything on it at all.</summary>
    public bool HasMeasure => Day.Entries.Count > 0 || Day.UnassignedMinutes > 0;

    /// <summary>A day with nothing on it hides its view.</summary>
    public Visibility ViewVisibility => HasMeasure ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The day's bar segments.</summary>
    public IReadOnlyList<BarPart> Parts { get; init; }

    /// <summary>
    /// Which projects the day's time went to, busiest first.
    /// </summary>
    public string Projects
    {
        get
        {
            // Project numbers that differ only in case share a group, and the name shown is
            // whichever spelling that group met first.
            var all = Day.Entries
                .GroupBy(e => e.ProjectNumber, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(g => g.Sum(e => e.Minutes))
                .Select(g => g.Key)
                .ToList();
            // Exactly three projects are all shown, with no "+0" after them.
            if (all.Count <= MaxProjects)
                return string.Join(Separator, all);

            var shown = string.Join(Separator, all.Take(MaxProjects));
            // With five projects this shows the busiest three, then "+2" for the rest.
            return $"{shown}{Separator}+{all.Count - MaxProjects}";
        }
    }

    /// <summary>Whether this day's checkbox in the period table is ticked.</summary>
    public bool Selected
    {
        get => _selected;
        set
        {
            // Unticking is always allowed, but ticking a day that can't be approved is forced back
            // to false, so a binding can never tick a hidden checkbox.
            value &= CanApprove;
            // Raising no event on an unchanged value keeps the screen from reacting to ticks that
            // did nothing.
            if (_selected == value)
                return;
            _selected = value;
            PropertyChanged?.Invoke(this, new(nameof(Selected)));
        }
    }
}
