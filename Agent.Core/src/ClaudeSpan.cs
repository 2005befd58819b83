namespace Agent.Core;

/// <summary>A stretch of work in one Claude session, with the title and project hints found in it.</summary>
public sealed record ClaudeSpan(string Session, DateTimeOffset Start, DateTimeOffset End, string Title, string Hints);
