using Xunit;

namespace Agent.Core.Tests;

public class PeriodApprovalTests
{
    static readonly DateOnly Monday = new(2025, 3, 10), Friday = new(2025, 3, 14);
    static readonly Project[] Projects = [new("P1001", "Bakker"), new("P1002", "Jansen")];
    static readonly AgentSettings Settings = new() { Examples = ["P1234"], OffScreenPercent = 0 };

    static Segment S(DateOnly day, int hour, int minutes, string app, string title) =>
        new(TestStore.At(day, hour), TestStore.At(day, hour).AddMinutes(minutes), app, title);

    [Fact]
    public void ShowsAWeeksDaysAndApprovesOnlyItsDrafts()
    {
        using var temp = new TestStore();
        var store = temp.Store;
        var thursday = Monday.AddDays(3);
        store.Save([
            S(Monday, 9, 60, "winword", "P1001 Offerte"),
            S(Monday.AddDays(1), 9, 60, "winword", "P1001 Offerte"),
            S(thursday, 9, 45, "winword", "P1002 Brief"),
            S(Friday, 9, 30, "chrome", "Nieuws"),
        ]);
        store.Approve(Monday.AddDays(1), [new(Monday.AddDays(1), "P1001", "Bakker", "Dossierwerk", 45, "Offerte")], TestStore.At(Friday, 8));
        store.LockDays([Monday.AddDays(2)]);
        var (from, to) = PeriodApproval.Week(Friday.AddDays(2));

        var days = PeriodApproval.Days(store, Projects, Settings, from, to, Friday);

        Assert.Equal(
            [PeriodDayState.Draft, PeriodDayState.Approved, PeriodDayState.Locked, PeriodDayState.Draft, PeriodDayState.Empty],
            days.Select(d => d.State));
        Assert.Equal([60, 45, 0, 45, 0], days.Select(d => d.Minutes));
        Assert.Equal(30, days[4].UnassignedMinutes);
        Assert.Equal(new ApprovedEntry(Monday, "P1001", "Bakker", "Dossierwerk", 60, ""), Assert.Single(days[0].Entries));

        // Thursday was locked by the server after the list was shown: it is left as it is.
        store.LockDays([thursday]);
        Assert.Equal([Monday], PeriodApproval.Approve(store, days, TestStore.At(Friday, 17)));
        Assert.Equal(days[0].Entries, store.Approved(Monday, Monday));
        Assert.Empty(store.Approved(thursday, thursday));
        Assert.Equal(PeriodDayState.Approved, PeriodApproval.Days(store, Projects, Settings, from, to, Friday)[0].State);
    }

    [Fact]
    public void WarnsAboutDraftsLeftThreeToFourWeeks()
    {
        var today = new DateOnly(2025, 3, 31);
        PeriodDay Day(int age, PeriodDayState state = PeriodDayState.Draft) => new(today.AddDays(-age), state, [], 0);
        PeriodDay[] days = [Day(31), Day(30), Day(25, PeriodDayState.Approved), Day(22), Day(21)];

        Assert.Equal([days[1], days[3]], PeriodApproval.OldDrafts(days, today));
        Assert.NotEqual("", PeriodApproval.OldDraftsWarning(days, today));
        Assert.Equal("", PeriodApproval.OldDraftsWarning([Day(21), Day(31), Day(25, PeriodDayState.Approved)], today));
    }
}
