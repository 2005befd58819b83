using System;
using System.Collections.Generic;

namespace Agent.Core;

/// <summary>
/// Fravær: skjermlåsen er ett signal; at maskinen ikke har ticket (dvalemodus, avslått) et annet.
/// </summary>
public sealed class AwayTracker
{
    /// <summary>Lengre siden sist tick enn dette: maskinen sov eller ble skrudd av; begge deler er fravær.</summary>
    public static readonly TimeSpan SleepGap = TimeSpan.FromMinutes(2);

    private readonly Dictionary<AwayKind, DateTimeOffset> _since = [];
    private readonly object _gate = new();
    private DateTimeOffset? _lastTick;
    private LocalStore store;

    public AwayTracker(LocalStore store) => this.store = store;

    /// <summary>
    /// A gap longer than SleepGap since the previous tick is saved as sleep from that tick to now;
    /// the first tick has no previous one and saves nothing.
    /// </summary>
    public void Tick(DateTimeOffset now, bool locked)
    {
        DateTimeOffset? last;
        lock (_gate)
        {
            last = _lastTick;
            _lastTick = now;
        }

        if (last is { } prev && now - prev > SleepGap)
        {
            store.SaveAway(new AwayPeriod(prev, now, AwayKind.Sleep));
        }

        if (locked)
        {
            // A lock is dated back to the previous tick when that tick was recent, since the lock
            // happened somewhere in between; after sleep it starts now.
            Begin(AwayKind.Locked, last is { } p2 && now - p2 <= SleepGap ? p2 : now);
        }
        else
        {
            End(AwayKind.Locked, now);
        }
    }

    public void Begin(AwayKind kind, DateTimeOffset at)
    {
        lock (_gate)
        {
            // TryAdd keeps the first start, so repeated locked ticks do not move it forward.
            _since.TryAdd(kind, at);
        }
    }

    public void End(AwayKind kind, DateTimeOffset at)
    {
        DateTimeOffset since;
        lock (_gate)
        {
            // Ending a kind that never began saves nothing.
            if (!_since.Remove(kind, out since))
            {
                return;
            }
        }
        store.SaveAway(new AwayPeriod(since, at, kind));
    }
}
