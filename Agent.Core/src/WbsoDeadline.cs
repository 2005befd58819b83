using System;
using System.Collections.Generic;
using System.Linq;

namespace Agent.Core;

// Tot wanneer wat met WBSO is aangevraagd goedgekeurd mag worden — tien werkdagen na de dag.
public static class WbsoDeadline
{
    // Werkdagen na de dag waarbinnen goedgekeurd moet zijn.
    public const int WorkingDays = 10;

    // Vanaf zoveel werkdagen na de dag komt er een herinnering, nog voor de sluiting.
    public const int WarnFrom = 7;

    // Niet verder terug dan een maand.
    public const int LookBackDays = 30;

    // Zaterdag en zondag vallen buiten de week, een feestdag niet.
    public static int WorkingDaysAfter(DateOnly day, DateOnly today)
    {
        // Counts weekdays after the day up to and including today; the day itself never counts.
        var n = 0;
        for (var d = day.AddDays(1); d <= today; d = d.AddDays(1))
            if (d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)) n++;
        return n;
    }

    public static DateOnly Deadline(DateOnly day)
    {
        // Count ten weekdays forward; for a Friday the deadline is the Friday two weeks later.
        var d = day;
        var left = WorkingDays;
        while (left > 0)
        {
            d = d.AddDays(1);
            if (d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)) left--;
        }
        return d;
    }

    // Goedgekeurd na de sluiting.
    public static bool IsLate(DateOnly day, DateOnly approved) => approved > Deadline(day);

    // Of er op de regels WBSO-tijd staat.
    public static bool HasWbso(IEnumerable<ApprovedEntry> entries) =>
        entries.Any(e => e.Wbso.Length > 0 && e.WbsoMinutes + e.WbsoDoubtMinutes > 0);

    // Hoe een goed te keuren dag met WBSO-tijd ervoor staat: binnenkort te laat, al te laat, of nog niets aan de hand.
    public static WbsoTerm Term(PeriodDay day, DateOnly today)
    {
        // Only days that can still be approved, lie before today and have WBSO time get a warning.
        if (!day.CanApprove || day.Day >= today || !HasWbso(day.Entries)) return WbsoTerm.None;
        var working = WorkingDaysAfter(day.Day, today);
        // After ten working days the day is late; from seven to ten it is due soon.
        if (working > WorkingDays) return WbsoTerm.Late;
        if (working >= WarnFrom) return WbsoTerm.Soon;
        return WbsoTerm.None;
    }

    // De dagen van de afgelopen maand met WBSO-tijd die bijna of al te laat zijn.
    public static IReadOnlyList<PeriodDay> Due(LocalStore store,
        IReadOnlyList<Project> projects, AgentSettings settings, DateOnly today)
    {
        // Without WBSO projects the period is never loaded.
        if (store.WbsoProjects().Count == 0) return [];

        var from = today.AddDays(-LookBackDays);

        // Today is left out because Term already skips it; the range runs to yesterday.
        return PeriodApproval.Days(store, projects, settings, from, today.AddDays(-1), today)
            .Where(d => Term(d, today) != WbsoTerm.None)
            .ToList();
    }

    // De melding voor die dagen.
    public static string Notice(IReadOnlyList<PeriodDay> due, DateOnly today)
    {
        if (due.Count == 0) return "";
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var late = due.Count(d => Term(d, today) == WbsoTerm.Late);
        // Late days take priority, so the soon count then goes unshown.
        if (late > 0) return late == 1 ? Strings.WbsoLateOne : Strings.WbsoLateMany(late);

        // The deadline shown is that of the first day in the list, which needs the list to be
        // earliest first.
        var deadline = Deadline(due[0].Day).ToString(Strings.FormatWeekdayDayMonth, culture);
        return due.Count == 1 ? Strings.WbsoSoonOne(deadline) : Strings.WbsoSoonMany(due.Count, deadline);
    }

    // De melding, hooguit één keer per dag.
    public static string TakeNotice(LocalStore store, IReadOnlyList<Project> projects,
        AgentSettings settings, DateOnly today)
    {
        // A day is marked only when a notice was given, so an empty check can run again later that
        // day.
        if (store.WbsoNoticeDay() is { } marked && marked == today) return "";
        var text = Notice(Due(store, projects, settings, today), today);
        if (text.Length > 0) store.SetWbsoNoticeDay(today);
        return text;
    }
}
