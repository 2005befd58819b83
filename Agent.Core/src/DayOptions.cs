namespace Agent.Core;

/// <summary>
/// Knobs that shape one day's attribution pass. Defaults are 15-min rounding
/// and 10-min sticky, spelled out here so tests and callers stay explicit.
/// </summary>
public sealed record DayOptions
{
    /// <summary>Round each filled block to this many minutes (0 = off). Default 15.</summary>
    public int RoundingMinutes { get; init; } = 15;

    /// <summary>Borrow a neighbour's project for gaps at most this long (boundary-only). Default 10.</summary>
    public TimeSpan Sticky { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>The day's activity description (free text). Empty = unset.</summary>
    public Func<string, string> ActivityFor { get; init; } = _ => "";

    /// <summary>
    /// Hours-only project for the leftover gap nothing else fills. Null = that
    /// gap stays unfilled (no 100% clamp).
    /// </summary>
    public Project? Internal { get; init; }

    /// <summary>
    /// Proportional scaling factor 0–1 applied to every non-manual project's
    /// rounded candidate hours after filling/rounding. E.g., factor=0.5 halves
    /// automatic hours while preserving manual entries. Default 1.0 (no scaling).
    /// </summary>
    public double Factor { get; init; } = 1.0;

    /// <summary>
    /// Hard ceiling on the day's total automated hours (after factor scaling but
    /// before manual insertion). When set, automated entries are trimmed to fit
    /// exactly this cap. Null (default) means no cap.
    /// </summary>
    public TimeSpan? DayCap { get; init; } = null;

    /// <summary>
    /// Drop any entry shorter than this after rounding (0 = off). Default 0 (off).
    /// </summary>
    public TimeSpan MinEntry { get; init; } = TimeSpan.Zero;

    /// <summary>
    /// The day's existing daily-note hours (+ their project), allocated first so a
    /// noted project is never under-logged. Empty (default) when there's no daily note.
    /// </summary>
    public DailyEntry? Daily { get; init; }

    /// <summary>
    /// Claude-history segments, allocated right after <see cref="Daily"/>.
    /// Empty when there's no projects directory configured.
    /// </summary>
    public IReadOnlyList<Segment> Claude { get; init; } = Array.Empty<Segment>();

    /// <summary>The project name Claude-history hours are logged to. Absent → "Claude".</summary>
    public string ClaudeActivity { get; init; } = "Claude";

    /// <summary>
    /// The vault's Development-project list. Matched like <see cref="Daily"/> against
    /// the day's activity description. <see cref="DevelopmentMatcher.None"/> when
    /// unset/absent.
    /// </summary>
    public DevelopmentMatcher Development { get; init; } = DevelopmentMatcher.None;

    /// <summary>
    /// The persisted record of how time has been allocated before, as a
    /// precedence-ordered rule list built from logged entries. It only ever breaks
    /// a tie between otherwise equal placements. Empty default = no guidance.
    /// </summary>
    public ChoiceLearner Learned { get; init; } = ChoiceLearner.Empty;

    /// <summary>
    /// WBSO projects, one per sub-project. Empty (default) for non-WBSO
    /// companies / no daily notes.
    /// </summary>
    public IReadOnlyList<WbsoProject> Wbso { get; init; } = Array.Empty<WbsoProject>();
}
