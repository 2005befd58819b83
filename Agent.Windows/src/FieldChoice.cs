using Agent.Core;

namespace Agent.Windows;

/// <summary>One export field with its display label.</summary>
public sealed record FieldChoice(ExportField Field, string Label);
