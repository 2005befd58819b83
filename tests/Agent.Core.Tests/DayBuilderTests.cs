using Xunit;

namespace Agent.Core.Tests;

public class DayBuilderTests
{
    static readonly DateOnly Wednesday = new(2025, 3, 12);
    static readonly Project[] Projects = [new("P1001", "Bakker"), new("P1002", "Jansen"), new("I900", "Intern")];
    /// <summary>
    /// No off-screen surcharge, so booked minutes follow screen time.
    /// </summary>
    static readonly AgentSettings Settings = new() { Examples = ["P1234"], OffScreenPercent = 0 };
    static readonly ProjectMatcher Matcher = new(Settings.Pattern(), Projects);

    static Segment S(int hour, int minute, int minutes, string app, string? title, string? document = null, DateOnly? day = null)
    {
        var start = TestStore.At(day ?? Wednesday, hour, minute);
        return new Segment(start, start.AddMinutes(minutes), app, title, document);
    }

    /// <summary>
    /// Each draft shows as project/activity:minutes, with "!" for a fixed entry.
    /// </summary>
    static string Show(IEnumerable<DraftEntry> drafts) =>
        string.Join(" ", drafts.Select(d => $"{d.Project?.Number}/{d.Activity}:{d.Minutes}{(d.Fixed ? "!" : "")}"));

    [Fact]
    public void BuildsADayFromItsSegments()
    {
        var settings = Settings with { InternalNumber = "I900", DailyEntryMinutes = 15, OffScreenPercent = 1 };
        Segment[] day =
        [
            S(9, 0, 60, "winword", "P1001 Offerte - Word"),
            S(10, 0, 30, "excel", "Begroting.xlsx - Excel", @"C:\Dossiers\P1002 Jansen\Begroting.xlsx"),
            S(10, 30, 30, "outlook", "Vraag over P1002"),
            S(11, 0, 20, "chrome", "Nieuws"),
        ];

        var drafts = DayBuilder.Build(day, Matcher, settings.DayOptions(Matcher, Wednesday));

        // With 1% added, 141.4 minutes round to nine quarters; the 20 news minutes become 20.2 and
        // are booked as 15.
        Assert.Equal("I900/Dossierwerk:15! P1001/Dossierwerk:60 P1002/Dossierwerk:30 P1002/Correspondentie:30 I900/Dossierwerk:15", Show(drafts));
        Assert.Equal(
            [DraftSourceKind.Found, DraftSourceKind.Found, DraftSourceKind.Found, DraftSourceKind.Internal],
            drafts.Skip(1).Select(d => Assert.Single(d.Sources).Kind));
        Assert.Equal([day[0].Start], drafts[1].Starts);
    }

    [Fact]
    public void AssignsByTitleThenDocumentThenTheProgramsLastProject()
    {
        var options = (Settings with { InternalNumber = "I900" }).DayOptions(Matcher);
        Segment[] day =
        [
            S(9, 0, 10, "winword", "P9999 en P1001"),
            S(9, 15, 5, "winword", "Document1"),
            S(9, 20, 10, "excel", "Blad1", @"C:\P1002\Begroting.xlsx"),
            S(9, 30, 10, "chrome", "Nieuws"),
            S(9, 50, 5, "excel", "Blad2"),
        ];

        var assigned = DayBuilder.Assign(day, Matcher, options).ToList();

        // An unknown number is passed over; a program keeps its project over a short break only.
        Assert.Equal(["P1001", "P1001", "P1002", "I900", "I900"], assigned.Select(a => a.Project?.Number));
        Assert.Equal(["P9999 en P1001", null, @"C:\P1002\Begroting.xlsx", null, null], assigned.Select(a => a.Source));
        Assert.Equal([false, false, false, true, true], assigned.Select(a => a.Internal));
        // Without an internal project, unmatched time stays without one.
        Assert.Null(DayBuilder.Assign([day[3]], Matcher, Settings.DayOptions(Matcher)).Single().Project);
    }

