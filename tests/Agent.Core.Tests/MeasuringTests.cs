using Xunit;

namespace Agent.Core.Tests;

public class MeasuringTests
{
    static readonly DateOnly Day = new(2025, 3, 12);

    static Sample At(int minute, string app, int idleMinutes = 0) =>
        new(TestStore.At(Day, 9, minute), app, app + " - Offerte P1001", TimeSpan.FromMinutes(idleMinutes));

    static Segment Piece(int from, int to, string app) =>
        new(TestStore.At(Day, 9, from), TestStore.At(Day, 9, to), app, app + " - Offerte P1001");

    [Fact]
    public void SamplesAcrossAnIdleStretchAndAGapAreSavedAsSegmentsAndReadBack()
    {
        using var temp = new TestStore();
        var segmenter = new Segmenter();
        // Word until 9:02, then five idle minutes: cut back to where idling began. Excel from 9:08,
        // then six minutes without samples: cut at its last sample. Excel again from 9:15.
        foreach (var sample in new[]
        {
            At(0, "winword"), At(1, "winword"), At(2, "winword"), At(4, "winword", 2), At(6, "winword", 4),
            At(7, "winword", 5), At(8, "excel"), At(9, "excel"), At(15, "excel"), At(16, "excel"),
        })
            segmenter.Add(sample);
        segmenter.Flush(TestStore.At(Day, 9, 16));
        temp.Store.Save(segmenter.TakeFinal(TestStore.At(Day, 9, 20)));

        Assert.Empty(segmenter.Completed);
        Assert.Equal([Piece(0, 2, "winword"), Piece(8, 9, "excel"), Piece(15, 16, "excel")],
            temp.Reopen().Between(TestStore.At(Day, 0), TestStore.At(Day, 23)));
    }

    [Fact]
    public void HostForwardsAGoodMessageAndAnswersFalseToABadOne()
    {
        const string good = """{"browser":"chrome","domein":"example.com","kenmerken":["P1001"]}""";
        const string bad = """{"browser":"firefox","domein":"example.com"}""";
        var input = new MemoryStream();
        NativeMessaging.Write(input, good);
        NativeMessaging.Write(input, bad);
        input.Position = 0;
        var output = new MemoryStream();
        var forwarded = new List<string>();

        Assert.Equal(0, BrowserHost.Run(input, output, json => { forwarded.Add(json); return true; }));

        output.Position = 0;
        Assert.Equal([good], forwarded);
        Assert.Equal("""{"ok":true}""", NativeMessaging.Read(output));
        Assert.Equal("""{"ok":false}""", NativeMessaging.Read(output));
        Assert.Null(NativeMessaging.Read(output));
    }
}
