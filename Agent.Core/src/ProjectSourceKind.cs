namespace Agent.Core;

/// <summary>Where the list of projects is read from.</summary>
public enum ProjectSourceKind
{
    /// <summary>
    /// None is zero, the default when no project source is set.
    /// </summary>
    None,
    Folder,
    Csv,
}
