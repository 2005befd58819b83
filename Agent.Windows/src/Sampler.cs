using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Agent.Core;

namespace Agent.Windows;

/// <summary>
/// Kijkt ongeveer elke seconde wat er vooraan staat: programma, titel, werkstuk, hoe lang er
/// niets gedaan is en of het scherm vergrendeld is. Alleen met licentie en buiten een pauze.
/// De samples gaan naar de <see cref="Segmenter"/>, gesloten stukken naar de opslag, en
/// vergrendeling en slaap naar de <see cref="AwayTracker"/>.
/// </summary>
internal sealed class Sampler
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);
    private const uint DesktopSwitch = 0x0100;

    private readonly Connection _connection;
    private readonly PauseClock _pause;
    private readonly LocalStore _store;
    private readonly FileLog _log;
    private readonly DocumentProbe _probe;
    private readonly Segmenter _segmenter = new();
    private readonly object _gate = new();
    private AwayTracker? _away;
    private volatile Sample? _last;
    // The start of the open segment that Flush saved, until it closes.
    private DateTimeOffset? _open;

    public Sampler(Connection connection, PauseClock pause, LocalStore store,
        Func<AgentSettings> settings, FileLog log, WebHints web)
    {
        _connection = connection;
        _pause = pause;
        _store = store;
        _log = log;
        _probe = new DocumentProbe(settings, app => web.DocumentFor(app, DateTimeOffset.Now));
    }

    /// <summary>Het laatste sample.</summary>
    public Sample? Last => _last;

    /// <summary>Het lopende stuk.</summary>
    public Segment? Current { get { lock (_gate) return _segmenter.Current; } }

    public void Start() => new Thread(Run) { IsBackground = true, Name = nameof(Sampler) }.Start();

    /// <summary>Zet alles wat gemeten is in de opslag, het lopende stuk tot nu toe
    /// inbegrepen, zonder het af te sluiten.</summary>
    public void Flush()
    {
        lock (_gate)
        {
            var open = _segmenter.Current;
            _open = open?.Start;
            // Save updates the end of a start it already has, so saving again later is safe.
            _store.Save(open is null ? _segmenter.Completed : [.. _segmenter.Completed, open]);
        }
    }

    /// <summary>Haalt stukken weg, uit de opslag en uit wat nog open is.</summary>
    public void Delete(IReadOnlyCollection<DateTimeOffset> starts)
    {
        lock (_gate) _segmenter.Remove(starts);
        _store.Delete(starts);
    }

    private void Run()
    {
        while (true)
        {
            try { Tick(DateTimeOffset.Now); }
            catch (Exception ex) { _log.Error("Meten mislukt", ex); }
            Thread.Sleep(Interval);
        }
    }

    private void Tick(DateTimeOffset now)
    {
        // The licence comes first: without it nothing is read at all.
        if (!_connection.MayMeasure || _pause.IsPaused(now))
        {
            Stop();
            return;
        }

        var locked = IsLocked();
        var sample = locked ? new Sample(now, null, null, IdleFor()) : Front(now);
        (_away ??= new AwayTracker(_store)).Tick(now, locked);
        _last = sample;
        lock (_gate)
        {
            _segmenter.Add(sample);
            Settle(now);
        }
    }

    /// <summary>
    /// Measuring stopped: the open segment ends at its last sample and everything closed is saved.
    /// A lock still running ends there too, and the next tracker starts afresh, so a pause is
    /// never taken for sleep.
    /// </summary>
    private void Stop()
    {
        lock (_gate)
        {
            if (_segmenter.Current is { } open)
                _segmenter.Flush(open.End);
            Settle(DateTimeOffset.MaxValue);
        }
        if (_last is { } last)
            _away?.End(AwayKind.Locked, last.At);
        _away = null;
    }

    /// <summary>
    /// Saves the segments that closed before <paramref name="before"/>. A segment that Flush saved
    /// while open, and that the Segmenter dropped since because it was idle all along, leaves the
    /// store again. Called under the gate.
    /// </summary>
    private void Settle(DateTimeOffset before)
    {
        if (_open is { } open && _segmenter.Current?.Start != open)
        {
            if (_segmenter.Completed.All(s => s.Start != open))
                _store.Delete([open]);
            _open = null;
        }
        if (_segmenter.TakeFinal(before) is { Count: > 0 } closed)
            _store.Save(closed);
    }

    /// <summary>The window in front: its program, its title and the document in it.</summary>
    private Sample Front(DateTimeOffset now)
    {
        var idle = IdleFor();
        var window = GetForegroundWindow();
        GetWindowThreadProcessId(window, out var id);
        // No window in front, for example while switching; process 0 is the system's idle process.
        if (window == 0 || id == 0)
            return new Sample(now, null, null, idle);

        string app;
        try
        {
            using var process = Process.GetProcessById((int)id);
            app = process.ProcessName.ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            // The program ended between the two calls.
            return new Sample(now, null, null, idle);
        }

        var text = new StringBuilder(GetWindowTextLength(window) + 1);
        GetWindowText(window, text, text.Capacity);
        var title = text.Length == 0 ? null : text.ToString();
        return new Sample(now, app, title, idle, _probe.Read(app, window, title, now));
    }

    private static TimeSpan IdleFor()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // Both are milliseconds since start-up on a 32-bit counter, so the difference survives
        // its wrap after 49 days.
        return GetLastInputInfo(ref info)
            ? TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.Time))
            : TimeSpan.Zero;
    }

    // While the session is locked the input desktop is the secure one, which the user's own
    // programs cannot open.
    private static bool IsLocked()
    {
        var desktop = OpenInputDesktop(0, false, DesktopSwitch);
        if (desktop == 0)
            return true;
        CloseDesktop(desktop);
        return false;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(nint window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint window, StringBuilder text, int max);

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    [DllImport("user32.dll")]
    private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll")]
    private static extern bool CloseDesktop(nint desktop);
}
