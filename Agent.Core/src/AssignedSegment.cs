namespace Agent.Core;

/// <summary>
/// One activity segment together with the project it was assigned, and where
/// that project came from.
/// </summary>
/// <param name="Segment">window-plus-git activity behind this placement</param>
/// <param name="Project">the project the segment's hours belong to</param>
/// <param name="Source"><see cref="ProjectAssigner.Source"/> or <see cref="ProjectAssigner.Inferred"/></param>
/// <param name="Manual">override entry that must survive rounding unchanged</param>
/// <param name="Internal">the day's leftover, unfilled working time logged to the Internal (or custom fill) project</param>
public sealed record AssignedSegment(Segment Segment, Project Project, string Source,
    bool Manual = false, bool Internal = false)
{
    /// <summary>The persisted preference that broke the coin-flip, or null.</summary>
    public string? Learned { get; init; }

    /// <summary>Development-list project this placement's work floors to, or null.</summary>
    public Development? Development { get; init; }

    /// <summary>Display-only label listing every Development project this placement tested as a candidate, or null when none was tested.</summary>
    public string? TestedWith { get; init; }
}
