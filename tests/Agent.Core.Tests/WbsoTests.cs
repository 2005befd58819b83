using Xunit;

namespace Agent.Core.Tests;

public class WbsoTests
{
    static readonly Project[] Projects = [new("P1001", "Bakker"), new("P2001", "Agent")];
    static readonly AgentSettings Settings = new()
    {
        Examples = ["P1234"], OffScreenPercent = 0,
        DevelopmentRules = [new DevelopmentRule("Agent", Folders: [@"C:\src\agent"], TitleWords: ["agent"], ProjectNumber: "P2001")],
    };
    static readonly ProjectMatcher Matcher = new(Settings.Pattern(), Projects);
    static readonly WbsoProject Research = new("W-1", "Agent-onderzoek", new(2025, 1, 1), new(2025, 12, 31), [" agent"]);

    /// <summary>An hour of code, half an hour of reading and a quarter of a demo on the development.</summary>
    static void Work(LocalStore store, DateOnly day)
    {
        var at = TestStore.At(day, 9);
        store.Save([
            new(at, at.AddHours(1), "code", "Program.cs - Visual Studio Code", @"C:\src\agent\Program.cs"),
            new(at.AddHours(1), at.AddMinutes(90), "chrome", "agent issues - Chrome"),
            new(at.AddMinutes(90), at.AddMinutes(105), "powerpnt", "agent demo.pptx - PowerPoint"),
        ]);
    }

    static IReadOnlyList<DraftEntry> Build(LocalStore store, DateOnly day) => DayBuilder.Build(
        store.Between(TestStore.At(day, 0), TestStore.At(day, 23)), Matcher, Settings.DayOptions(Matcher, day, store));

    [Fact]
    public void ClassifiesTheDevelopmentTimeOfADay()
    {
        using var temp = new TestStore();
        temp.Store.SetWbsoProjects([Research]);
        var day = new DateOnly(2025, 3, 12);
        Work(temp.Store, day);
        // The same work a day before the WBSO project starts checks that the start date is
        // respected.
        Work(temp.Store, new DateOnly(2024, 12, 31));

        var draft = Assert.Single(Build(temp.Store, day));
        // The 105 minutes are the hour of code, the half hour in the browser and the quarter hour
        // of demo. Only the code hour is research and the browser half hour doubt, so the demo
        // counts for neither.
        Assert.Equal(("P2001", "Ontwikkeling", 105, "W-1", 60, 30),
            (draft.Project.Number, draft.Activity, draft.Minutes, draft.Wbso, draft.WbsoMinutes, draft.WbsoDoubtMinutes));
        // Before the WBSO project ran, the same work counts for none.
        draft = Assert.Single(Build(temp.Store, new DateOnly(2024, 12, 31)));
        Assert.Equal((null, 0, 0), (draft.Wbso, draft.WbsoMinutes, draft.WbsoDoubtMinutes));
    }

    [Theory]
    [InlineData("claude (zelfstandig)", "Program.cs", -1, WbsoKind.None)]
    [InlineData("outlook", "Program.cs", -1, WbsoKind.Other)]
    [InlineData("code", "opname demo.mp4", -1, WbsoKind.Other)]
    [InlineData("rider64", "Notities", -1, WbsoKind.Research)]
    [InlineData("chrome", "Main.cs - GitHub", -1, WbsoKind.Research)]
    // A domain is no code file: ".c" does not end "bol.com".
    [InlineData("chrome", "Bestelling - www.bol.com", -1, WbsoKind.Doubt)]
    // Work within a quarter of an hour of Claude's counts as research.
    [InlineData("chrome", "Notities", 15, WbsoKind.Research)]
    [InlineData("chrome", "Notities", 21, WbsoKind.Doubt)]
    public void ClassifiesASegment(string app, string title, int claudeStartsAfter, WbsoKind kind)
    {
        var at = DateTimeOffset.Parse("2025-03-12T10:00:00+01:00");
        // Claude runs from the given minute to 10:45, and the segment ends at 10:05. A start at 15
        // leaves a 10-minute gap, which is research; a start at 21 leaves 16 minutes, which is
        // doubt.
        Segment[] claude = claudeStartsAfter < 0 ? [] : [new(at.AddMinutes(claudeStartsAfter), at.AddMinutes(45), "claude (zelfstandig)", "x")];
        Assert.Equal(kind, WbsoClassifier.Classify(new(at, at.AddMinutes(5), app, title), claude));
    }

