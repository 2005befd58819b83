using Xunit;

namespace Agent.Core.Tests;

public class BudgetTests
{
    static readonly DateOnly Day = new(2025, 3, 12);

    static ApprovedEntry E(string number, int minutes, bool extra = false) => new(Day, number, "", "Dossierwerk", minutes, "", extra);

    [Fact]
    public void CountsUnsentAndShownTimeOnTopOfTheService()
    {
        BudgetStatus[] budgets =
        [
            new("P1001", 600, 400, 80), new("P1002", 600, 500, 80), new("P1003", 100, 50, 80),
            new("P1004", 600, 600, 80), new("P1005", 100, 10, 80),
        ];

        var view = BudgetProgress.For(budgets,
            [E("P1001", 60), E("p1001", 30, extra: true), E("P1002", 120)],
            [E("P1001", 100), E("P1005", 60)],
            [("p1001", 120)]);

        // The shown day replaces what the service counted for it; extra time does not count.
        Assert.Equal([480, 620, 50, 600, 0], budgets.Select(b => view[b.ProjectNumber].UsedMinutes));
        // 620 of 600 is 103%; exactly 100% stays a warning, only above it is over.
        Assert.Equal([80, 103, 50, 100, 0], budgets.Select(b => view[b.ProjectNumber].Percent));
        Assert.Equal(
            [BudgetLevel.Warning, BudgetLevel.Over, BudgetLevel.Within, BudgetLevel.Warning, BudgetLevel.Within],
            budgets.Select(b => view[b.ProjectNumber].Level));
    }

    [Fact]
    public void AlertsOncePerLevelReachedOnAnApprovedProject()
    {
        using var temp = new TestStore();
        var store = temp.Store;
        // P1002 starts over budget, 700 of 600, before anything is booked here.
        store.SetBudgets([new("P1001", 600, 400, 80), new("P1002", 600, 700, 80)]);
        store.Approve(Day, [E("P1001", 100)], TestStore.At(Day, 17));

        // 400 plus the approved 100 is 500 of 600, about 83%, past the 80% warning.
        Assert.Equal([("P1001", BudgetLevel.Warning)], BudgetAlerts.Take(store).Select(a => (a.ProjectNumber, a.Level)));
        // Take reports a level once; a second call with nothing changed yields nothing.
        Assert.Empty(BudgetAlerts.Take(store));

        // 500 plus 200 is 700 of 600: over.
        store.Approve(Day.AddDays(1), [E("P1001", 200), E("P1002", 10)], TestStore.At(Day, 18));
        // P1002 was over before it was booked here: that old crossing is not reported.
        Assert.Equal([("P1001", BudgetLevel.Over)], BudgetAlerts.Take(store).Select(a => (a.ProjectNumber, a.Level)));
        Assert.Empty(BudgetAlerts.Take(store));

        // A raised budget resets the level, so crossing it again alerts again.
        store.SetBudgets([new("P1001", 6000, 400, 80), new("P1002", 600, 700, 80)]);
        // At 6000, 700 minutes is under the warning, so nothing is reported and the level drops.
        Assert.Empty(BudgetAlerts.Take(store));
        store.SetBudgets([new("P1001", 600, 400, 80), new("P1002", 600, 700, 80)]);
        Assert.Equal([("P1001", BudgetLevel.Over)], BudgetAlerts.Take(store).Select(a => (a.ProjectNumber, a.Level)));
    }
}
