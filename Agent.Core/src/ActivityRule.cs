/*
 * Defines an immutable pair of App and Activity strings, compared by value.
 */
namespace Agent.Core;

public sealed record ActivityRule(string App, string Activity);
