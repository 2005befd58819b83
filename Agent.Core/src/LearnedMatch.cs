namespace Agent.Core;

/// <summary>
/// A project learned from the own sorting: <see cref="Clue"/> is the shared
/// recipient of the sorted messages — a new message to the same clue goes
/// straight to that project, without asking again.
/// </summary>
public sealed record LearnedMatch(Project Project, string Clue);
