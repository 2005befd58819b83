using Xunit;

namespace Agent.Core.Tests;

public class ClaudeSweepTests
{
    static readonly NumberPattern Pattern = NumberPattern.FromExamples(["P1001"]);
    static readonly DateTimeOffset Nine = new(2025, 3, 12, 9, 0, 0, TimeSpan.Zero);

    static string Line(string type, DateTimeOffset at, string content) =>
        $$$"""{"type":"{{{type}}}","timestamp":"{{{at:O}}}","cwd":"C:\\work\\P1001 Bakker","message":{"content":{{{content}}}}}""";

    static string Prompt(DateTimeOffset at) => Line("user", at, "\"Fix the report of P1001\"");

    static string Tool(DateTimeOffset at) => Line("assistant", at, """[{"type":"tool_use","input":{"file_path":"C:\\work\\P1001 Bakker\\report.docx"}}]""");

    [Fact]
    public void ReadsASessionWithItsHelperAndRereadsOnlyWhenAFileChanged()
    {
        using var temp = new TestStore();
        // Transcripts are looked for under .claude/projects below the given folder.
        var project = Directory.CreateDirectory(Path.Combine(temp.Folder, ".claude", "projects", "C--work-P1001"));
        File.WriteAllLines(Path.Combine(project.FullName, "s1.jsonl"), [Prompt(Nine), Tool(Nine.AddMinutes(10))]);
        // A helper's transcript sits in s1/subagents, beside the session's own s1.jsonl.
        var helper = Path.Combine(Directory.CreateDirectory(Path.Combine(project.FullName, "s1", "subagents")).FullName, "agent-a.jsonl");
        // Only the helper works on until 9:20, so the span's end shows the helper was read.
        File.WriteAllLines(helper, [Tool(Nine.AddMinutes(20))]);

        Assert.Equal(1, ClaudeSweep.Run(temp.Store, Pattern, temp.Folder));
        var span = Assert.Single(temp.Store.ClaudeBetween(Nine.AddHours(-1), Nine.AddHours(1)));
        Assert.Equal((Nine, Nine.AddMinutes(20)), (span.Start, span.End));
        Assert.Contains("P1001", span.Document);

        // Nothing changed since the last run, so nothing is reread.
        Assert.Equal(0, ClaudeSweep.Run(temp.Store, Pattern, temp.Folder));

        File.AppendAllLines(helper, [Tool(Nine.AddMinutes(30))]);
        // The write time is moved a minute ahead so the change shows even when the append lands
        // within the previous write's timestamp.
        File.SetLastWriteTimeUtc(helper, DateTime.UtcNow.AddMinutes(1));
        Assert.Equal(1, ClaudeSweep.Run(temp.Store, Pattern, temp.Folder));
        // The session is reread into the same single span, now ending at 9:30.
        Assert.Equal(Nine.AddMinutes(30), Assert.Single(temp.Store.ClaudeBetween(Nine.AddHours(-1), Nine.AddHours(1))).End);
    }
}
