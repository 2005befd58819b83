namespace Agent.Core;

/// Hoe je werk als Ontwikkeling wordt herkend: in een map of app,
/// of met woordjes in de titel van spullen die er toch al zijn.
public sealed record DevelopmentRule(
    string Name,
    IReadOnlyList<string>? Folders = null,
    IReadOnlyList<string>? Apps = null,
    IReadOnlyList<string>? TitleWords = null,
    string ProjectNumber = "",
    string Activity = "",
    IReadOnlyList<string>? TestProjects = null,
    bool ShowTestProjects = true)
{
    /// <summary>
    /// A null list from the constructor becomes empty, so matching code can enumerate Folders,
    /// Apps, TitleWords and TestProjects without null checks.
    /// </summary>
    public IReadOnlyList<string> Folders { get; init; } = Folders ?? [];
    public IReadOnlyList<string> Apps { get; init; } = Apps ?? [];
    public IReadOnlyList<string> TitleWords { get; init; } = TitleWords ?? [];
    /// <summary>
    /// Entries are stored untrimmed; IsTestProject and TestProjectIn trim each one when comparing.
    /// </summary>
    public IReadOnlyList<string> TestProjects { get; init; } = TestProjects ?? [];

    /// De activiteit als de regel zelf geen activiteit noemt.
    public const string DefaultActivity = "Ontwikkeling";
}

/// Een herkende ontwikkelregel, klaar om te groeperen: welk project
/// en hoe dat heet. Zoek via <see cref="DevelopmentMatcher.ForProject"/>.
public sealed record Development(DevelopmentRule Rule, Project? Project, string Activity);
