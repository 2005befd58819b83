using System.Globalization;
using System.Text.Json;

namespace Agent.Core;

/// <summary>
/// Whether tracking is paused and until when, kept in a file so a pause
/// survives a restart.
/// </summary>
/// <param name="zone">The clock "until morning" is read on; the local zone when null.</param>
public sealed class PauseClock(TimeZoneInfo? zone = null)
{
    public const int MorningHour = 6;

    private sealed record Saved(DateTimeOffset Until, PauseLength Length);

    private readonly object _gate = new();
    private readonly TimeZoneInfo _zone = zone ?? TimeZoneInfo.Local;
    private string? _path;
    private bool _paused;
    private DateTimeOffset? _until;
    private PauseLength _length;

    public void UseFile(string path, DateTimeOffset now)
    {
        lock (_gate)
        {
            _path = path;
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }

                if (JsonSerializer.Deserialize<Saved>(File.ReadAllText(path)) is { } saved &&
                    now < saved.Until)
                {
                    (_paused, _until, _length) = (true, saved.Until, saved.Length);
                }
                else
                {
                    // A stale or expired file is rewritten, which deletes it because nothing is
                    // paused.
                    Write();
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
            }
        }
    }

    public bool IsPaused(DateTimeOffset now)
    {
        lock (_gate)
        {
            // Expiry is only noticed when polled here; Until and Length go on reporting the old
            // pause until then.
            if (_paused && _until is { } until && now >= until)
            {
                _paused = false;
                _until = null;
                Write();
            }

            return _paused;
        }
    }

    /// When the pause ends, null when not paused.
    public DateTimeOffset? Until
    {
        get
        {
            lock (_gate)
            {
                return _paused ? _until : null;
            }
        }
    }

    public PauseLength? Length
    {
        get
        {
            lock (_gate)
            {
                return _paused ? _length : null;
            }
        }
    }

    public void Pause(PauseLength length, DateTimeOffset now)
    {
        lock (_gate)
        {
            (_paused, _until, _length) = (true, End(length, now, _zone), length);
            Write();
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            _paused = false;
            _until = null;
            Write();
        }
    }

    /// The moment a pause ends. Fifteen minutes and an hour are plain clock time;
    /// "until morning" is the next <see cref="MorningHour"/>:00 on <paramref name="zone"/>'s clock
    /// — today's if it is not yet reached, tomorrow's once it has passed.
    public static DateTimeOffset End(PauseLength length, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        switch (length)
        {
            case PauseLength.Minutes15:
                return now.AddMinutes(15);
            case PauseLength.Hour:
                return now.AddHours(1);
        }

        zone ??= TimeZoneInfo.Local;
        var local = TimeZoneInfo.ConvertTime(now, zone);
        // Before 06:00 the pause ends this same morning, so 02:00 pauses until 06:00 today while
        // 07:00 pauses until 06:00 tomorrow.
        var day = local.Hour < MorningHour ? local.Date : local.Date.AddDays(1);
        // Unspecified kind lets the zone's own offset for that wall time be used, which follows
        // daylight saving changes between now and morning.
        var morning = DateTime.SpecifyKind(day.AddHours(MorningHour), DateTimeKind.Unspecified);
        return new DateTimeOffset(morning, zone.GetUtcOffset(morning));
    }

    /// The hour a pause ends, in words: "10:45" today, "10:45 tomorrow" once the
    /// end is another day.
    public static string UntilText(DateTimeOffset until, DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var localUntil = TimeZoneInfo.ConvertTime(until, zone);
        var hour = localUntil.ToString("HH:mm", CultureInfo.CurrentCulture);
        // Only a later calendar date in the zone adds "tomorrow"; 23:50 plus 15 minutes gives
        // "00:05 tomorrow".
        return localUntil.Date > TimeZoneInfo.ConvertTime(now, zone).Date
            ? Strings.PausedTomorrowAt(hour)
            : hour;
    }

    private void Write()
    {
        if (_path is null)
        {
            return;
        }

        try
        {
            if (_paused && _until is { } until)
            {
                // The folder may not exist yet on first use.
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(new Saved(until, _length)));
            }
            else if (File.Exists(_path))
            {
                // No file means not paused, so UseFile after a restart starts unpaused.
                File.Delete(_path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
