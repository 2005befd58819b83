using Agent.Core;

namespace Agent.Windows;

/// <summary>One column under review.</summary>
public sealed class ExportColumnRow
{
    /// <summary>
    /// Description is the default field for a newly added row. Header and Value start empty, never null.
    /// </summary>
    public ExportField Field { get; set; } = ExportField.Description;

    public string Header { get; set; } = "";

    /// <summary>The literal value.</summary>
    public string Value { get; set; } = "";
}