    [Fact]
    public void RemindsOnceADayOfDaysCloseToOrPastTheirDeadline()
    {
        using var temp = new TestStore();
        var store = temp.Store;
        var friday = new DateOnly(2025, 3, 28);
        // Eleven, ten, seven and six working days ago.
        DateOnly late = new(2025, 3, 13), soon = new(2025, 3, 14), soonest = new(2025, 3, 19), early = new(2025, 3, 20), approved = new(2025, 3, 17);
        Assert.Empty(WbsoDeadline.Due(store, Projects, Settings, friday));
        store.SetWbsoProjects([Research]);
        foreach (var day in new[] { late, soon, soonest, early, approved }) Work(store, day);
        store.Approve(approved, [new(approved, "P2001", "Agent", "Ontwikkeling", 105, "", Wbso: "W-1", WbsoMinutes: 60)], TestStore.At(friday, 8));

        var due = WbsoDeadline.Due(store, Projects, Settings, friday);
        Assert.Equal([late, soon, soonest], due.Select(d => d.Day));
        Assert.Equal([WbsoTerm.Late, WbsoTerm.Soon, WbsoTerm.Soon], due.Select(d => WbsoDeadline.Term(d, friday)));
        Assert.Equal(new DateOnly(2025, 3, 27), WbsoDeadline.Deadline(late));

        // A second notice on the same day is empty, and the following Monday brings it back.
        Assert.NotEqual("", WbsoDeadline.TakeNotice(store, Projects, Settings, friday));
        Assert.Equal("", WbsoDeadline.TakeNotice(store, Projects, Settings, friday));
        Assert.NotEqual("", WbsoDeadline.TakeNotice(store, Projects, Settings, friday.AddDays(3)));
    }

    [Fact]
    public void BackfillsTheWbsoMinutesOfDaysApprovedBefore()
    {
        using var temp = new TestStore();
        var store = temp.Store;
        DateOnly measured = new(2025, 3, 10), forgotten = new(2025, 3, 11), open = new(2025, 3, 12), locked = new(2025, 3, 13);
        // The forgotten day is approved without measurements. The locked day is measured but must
        // stay out of the plan.
        foreach (var day in new[] { measured, open, locked }) Work(store, day);
        store.Approve(measured, [
            new(measured, "P1001", "Bakker", "Dossierwerk", 30, ""),
            new(measured, "P2001", "Agent", "Ontwikkeling", 120, "", Development: "Agent"),
        ], TestStore.At(measured, 17));
        store.Approve(forgotten, [new(forgotten, "P2001", "Agent", "Ontwikkeling", 60, "")], TestStore.At(forgotten, 17));
        store.LockDays([locked]);
        store.MarkPushed(measured, TestStore.At(measured, 17).ToUnixTimeMilliseconds());

        var plan = WbsoBackfill.Plan(store, Projects, Settings, [Research], measured, locked);

        Assert.Equal([measured, forgotten, open], plan.Select(d => d.Day));
        // The measured shares are laid over the approved minutes; without measurements all is doubt.
        Assert.Equal([(1, "W-1", 70, 35, WbsoBackfillSource.Measurements)],
            plan[0].Lines.Select(l => (l.Line, l.After.Wbso, l.After.WbsoMinutes, l.After.WbsoDoubtMinutes, l.Source)));
        Assert.Equal([(0, "W-1", 0, 60, WbsoBackfillSource.AllDoubt)],
            plan[1].Lines.Select(l => (l.Line, l.After.Wbso, l.After.WbsoMinutes, l.After.WbsoDoubtMinutes, l.Source)));
        Assert.Equal((true, 60, 30), (plan[2].Open, plan[2].OpenResearch, plan[2].OpenDoubt));
        // The 120 approved minutes show as 2:00, 70 as 1:10 and 35 as 0:35.
        Assert.Contains(WbsoBackfill.Report(plan), l => l.Contains("2:00") && l.Contains("1:10") && l.Contains("0:35"));

        // One line is written on each of the two approved days.
        Assert.Equal(2, WbsoBackfill.Apply(store, plan));
        Assert.Equal(("W-1", 70, 35), store.Approved(measured, measured).Select(e => (e.Wbso, e.WbsoMinutes, e.WbsoDoubtMinutes)).Last());
        Assert.Equal("", store.Approved(measured, measured)[0].Wbso);
        // The day was pushed before; after the backfill it must be pending again.
        Assert.Contains(store.PendingDays(), p => p.Day == measured);
        // A second run finds nothing left to fill in.
        Assert.Equal([open], WbsoBackfill.Plan(store, Projects, Settings, [Research], measured, locked).Select(d => d.Day));
    }
}
