namespace Agent.Core;

/// <summary>What came of looking at a mail.</summary>
public static class MailOutcome
{
    /// <summary>
    /// The Dutch text itself is the value, so rewording it changes every comparison.
    /// </summary>
    public const string NoProject = "geen dossier";
    public const string Low = "te laag";
    public const string Settled = "geregeld";
    public const string Suggested = "voorgesteld";
}
