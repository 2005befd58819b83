namespace Agent.Core;

/// <summary>The columns an hours export can hold.</summary>
public enum ExportField
{
    /// <summary>
    /// Values follow declaration order, so inserting a column renumbers every later one.
    /// </summary>
    Date,
    ProjectNumber,
    ProjectName,
    Activity,
    Hours,
    Minutes,
    Duration,
    Description,
    Employee,
    Fixed,
}
