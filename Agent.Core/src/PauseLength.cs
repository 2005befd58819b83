namespace Agent.Core;

/// <summary>How long recording is paused.</summary>
public enum PauseLength
{
    Minutes15,
    Hour,
    /// <summary>
    /// UntilTomorrow has no fixed length, unlike the two timed pauses.
    /// </summary>
    UntilTomorrow,
}
