namespace Agent.Core;

/// <summary>What one sync with the server did.</summary>
public sealed record SyncResult(
    Enrollment Enrollment,
    AgentSettings Settings,
    int DaysPushed,
    IReadOnlyList<DateOnly> LockedDays,
    IReadOnlyList<DateOnly> FailedDays,
    bool ProjectsChanged);
