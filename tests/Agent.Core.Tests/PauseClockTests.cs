using Xunit;

namespace Agent.Core.Tests;

public class PauseClockTests
{
    static readonly TimeZoneInfo Amsterdam = TimeZoneInfo.FindSystemTimeZoneById("Europe/Amsterdam");
    static readonly DateTimeOffset Now = DateTimeOffset.Parse("2025-03-12T10:50:00+01:00");

    [Fact]
    public void PausesResumesAndKeepsAPauseAcrossARestart()
    {
        using var temp = new TestStore();
        var path = Path.Combine(temp.Folder, "state", "pause.json");
        var clock = new PauseClock(Amsterdam);
        clock.UseFile(path, Now);

        clock.Pause(PauseLength.Hour, Now);
        Assert.True(clock.IsPaused(Now.AddMinutes(59)));

        var restarted = new PauseClock(Amsterdam);
        restarted.UseFile(path, Now.AddMinutes(30));
        Assert.True(restarted.IsPaused(Now.AddMinutes(30)));
        Assert.Equal((Now.AddHours(1), PauseLength.Hour), (restarted.Until, restarted.Length));
        restarted.Resume();
        Assert.False(File.Exists(path));

        clock.Pause(PauseLength.Minutes15, Now);
        Assert.False(clock.IsPaused(Now.AddMinutes(15)));
        Assert.Null(clock.Until);
        Assert.False(File.Exists(path));

        // A pause that ran out while the program was closed is gone after the restart.
        clock.Pause(PauseLength.UntilTomorrow, Now);
        restarted = new PauseClock(Amsterdam);
        restarted.UseFile(path, Now.AddDays(1));
        Assert.Null(restarted.Until);
        Assert.False(File.Exists(path));
    }

    [Theory]
    [InlineData(PauseLength.Minutes15, "2025-03-12T23:50:00+01:00", "2025-03-13T00:05:00+01:00")]
    [InlineData(PauseLength.Hour, "2025-03-12T10:50:00+01:00", "2025-03-12T11:50:00+01:00")]
    // Until tomorrow ends at six in the morning: this morning's if it is not yet six.
    [InlineData(PauseLength.UntilTomorrow, "2025-03-12T02:00:00+01:00", "2025-03-12T06:00:00+01:00")]
    [InlineData(PauseLength.UntilTomorrow, "2025-03-12T07:00:00+01:00", "2025-03-13T06:00:00+01:00")]
    // The morning is read on the zone's clock, also when the night changes to summer time.
    [InlineData(PauseLength.UntilTomorrow, "2025-03-12T23:30:00+00:00", "2025-03-13T06:00:00+01:00")]
    [InlineData(PauseLength.UntilTomorrow, "2025-03-29T22:00:00+01:00", "2025-03-30T06:00:00+02:00")]
    public void EndsAfterItsLength(PauseLength length, string now, string end)
    {
        var until = PauseClock.End(length, DateTimeOffset.Parse(now), Amsterdam);
        Assert.Equal(DateTimeOffset.Parse(end), until);
        Assert.Equal(DateTimeOffset.Parse(end).Offset, until.Offset);
    }
}
