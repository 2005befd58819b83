namespace Agent.Core;

/// <summary>Where a drafted time entry came from.</summary>
public enum DraftSourceKind
{
    /// <summary>
    /// Values follow declaration order, so inserting a member shifts every later number.
    /// </summary>
    Found,
    Continued,
    Manual,
    Internal,
    None,
    Claude,
    Development,
    Learned,
}
