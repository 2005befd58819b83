namespace Agent.Core;

/// <summary>Where a day on the strip stands.</summary>
public enum StripState
{
    /// <summary>
    /// Adds Future and Running beyond the day states of a period.
    /// </summary>
    Future,
    Empty,
    Draft,
    Running,
    Approved,
    Locked,
}
