namespace Agent.Core;

/// <summary>Today's blocks, how many projects were touched and how many minutes lie open.</summary>
public sealed record TodaySummary(IReadOnlyList<TodayBlock> Blocks, int ProjectCount, int UnassignedMinutes);
