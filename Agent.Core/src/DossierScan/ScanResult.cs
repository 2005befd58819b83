using System.Resources;
namespace Agent.Core.DossierScan;

/// <summary>
/// Eén kandidaat uit een wandeling: wat er is gevonden, bij welke bron, waar het gevonden is,
/// of het een zwakke kandidaat is, en eventueel de naam van de lijst.
/// </summary>
public sealed record ScanCandidate(string Text, string Source, string Location, bool Weak = false, string? ListName = null);

/// <summary>
/// Eén uitkomst van de scan: het nummer, de naam, de bron, alle bronnen en plekken waar het
/// is gevonden, en of het zwak is.
/// </summary>
public sealed record ScanResult(
    string? Number,
    string Name,
    string Source,
    IReadOnlyList<string> Sources,
    IReadOnlyList<string> Locations,
    bool Weak);

/// <summary>
/// Eén vorm waarin dossiernummers in de boom voorkomen, met hoe vaak, en voorbeelden.
/// </summary>
public sealed record NumberShape(string Shape, int Count, IReadOnlyList<string> Examples);
