using Xunit;

namespace Agent.Core.Tests;

public class SegmentImportTests
{
    static readonly TimeZoneInfo Amsterdam = TimeZoneInfo.FindSystemTimeZoneById("Europe/Amsterdam");

    static DateTimeOffset T(string text) => DateTimeOffset.Parse(text);

    [Fact]
    public void ImportsOldSegmentsBesideTheOwnOnes()
    {
        using var temp = new TestStore();
        var own = new Segment(T("2025-03-12T10:15:00+01:00"), T("2025-03-12T10:20:00+01:00"), "code", "Program.cs");
        temp.Store.Save([own]);
        string[] lines =
        [
            "2025-03-12T09:00;2025-03-12T09:30;excel",
            "2025-03-12T09:00;2025-03-12 10:00;WinWord ;P1001;Offerte; versie 2",
            "2025-03-12 10:00:00;2025-03-12T10:30:00;excel;;",
            "",
            "2025-03-12 11:00;2025-03-12 11:00;excel;;",
            "2025-03-12 12:00;2025-03-13 12:01;excel;;",
            "12:00;2025-03-12 13:00;excel",
            "2025-03-12 12:00;2025-03-12 13:00",
            "2025-03-12 12:00;2025-03-12 13:00; ;P1001",
            "2025-03-12 09:30;2025-03-12 09:45;chrome;;",
            "2025-03-30 01:30;2025-03-30 03:30;excel;;Zomertijd",
        ];

        var (segments, problems) = SegmentImport.Read(lines, Amsterdam);

        Assert.Equal(5, problems.Count);
        Assert.Equal(
        [
            new Segment(T("2025-03-12T09:00:00+01:00"), T("2025-03-12T10:00:00+01:00"), "winword", "Offerte; versie 2", null, "P1001"),
            new Segment(T("2025-03-12T10:00:00+01:00"), T("2025-03-12T10:30:00+01:00"), "excel", null),
            new Segment(T("2025-03-12T09:30:00+01:00"), T("2025-03-12T09:45:00+01:00"), "chrome", null),
            new Segment(T("2025-03-30T01:30:00+01:00"), T("2025-03-30T03:30:00+02:00"), "excel", "Zomertijd"),
        ], segments);

        // What overlaps time already there is skipped whole; of two imports the earlier wins.
        Assert.Equal((2, 2), temp.Store.Import(segments));
        Assert.Equal([segments[0], own, segments[3]], temp.Store.Between(T("2025-03-01T00:00:00Z"), T("2025-04-01T00:00:00Z")));
        Assert.Equal("P1001", Assert.Single(temp.Store.ChosenBetween(T("2025-03-12T00:00:00Z"), T("2025-03-13T00:00:00Z"))).ProjectNumber);
    }
}
