using Xunit;

namespace Agent.Core.Tests;

public class DevelopmentTests
{
    static readonly DateOnly Day = new(2025, 3, 12);
    static readonly Project[] Projects = [new("P2001", "Agent"), new("I900", "Intern")];
    static readonly DevelopmentRule Agent = new("Agent", Folders: [@"C:\src\agent"], Apps: ["devenv"], ProjectNumber: "P2001");
    static readonly AgentSettings Settings = new() { Examples = ["P1234"], OffScreenPercent = 0, DevelopmentRules = [Agent] };
    static readonly ProjectMatcher Matcher = new(Settings.Pattern(), Projects);

    static Segment S(DateOnly day, int hour, int minutes, string app, string? title, string? document) =>
        new(TestStore.At(day, hour), TestStore.At(day, hour).AddMinutes(minutes), app, title, document);

    [Fact]
    public void BooksASegmentAsDevelopmentAndRemembersItsFolder()
    {
        using var temp = new TestStore();
        var tool = S(Day, 10, 30, "rider64", "Main.cs - tool", @"C:\work\tool\Main.cs");
        // The code segment lies in the rule's folder; the Rider one is outside it until booked.
        temp.Store.Save([S(Day, 9, 60, "code", "Program.cs", @"C:\src\agent\Program.cs"), tool]);

        var target = Assert.Single(DevelopmentActions.Targets(Settings, Matcher));
        DevelopmentActions.Book(temp.Store, [tool.Start], target);
        var offer = DevelopmentActions.Offer(target.Rule, DevelopmentActions.Segments(temp.Store, Day, [tool.Start]));

        // The offered folder is the booked document's folder, with no program.
        Assert.Equal(new RememberOffer("Agent", @"C:\work\tool", null), offer);
        var draft = Assert.Single(DayBuilder.Build(temp.Store.Between(TestStore.At(Day, 0), TestStore.At(Day, 23)), Matcher, Settings.DayOptions(Matcher, Day)));
        // 60 minutes in the folder plus the 30 booked make one 90-minute development entry.
        Assert.Equal(("P2001", "Ontwikkeling", 90, "Agent"), (draft.Project.Number, draft.Activity, draft.Minutes, draft.Development?.Name));

        // Remembered, the folder's work is development from now on.
        var remembered = offer!.Apply(Settings);
        var next = Day.AddDays(1);
        var assigned = DayBuilder.Assign([S(next, 9, 30, "rider64", "Other.cs", @"C:\work\tool\Other.cs")], Matcher, remembered.DayOptions(Matcher, next)).Single();
        Assert.Equal(("P2001", "Agent"), (assigned.Project.Number, assigned.Development?.Rule.Name));
    }

    [Fact]
    public void OffersOnlyWhatTheRuleDoesNotKnowYet()
    {
        // A file below the rule's folder is already known, so nothing is offered.
        Assert.Null(DevelopmentActions.Offer(Agent, [S(Day, 9, 30, "rider64", "x", @"C:\src\agent\tests\x.cs")]));
        // Without a folder, the program with the most time is offered.
        var offer = DevelopmentActions.Offer(Agent, [S(Day, 9, 10, "Pwsh", "build", null), S(Day, 10, 30, "WindowsTerminal", "git", "")]);
        Assert.Equal(new RememberOffer("Agent", null, "WindowsTerminal"), offer);
        // Program names compare without case, so DEVENV is known.
        Assert.Null(DevelopmentActions.Offer(Agent, [S(Day, 9, 30, "DEVENV", "Solution", null)]));

        var settings = offer!.Apply(Settings);
        // Offered programs are stored in lower case.
        Assert.Equal(["devenv", "windowsterminal"], settings.DevelopmentRules[0].Apps);
        // Applying an offer that is already in place returns the very same settings.
        Assert.Same(settings, offer.Apply(settings));
    }

    [Fact]
    public void ClaudeWorkInTheRulesFolderIsNotTestedWithItsOwnProject()
    {
        // The document carries the project and the working folder after "|map:".
        var claude = S(Day, 9, 30, ClaudeTranscript.App, "Fix", @"P2001 Agent|map:C:\src\agent");

        var draft = Assert.Single(DayBuilder.Build([], Matcher, Settings.DayOptions(Matcher, Day) with { Claude = [claude] }));

        Assert.Equal(("P2001", "Agent"), (draft.Project.Number, draft.Development?.Name));
        Assert.Empty(draft.TestedWith);
    }

    [Theory]
    [InlineData("code", "x", @"C:\src\agent\x.cs", "Agent")]
    [InlineData("bash", "x", "cd /c/src/agent/lib && make", "Agent")]
    [InlineData("code", "x", @"C:\src\agents\x.cs", null)]
    [InlineData("DevEnv", "Oplossing", null, "Agent")]
    [InlineData("chrome", "my-api docs", null, "Api")]
    [InlineData("chrome", "rapid docs", null, null)]
    public void RecognisesDevelopmentByProgramFolderOrWord(string app, string title, string? document, string? rule)
    {
        var matcher = new DevelopmentMatcher([Agent, new DevelopmentRule("Api", TitleWords: ["API"]), new DevelopmentRule(" ", Apps: ["chrome"])],
            Matcher, Matcher.Find("I900"));

        var match = matcher.Match(S(Day, 9, 10, app, title, document));

        Assert.Equal(rule, match?.Rule.Rule.Name);
        // The Api rule names no project, so it falls back to the internal one.
        if (rule == "Api") Assert.Equal("I900", match!.Value.Rule.Project?.Number);
    }
}
