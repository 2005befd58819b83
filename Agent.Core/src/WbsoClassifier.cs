using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Agent.Core;

// Wat iets is voor een WBSO-aanvraag — onderzoek, of iets er anders bij.
public static class WbsoClassifier
{
    // Woorden in een titel of het document dat iets anders dan ontwikkelen erin zet — heel het regardering dat de
    // klant wel ziet en die niets zegt over ontwikkelen.
    private static readonly string[] OtherWords = ["handleiding", "manual", "hulp\\", "hulp/", "film", "video", ".mp4", ".webm", ".mov", "opname", "releasenotes", "release notes", "installer", "setup.exe", "website", "demo", "presentatie", ".pptx", "offerte", "factuur", "verkoop", "marketing"];

    // Programma's waarin niet aan het product zelf wordt ontwikkeld.
    private static readonly HashSet<string> OtherApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "outlook", "olk", "obs64", "obs", "whatsapp", "powerpnt"
    };

    // Bestanden die code zijn — daar is ontwikkelen in.
    private static readonly string[] CodeExtensions = [".rb", ".js", ".mjs", ".ts", ".tsx", ".cs", ".py", ".html", ".css", ".cshtml", ".xaml", ".axaml", ".json", ".ps1", ".sql", ".java", ".kt", ".swift", ".cpp", ".h", ".c", ".go", ".rs", ".vue"];

    // Een extensie telt alleen waar ze de naam afsluit, zodat ".c" niet in "example.com" valt.
    private static readonly Regex CodeFile = new($@"\.({string.Join('|', CodeExtensions.Select(e => e[1..]))})\b", RegexOptions.IgnoreCase);

    // Programma's die een code- of dev-context hebben.
    private static readonly HashSet<string> CodeApps = new(StringComparer.OrdinalIgnoreCase)
    {
        "code", "cursor", "devenv", "rider", "rider64", "idea64", "pycharm64", "sublime_text", "notepad++",
        "windowsterminal", "wt", "pwsh", "powershell", "cmd", "bash", "mintty",
        "git", "gitkraken", "githubdesktop", "claude", "terminal", "iterm2", "xcode",
    };

    // Hoeveel dit er van af mag zitten dat ernaast aan Claude is gewerkt.
    public static readonly TimeSpan NearClaude = TimeSpan.FromMinutes(15);

    // Zonder dev-context. Een wezenlijk losstaand programma bewijst dat er iets anders werd gedaan, code een programma
    // dat er ontwikkeld wordt.
    public static WbsoKind Classify(Segment segment) => Classify(segment, []);

    /// <summary>
    /// A segment of the app "claude (zelfstandig)" is never WBSO time, even when its title holds a
    /// code word; this check must stay first.
    /// </summary>
    public static WbsoKind Classify(Segment segment, IReadOnlyList<Segment> claude)
    {
        // Wat Claude zelfstandig heeft afgehandeld telt niet als WBSO-tijd.
        if (segment.App == ClaudeTranscript.App) return WbsoKind.None;

        // Wat iets anders bewijst gaat boven wat het ontwikkelen bewijst.
        if (OtherApps.Contains(segment.App) || Has(segment, OtherWords)) return WbsoKind.Other;
        // Code apps and code file names are checked only after the Other checks, so a demo video
        // recorded in a code editor still counts as Other.
        if (CodeApps.Contains(segment.App) || CodeFile.IsMatch(segment.Title ?? "") || CodeFile.IsMatch(segment.Document ?? "")) return WbsoKind.Research;
        // Overlap with a Claude segment, widened by NearClaude on both sides: a segment
        // 10:00–10:05 counts when Claude ran 10:15–10:30, but not when Claude started at 10:21.
        if (claude.Any(c => segment.Start < c.End + NearClaude && segment.End > c.Start - NearClaude)) return WbsoKind.Research;

        // Doubt is what is left when neither side gives proof; only the Classify overload without
        // Claude segments reaches it for every segment that matches no word list.
        return WbsoKind.Doubt;
    }

    /// <summary>
    /// Plain substring match, so "demo" also hits "demonstratie"; a null title or document counts
    /// as no match.
    /// </summary>
    private static bool Has(Segment segment, string[] words) =>
        words.Any(w => (segment.Title?.Contains(w, StringComparison.OrdinalIgnoreCase) == true)
            || (segment.Document?.Contains(w, StringComparison.OrdinalIgnoreCase) == true));

    // Wat Claude daags voor deze wijze heeft behandeld.
    public static IReadOnlyList<Segment> ClaudeFor(DevelopmentRule? rule, DayOptions options) =>
        rule is null ? [] : [.. options.Claude.Where(c => options.Development.MatchClaude(c.Document) is { } m && m.Rule.Rule == rule)];

    // Het project dat wat aan die ontwikkeling is gedaan erin kan.
    public static WbsoProject? ProjectFor(IEnumerable<WbsoProject> projects, DevelopmentRule? rule, DateOnly day) =>
        rule is null ? null : projects.FirstOrDefault(p => p.Covers(day) && p.Includes(rule));
}