    [Theory]
    // The day is rounded as a whole; its leftover units go to the largest remainders.
    [InlineData(0, 0, 0, "P1001/Dossierwerk:60 P1001/Overleg:30 P1002/Dossierwerk:30 P1002/Correspondentie:15 /:30")]
    // An entry under the minimum joins its project's largest.
    [InlineData(0, 0, 15, "P1001/Dossierwerk:60 P1001/Overleg:30 P1002/Dossierwerk:45 /:30")]
    // The surcharge raises the screen time, not the agenda time.
    [InlineData(50, 0, 0, "P1001/Dossierwerk:90 P1001/Overleg:30 P1002/Dossierwerk:60 P1002/Correspondentie:15 /:30")]
    // Past the day cap all matched work is scaled down; the unmatched time is not.
    [InlineData(0, 1, 0, "P1001/Dossierwerk:30 P1001/Overleg:15 P1002/Dossierwerk:15 /:30")]
    public void RoundsScalesCapsAndMergesTheDay(int offScreenPercent, double dayCapHours, int minEntryMinutes, string expected)
    {
        var settings = Settings with { OffScreenPercent = offScreenPercent, DayCapHours = dayCapHours, MinEntryMinutes = minEntryMinutes };
        Segment[] day =
        [
            S(9, 0, 62, "winword", "P1001"),
            S(10, 2, 38, "winword", "P1002"),
            S(10, 40, 11, "outlook", "P1002"),
            S(11, 0, 25, "chrome", "Nieuws"),
            S(13, 0, 30, "agenda", "Overleg P1001"),
        ];

        Assert.Equal(expected, Show(DayBuilder.Build(day, Matcher, settings.DayOptions(Matcher, Wednesday))));
    }

    [Fact]
    public void AddsTheDailyEntryOnlyToAWorkdayWithMatchedWork()
    {
        var settings = Settings with { InternalNumber = "I900", DailyEntryMinutes = 30, DailyEntryActivity = "Administratie" };
        Segment[] work = [S(9, 0, 60, "winword", "P1001")];

        Assert.Equal("I900/Administratie:30! P1001/Dossierwerk:60", Show(DayBuilder.Build(work, Matcher, settings.DayOptions(Matcher, Wednesday))));
        // An empty day gets no daily entry.
        Assert.Empty(DayBuilder.Build([], Matcher, settings.DayOptions(Matcher, Wednesday)));
        var saturday = new DateOnly(2025, 3, 15);
        // Saturday gets no daily entry unless DailyEntryWeekdaysOnly is off.
        Assert.Equal("P1001/Dossierwerk:60", Show(DayBuilder.Build([S(9, 0, 60, "winword", "P1001", day: saturday)], Matcher, settings.DayOptions(Matcher, saturday))));
        Assert.Equal("I900/Administratie:30! P1001/Dossierwerk:60", Show(DayBuilder.Build([S(9, 0, 60, "winword", "P1001", day: saturday)], Matcher,
            (settings with { DailyEntryWeekdaysOnly = false }).DayOptions(Matcher, saturday))));
    }

    [Fact]
    public void LearnsTheProjectChosenByHandForTheSameDocument()
    {
        using var temp = new TestStore();
        var day = DateOnly.FromDateTime(DateTime.Today).AddDays(-1);
        var chosen = S(9, 0, 60, "winword", "Notulen.docx - Word", @"C:\Docs\Notulen.docx", day);
        temp.Store.Save([chosen, S(11, 0, 30, "winword", "Notulen.docx - Word", @"C:\Docs\Notulen.docx", day)]);
        // Only the first Notulen segment is chosen by hand; the second is learned from it,
        // together 90 minutes.
        temp.Store.SetProject([chosen.Start], "P1002");
        var segments = temp.Store.Between(TestStore.At(day, 0), TestStore.At(day, 23));

        var drafts = DayBuilder.Build(segments, Matcher, Settings.DayOptions(Matcher, day, temp.Store));

        var draft = Assert.Single(drafts);
        Assert.Equal(("P1002", 90), (draft.Project.Number, draft.Minutes));
        Assert.Equal([DraftSourceKind.Manual, DraftSourceKind.Learned], draft.Sources.Select(s => s.Kind).Order());
        Assert.Contains(@"C:\Docs\Notulen.docx", draft.Reasons);
        // Without learning, the second segment stays unmatched.
        Assert.Equal("P1002/Dossierwerk:60 /:30", Show(DayBuilder.Build(segments, Matcher,
            (Settings with { LearnFromChoices = false }).DayOptions(Matcher, day, temp.Store))));
    }
}
