using Xunit;

namespace Agent.Core.Tests;

public class DayApprovalTests
{
    static readonly DateOnly Day = new(2025, 3, 12);

    [Fact]
    public void ApprovesADayAndOffersItForPushingUntilPushed()
    {
        using var temp = new TestStore();
        var store = temp.Store;
        // A row whose time was raised from 60 to 90 minutes takes its WBSO minutes along.
        var (wbso, minutes, doubt) = WbsoActions.Approve("W-1", "P1001", 60, 30, 10, "P1001", 90, null);
        ApprovedEntry[] entries =
        [
            new(Day, "P1001", "Bakker", "Ontwikkeling", 90, "Bouw", Development: "Agent", Wbso: wbso, WbsoMinutes: minutes, WbsoDoubtMinutes: doubt),
            new(Day, "P1002", "Jansen", "Overleg", 30, "", Extra: true),
        ];

        store.Approve(Day, entries, TestStore.At(Day, 17));

        Assert.Equal(entries, store.Approved(Day, Day));
        Assert.Equal(45, store.Approved(Day, Day)[0].WbsoMinutes);
        var stamp = TestStore.At(Day, 17).ToUnixTimeMilliseconds();
        Assert.Equal([(Day, stamp)], store.PendingDays());
        store.MarkPushed(Day, stamp);
        Assert.Empty(store.PendingDays());

        // Approving again replaces the day and offers it again.
        store.Approve(Day, entries[..1], TestStore.At(Day, 18));
        Assert.Single(store.Approved(Day, Day));
        Assert.Equal([Day], store.PendingDays().Select(p => p.Day));

        Assert.False(store.IsLocked(Day));
        store.LockDays([Day, Day]);
        Assert.True(store.IsLocked(Day));
        Assert.False(store.IsLocked(Day.AddDays(1)));
    }

    [Theory]
    [InlineData("W-1", "P1001", 60, 30, 20, "P1001", 60, null, "W-1", 30, 20)]
    // Yes moves the doubt into the WBSO minutes, no drops it.
    [InlineData("W-1", "P1001", 60, 30, 20, "p1001", 60, true, "W-1", 50, 0)]
    [InlineData("W-1", "P1001", 60, 30, 20, "P1001", 60, false, "W-1", 30, 0)]
    // Lowered time: the minutes scale, and never pass the approved minutes.
    [InlineData("W-1", "P1001", 100, 80, 40, "P1001", 50, true, "W-1", 50, 0)]
    [InlineData("W-1", "P1001", 100, 80, 40, "P1001", 100, null, "W-1", 80, 20)]
    // Another project, no time or no WBSO project: nothing.
    [InlineData("W-1", "P1001", 60, 30, 20, "P1002", 60, null, "", 0, 0)]
    [InlineData("W-1", "P1001", 60, 30, 20, "P1001", 0, null, "", 0, 0)]
    [InlineData("", "P1001", 60, 30, 20, "P1001", 60, true, "", 0, 0)]
    public void GivesTheApprovedRowItsWbsoMinutes(string wbso, string draftNumber, int draftMinutes, int wbsoMinutes, int doubtMinutes,
        string number, int minutes, bool? decision, string expectedWbso, int expectedMinutes, int expectedDoubt)
    {
        Assert.Equal((expectedWbso, expectedMinutes, expectedDoubt),
            WbsoActions.Approve(wbso, draftNumber, draftMinutes, wbsoMinutes, doubtMinutes, number, minutes, decision));
    }
}
