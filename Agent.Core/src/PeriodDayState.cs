namespace Agent.Core;

/// <summary>Where a day in a period stands.</summary>
public enum PeriodDayState
{
    /// <summary>
    /// Empty is zero, so a day given no state reads as empty.
    /// </summary>
    Empty,
    Draft,
    Approved,
    Locked,
}
