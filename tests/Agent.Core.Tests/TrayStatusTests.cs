using System.Globalization;
using Xunit;

namespace Agent.Core.Tests;

public class TrayStatusTests
{
    static readonly DateOnly Day = new(2025, 3, 12);
    static readonly Project[] Projects = [new("P1001", "Bakker"), new("P1002", "Jansen"), new("I900", "Intern")];
    static readonly AgentSettings Settings = new() { Examples = ["P1234"], InternalNumber = "I900", OffScreenPercent = 0 };
    static readonly ProjectMatcher Matcher = new(Settings.Pattern(), Projects);

    static Segment S(DateOnly day, int hour, int minute, int minutes, string app, string title) =>
        new(TestStore.At(day, hour, minute), TestStore.At(day, hour, minute).AddMinutes(minutes), app, title);

    [Fact]
    public void ShowsWhatIsWorkedOnNowAndToday()
    {
        Segment[] today =
        [
            S(Day, 9, 0, 30, "winword", "P1001 Offerte - Word"),
            S(Day, 9, 35, 15, "winword", "P1001 Offerte - Word"),
            S(Day, 9, 50, 10, "excel", "P1002 Begroting"),
            S(Day, 10, 0, 20, "winword", "P1001 Brief - Word"),
            S(Day, 10, 20, 2, "winword", "P1001 Brief - Word"),
            S(Day, 10, 30, 10, "chrome", "Nieuws"),
        ];
        var current = S(Day, 10, 20, 10, "winword", "P1001 Brief - Word");
        var options = Settings.DayOptions(Matcher, Day);

        var assigned = TrayStatus.Assigned(today, current, Matcher, options);

        Assert.Equal(6, assigned.Count);
        var now = TrayStatus.Now(assigned, current);
        Assert.Equal(("P1001", "Word", "Brief", TestStore.At(Day, 10, 0)), (now?.Project?.Number, now?.App, now?.Detail, now?.Since));
        // A gap of five minutes keeps the run going; six, or another project, ends it.
        Assert.Equal(TestStore.At(Day, 9), TrayStatus.Now(assigned, today[1])?.Since);
        var later = S(Day, 10, 28, 4, "winword", "P1001 Brief - Word");
        Assert.Equal(later.Start, TrayStatus.Now(TrayStatus.Assigned(today[..5], later, Matcher, options), later)?.Since);

        var summary = TrayStatus.Today(assigned, Matcher.Find("I900"));
        Assert.Equal([("P1001", 45), ("P1002", 10), ("P1001", 30), ("I900", 10)], summary.Blocks.Select(b => (b.Project?.Number, b.Minutes)));
        Assert.Equal((2, 10), (summary.ProjectCount, summary.UnassignedMinutes));
    }

    [Fact]
    public void NamesTheDaysWaitingForApproval()
    {
        string F(DateOnly day) => day.ToString(Strings.FormatWeekdayDayMonth, CultureInfo.CurrentCulture);
        PeriodDay D(int offset, int minutes) => new(Day.AddDays(offset), PeriodDayState.Draft, [new(Day, "P1001", "", "", minutes, "")], 0);

        Assert.Equal("", TrayStatus.WaitingDetail([]));
        var two = TrayStatus.WaitingDetail([D(0, 60), D(1, 65)]);
        Assert.True(two.StartsWith($"{F(Day)}, {F(Day.AddDays(1))}") && two.EndsWith("2:05"), two);
        var four = TrayStatus.WaitingDetail([D(0, 60), D(1, 60), D(2, 60), D(5, 60)]);
        Assert.True(four.Contains(F(Day)) && four.Contains(F(Day.AddDays(5))) && !four.Contains(F(Day.AddDays(1))) && four.EndsWith("4:00"), four);
    }

    [Fact]
    public void DrawsTheWeekAndFindsTheDaysWaiting()
    {
        using var temp = new TestStore();
        var store = temp.Store;
        DateOnly monday = new(2025, 3, 10), sunday = monday.AddDays(6);
        store.Save([
            S(monday.AddDays(-9), 9, 0, 60, "winword", "P1001"),
            S(monday.AddDays(-7), 9, 0, 60, "winword", "P1001"),
            S(monday, 9, 0, 60, "winword", "P1001"),
            S(monday.AddDays(2), 9, 0, 60, "winword", "P1001"),
            S(sunday, 9, 0, 60, "winword", "P1001"),
        ]);
        store.Approve(monday, [new(monday, "P1001", "Bakker", "Dossierwerk", 60, "")], TestStore.At(monday, 17));
        store.LockDays([monday.AddDays(3)]);

        var week = WeekStrip.Days(store, Projects, Settings, monday.AddDays(2), sunday);

        // An empty Saturday is left out; Sunday, today, is still running.
        Assert.Equal([monday, monday.AddDays(1), monday.AddDays(2), monday.AddDays(3), monday.AddDays(4), sunday], week.Select(d => d.Day));
        Assert.Equal([StripState.Approved, StripState.Empty, StripState.Draft, StripState.Locked, StripState.Empty, StripState.Running], week.Select(d => d.State));
        Assert.Equal([StripState.Future, StripState.Future, StripState.Future, StripState.Future, StripState.Future, StripState.Future],
            WeekStrip.Days(store, Projects, Settings, sunday.AddDays(6), sunday).Select(d => d.State));
        Assert.Equal([monday.AddDays(-7), monday.AddDays(2)], WeekStrip.Waiting(store, Projects, Settings, sunday).Select(d => d.Day));
    }
}
