namespace Agent.Core;

/// <summary>Een budget met het lokaal bijgewerkte verbruik, alles in minuten.</summary>
public sealed record BudgetView(BudgetStatus Budget, int UsedMinutes)
{
    /// <summary>
    /// The long cast prevents overflow in UsedMinutes * 100. A zero or negative budget shows 0%.
    /// </summary>
    public int Percent => Budget.BudgetMinutes <= 0
        ? 0 : (int)((long)UsedMinutes * 100 / Budget.BudgetMinutes);

    /// <summary>
    /// Over means strictly more than the budget, so exactly 100% is Warning. Example: a budget of
    /// 600 minutes at 80% warns from 480 used minutes.
    /// </summary>
    public BudgetLevel Level => UsedMinutes > Budget.BudgetMinutes ? BudgetLevel.Over
        : (long)UsedMinutes * 100 >= (long)Budget.BudgetMinutes * Budget.WarnPercent
            ? BudgetLevel.Warning : BudgetLevel.Within;

    /// <summary>De tekst naast de balk, passend bij het niveau.</summary>
    public string Text => Level switch
    {
        BudgetLevel.Over => Strings.BudgetTextOver(
            Format(UsedMinutes), Format(Budget.BudgetMinutes), Format(UsedMinutes - Budget.BudgetMinutes)),
        BudgetLevel.Warning => Strings.BudgetTextWarning(
            Format(UsedMinutes), Format(Budget.BudgetMinutes), Percent),
        _ => Strings.BudgetText(Format(UsedMinutes), Format(Budget.BudgetMinutes), Percent),
    };

    /// <summary>
    /// Example: 125 gives "2:05". Hours are not capped, so 1500 gives "25:00".
    /// </summary>
    public static string Format(int minutes) => $"{minutes / 60}:{minutes % 60:00}";
}

public static class BudgetProgress
{
    /// <summary>Basis van de dienst plus onverstuurde regels, min de regels van de getoonde
    /// dag die de dienst al meetelt, plus de getoonde rijen. Extra regels tellen niet mee;
    /// het resultaat komt nooit onder nul.</summary>
    public static IReadOnlyDictionary<string, BudgetView> For(
        IEnumerable<BudgetStatus> budgets,
        IEnumerable<ApprovedEntry> unsent, IEnumerable<ApprovedEntry> shownDayAtService,
        IEnumerable<(string Number, int Minutes)> shownRows)
    {
        var delta = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        void add(string number, int minutes) =>
            delta[number] = delta.GetValueOrDefault(number) + minutes;

        foreach (var e in unsent.Where(e => !e.Extra)) add(e.ProjectNumber, e.Minutes);
        // This subtraction undoes the service's count for the shown day, which shownRows then
        // replaces with the rows on screen.
        foreach (var e in shownDayAtService.Where(e => !e.Extra)) add(e.ProjectNumber, -e.Minutes);
        foreach (var (number, minutes) in shownRows) add(number, minutes);

        var result = new Dictionary<string, BudgetView>(StringComparer.OrdinalIgnoreCase);
        foreach (var b in budgets)
            result[b.ProjectNumber] = new BudgetView(
                b, Math.Max(b.UsedMinutes + delta.GetValueOrDefault(b.ProjectNumber), 0));
        return result;
    }
}

/// <summary>Een melding dat een project de waarschuwingsgrens of het budget heeft bereikt.</summary>
public sealed record BudgetAlert(string ProjectNumber, BudgetLevel Level, string Text);

public static class BudgetAlerts
{
    /// <summary>Meldingen voor goedgekeurde projecten waarvan het niveau gestegen is sinds
    /// de vorige melding; elk gewijzigd niveau wordt vastgelegd.</summary>
    public static IReadOnlyList<BudgetAlert> Take(LocalStore store)
    {
        var budgets = store.Budgets();
        if (budgets.Count is 0) return [];
        var approvedProjects = store.ApprovedProjects();
        var notified = store.BudgetNotified();
        var alerts = new List<BudgetAlert>();
        var view = BudgetProgress.For(budgets, store.UnsentEntries(), Array.Empty<ApprovedEntry>(), Array.Empty<(string, int)>());
        foreach (var status in view.Values)
        {
            var number = status.Budget.ProjectNumber;
            // A project never notified reads as 0, which is taken to be the lowest level.
            var previous = (BudgetLevel)notified.GetValueOrDefault(number);
            if (status.Level == previous) continue;
            // The new level is recorded even when no alert follows. A drop resets the record, so
            // crossing upward again alerts again.
            store.SetBudgetNotified(number, (int)status.Level);
            // Projects that are not approved update their recorded level silently, so approving
            // one later does not replay an old crossing.
            if (status.Level < previous || !approvedProjects.Contains(number)) continue;
            var used = BudgetView.Format(status.UsedMinutes);
            var total = BudgetView.Format(status.Budget.BudgetMinutes);
            alerts.Add(new BudgetAlert(number, status.Level, status.Level == BudgetLevel.Over
                ? Strings.BudgetAlertOver(number, Strings.BudgetHours(used, total))
                : Strings.BudgetAlertWarning(number, status.Percent, Strings.BudgetHours(used, total))));
        }
        return alerts;
    }
}
