namespace Agent.Core;

/// <summary>
/// Which unfiled blocks the scan reads, and the JSON tag the portal sends for it.
/// </summary>
public enum WbsoBackfillSource
{
    /// <summary>Measured research hours on a project, the narrow first pass.</summary>
    Measurements = 0,

    /// <summary>Every unfiled block with an entry command, the all doubt fallback.</summary>
    AllDoubt = 1,
}
