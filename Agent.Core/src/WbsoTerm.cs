namespace Agent.Core;

/// <summary>How close a research tax credit deadline is.</summary>
public enum WbsoTerm
{
    /// <summary>
    /// None is zero, the default when no deadline is close.
    /// </summary>
    None,
    Soon,
    Late,
}
