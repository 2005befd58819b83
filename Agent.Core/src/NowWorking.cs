namespace Agent.Core;

/// <summary>What is being worked on now, and since when without a break.</summary>
public sealed record NowWorking(Project? Project, string App, string Detail, DateTimeOffset Since);
