using Xunit;

namespace Agent.Core.Tests;

public class DayGapsTests
{
    static readonly DateOnly Day = new(2025, 3, 12);
    static readonly Project[] Projects = [new("P1001", "Bakker"), new("P1002", "Jansen"), new("I900", "Intern")];
    static readonly AgentSettings Settings = new() { Examples = ["P1234"], InternalNumber = "I900" };
    static readonly ProjectMatcher Matcher = new(Settings.Pattern(), Projects);

    /// <summary>
    /// A project of "" marks a segment set by hand to no project.
    /// </summary>
    static Segment S(int hour, int minute, int minutes, string app, string? title, string? project = null) =>
        new(TestStore.At(Day, hour, minute), TestStore.At(Day, hour, minute).AddMinutes(minutes), app, title, null, project);

    static IReadOnlyList<DayGap> Gaps(IEnumerable<Segment> segments) =>
        DayGaps.Find(DayBuilder.Assign(segments, Matcher, Settings.DayOptions(Matcher)), Matcher.Find("I900"));

    [Fact]
    public void FindsAGapAndFillsItWithTheChosenProject()
    {
        using var temp = new TestStore();
        // The segments are stored so Choose can write the chosen project back.
        temp.Store.Save([S(9, 0, 30, "winword", "P1001 Offerte"), S(9, 30, 20, "chrome", "Nieuws"), S(9, 50, 10, "chrome", "Weer")]);
        var segments = temp.Store.Between(TestStore.At(Day, 0), TestStore.At(Day, 23));

        var gap = Assert.Single(Gaps(segments));
        // The two browser segments from 9:30 join into one 30-minute gap; P1001 is the work just
        // before it.
        Assert.Equal((TestStore.At(Day, 9, 30), TestStore.At(Day, 10), 30, "chrome", "Nieuws", "P1001"),
            (gap.Start, gap.End, gap.Minutes, gap.App, gap.Title, gap.Suggestion?.Number));

        DayGaps.Choose(temp.Store, gap, "P1002");

        segments = temp.Store.Between(TestStore.At(Day, 0), TestStore.At(Day, 23));
        Assert.Empty(Gaps(segments));
        // The segment matched by its title has no stored project and keeps null.
        Assert.Equal([null, "P1002", "P1002"], segments.Select(s => s.ProjectNumber));
    }

    [Fact]
    public void JoinsOnlyCloseOpenTimeAndSuggestsTheNearestNeighbour()
    {
        var gaps = Gaps([
            S(8, 0, 30, "winword", "P1002 Brief"),
            S(9, 0, 10, "chrome", "a"),
            S(9, 10, 10, "chrome", "b"),          // joins the run before it
            S(9, 21, 10, "chrome", "c"),          // a minute apart: a new gap
            S(9, 31, 5, "chrome", "d", ""),       // set to no project by hand: never open, ends the run
            S(9, 36, 5, "chrome", "e"),
            S(9, 50, 30, "winword", "P1001 Offerte"),
            S(13, 0, 10, "chrome", "f"),          // neighbours more than two hours away: no suggestion
        ]);

        // Gap c lies 19 minutes before P1001 and 51 after P1002, so P1001 is suggested; f is over
        // two hours from both.
        Assert.Equal(["a", "c", "e", "f"], gaps.Select(g => g.Title));
        Assert.Equal([20, 10, 5, 10], gaps.Select(g => g.Minutes));
        // The nearer neighbour wins; the internal project is never suggested.
        Assert.Equal(["P1002", "P1001", "P1001", null], gaps.Select(g => g.Suggestion?.Number));
    }
}
