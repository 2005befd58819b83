namespace Agent.Core;

/// <summary>Where an extra work proposal was found.</summary>
public static class ExtraWorkProposalSources
{
    /// <summary>
    /// These lowercase strings are the values, compared exactly as written here.
    /// </summary>
    public const string Laptop = "laptop";
    public const string Mail = "mail";
}
