namespace Agent.Core;

/// <summary>How time counts for the research tax credit.</summary>
public enum WbsoKind
{
    /// <summary>
    /// None is zero, so time given no kind counts as none.
    /// </summary>
    None,
    Research,
    Other,
    Doubt,
}
