namespace Agent.Core;

/// <summary>A run of today's time on one project, or on none.</summary>
public sealed record TodayBlock(Project? Project, int Minutes);
