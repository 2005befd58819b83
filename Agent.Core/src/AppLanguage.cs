using System.Globalization;

namespace Agent.Core;

/// <summary>De gebruikte taal van de app: een kleine eigen lijst van vertaalde talen.</summary>
public static class AppLanguage
{
    /// <summary>De talen waarin de app vertaald is. <c>auto</c> is een aparte waarde:
    /// de uitkiezer toont 'm vooraan, de lijst is de talen zelf.</summary>
    public static IReadOnlyList<string> Supported { get; } = ["nl", "en", "de", "fr"];
    public const string Auto = "auto";
    public const string Fallback = "nl";

    /// <summary>Wat geldig is: een lijstentaal of <see cref="Auto"/>; anders dat.</summary>
    public static string Normalize(string choice)
    {
        // A null choice becomes an empty string. Anything outside Supported, including "AUTO" in
        // any casing, normalizes to Auto.
        var c = (choice ?? "").Trim().ToLowerInvariant();
        return Supported.Contains(c) ? c : Auto;
    }

    /// <summary>De taal waarmee geschreven wordt: expliciete keuze, anders systeem,
    /// met terugval naar het Nederlands.</summary>
    public static string Resolve(string choice, CultureInfo system)
    {
        // An explicit language wins. Only Auto falls through to the system culture.
        var c = Normalize(choice);
        if (c != Auto) return c;
        var s = system.TwoLetterISOLanguageName.ToLowerInvariant();
        return Supported.Contains(s) ? s : Fallback;
    }

    public static string Resolve(string choice) => Resolve(choice, SystemUICulture);

    /// <summary>De taal die de gebruikersinterface nú gebruikt (nl/en/de/fr), zoals
    /// <see cref="Apply"/> 'm heeft gezet; anders het Nederlands.</summary>
    public static string Current
    {
        get
        {
            // The culture is read on each access, so it reflects whatever Apply last set. A
            // culture outside the list reads as the fallback.
            var c = (System.Globalization.CultureInfo.CurrentUICulture
                     .TwoLetterISOLanguageName).ToLowerInvariant();
            return Supported.Contains(c) ? c : Fallback;
        }
    }

    // De regionale cultuur per taal, voor als het systeem die taal zelf niet gebruikt.
    private static readonly Dictionary<string, string> Regions = new()
    {
        ["nl"] = "nl-NL", ["en"] = "en-GB", ["de"] = "de-DE", ["fr"] = "fr-FR",
    };

    /// <summary>De systeemcultuur waarmee het proces startte, vastgelegd voordat
    /// <see cref="Apply"/> de cultuur vervangt.</summary>
    public static CultureInfo SystemUICulture { get; } = CultureInfo.CurrentUICulture;
    /// <summary>
    /// Both are captured once at type initialization. Apply changes CurrentCulture later, so
    /// reading it again would no longer give the system values.
    /// </summary>
    public static CultureInfo SystemCulture { get; } = CultureInfo.CurrentCulture;

    /// <summary>De cultuur die bij een taalnaam past: de systeemcultuur als die al
    /// dezelfde taal heeft, anders de regionale code van die taal.</summary>
    public static (CultureInfo Ui, CultureInfo Format) CulturesFor(
        string language, CultureInfo systemUi, CultureInfo systemFormat)
    {
        // A neutral culture such as "en" has no region for formatting, so it never counts as the
        // same language and the regional culture is used instead.
        bool Same(CultureInfo culture, string b) =>
            !culture.IsNeutralCulture &&
            culture.TwoLetterISOLanguageName.Equals(b, StringComparison.OrdinalIgnoreCase);
        // An unknown language name falls back to the regional culture of Fallback rather than
        // throwing.
        var regional = CultureInfo.GetCultureInfo(Regions.GetValueOrDefault(language, Regions[Fallback]));
        // UI and format are judged separately. Example: with system UI en-US, system format nl-BE
        // and "nl" chosen, the UI becomes nl-NL and the format stays nl-BE.
        return (Same(systemUi, language) ? systemUi : regional,
                Same(systemFormat, language) ? systemFormat : regional);
    }

    /// <summary>Past de gekozen taal toe op het proces: gebruikt het systeem een andere
    /// taal, dan krijgen interface en opmaak de regionale code van de gekozen taal.
    /// Geeft de toegepaste taal terug.</summary>
    public static string Apply(string choice)
    {
        var language = Resolve(choice);
        var (ui, fmt) = CulturesFor(language, SystemUICulture, SystemCulture);

        // The defaults cover threads and thread-pool work started later. The two assignments below
        // cover the calling thread, which has already picked up its culture.
        CultureInfo.DefaultThreadCurrentUICulture = ui;
        CultureInfo.DefaultThreadCurrentCulture = fmt;
        CultureInfo.CurrentUICulture = ui;
        CultureInfo.CurrentCulture = fmt;
        return language;
    }

    /// <summary>Eigen naam van de taal, in de taal zelf.</summary>
    public static string NativeName(string language) => language switch
    {
        "nl" => "Nederlands",
        "en" => "English",
        "de" => "Deutsch",
        "fr" => "Français",
        _ => language,
    };

    /// <summary>De keuzes die de uitkiezer toont: <see cref="Auto"/> eerst,
    /// dan de talen zelf.</summary>
    public static IReadOnlyList<LanguageChoice> Choices() =>
    [
        new(Auto, Strings.LanguageAuto),
        .. Supported.Select(language => new LanguageChoice(language, NativeName(language))),
    ];
}

/// <summary>Een keuze in de taaluitkiezer.</summary>
public sealed record LanguageChoice(string Code, string Label)
{
    public override string ToString() => Label;
}
