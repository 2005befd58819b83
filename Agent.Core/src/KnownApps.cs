namespace Agent.Core;

/// <summary>The apps the agent knows by name, with the activity their time usually is.</summary>
public static class KnownApps
{
    public static IReadOnlyList<KnownApp> All { get; } =
    [
        new("Outlook", "outlook", ["outlook", "olk"], ["Microsoft Outlook"], "Correspondentie"),
        new("Teams", "teams", ["ms-teams", "teams"], ["Microsoft Teams"], "Overleg"),
        new("LayOut", "layout", ["layout"], ["LayOut"], "Tekenwerk"),
        new("SketchUp", "sketchup", ["sketchup"], ["SketchUp"], "Tekenwerk"),
        new("VS Code", "code", ["code"], ["Code"], "Ontwikkeling"),
    ];

    /// <summary>The activity for an app's time, matched on its Windows or Mac name; null for an app not known.</summary>
    public static string? SuggestActivity(string app) =>
        All.FirstOrDefault(a => a.Windows.Concat(a.Mac).Contains(app, StringComparer.OrdinalIgnoreCase)) is { } known
            ? known.Activity.Length > 0 ? known.Activity : known.Name
            : null;
}
