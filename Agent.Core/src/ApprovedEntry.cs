/*
 * Immutable record of minutes spent on one project activity on one day.
 */
namespace Agent.Core;

/// <summary>
/// Parameters from Extra onward default to false, empty or zero when callers omit them.
/// </summary>
public sealed record ApprovedEntry(
    DateOnly Day,
    string ProjectNumber,
    string ProjectName,
    string Activity,
    int Minutes,
    string Description,
    bool Extra = false,
    string Development = "",
    string TestedWith = "",
    string Wbso = "",
    int WbsoMinutes = 0,
    int WbsoDoubtMinutes = 0);
