using System.Text.RegularExpressions;

namespace Agent.Core;

/// <summary>The parts of a plain-text mail that are looked at: the sender's own words and a clean subject.</summary>
public static partial class MailText
{
    /// <summary>
    /// The sender's own words: everything before the first line that starts the quoted history
    /// (a "wrote:" line, an original-message rule, a From/Van header block or a "&gt;" quote).
    /// HTML bodies have their history cut already by <see cref="ImapMessages.FromHtml"/>.
    /// </summary>
    public static string NewPart(string body)
    {
        var text = body.Replace("\r\n", "\n");
        var history = HistoryStart().Match(text);
        return (history.Success ? text[..history.Index] : text).Trim();
    }

    /// <summary>The subject without its reply and forward prefixes, e.g. "RE: Fwd: 4711 change" gives "4711 change".</summary>
    public static string CleanSubject(string subject) => Prefixes().Replace(subject, "").Trim();

    /// <summary>The text cut to at most <paramref name="max"/> characters, with an ellipsis where it was cut.</summary>
    public static string Clip(string text, int max)
    {
        var trimmed = text.Trim();
        return trimmed.Length <= max ? trimmed : trimmed[..(max - 1)].TrimEnd() + "…";
    }

    [GeneratedRegex(@"^\s*(>|-{2,}\s*(Original Message|Oorspronkelijk bericht|Ursprüngliche Nachricht|Message d'origine)|(From|Van|Von|De)\s*:.*\n\s*(Sent|Verzonden|Gesendet|Envoyé|Date|Datum)\s*:|(On|Op|Am|Le)\s.*(wrote|schreef|schrieb|a écrit)\s*:)",
        RegexOptions.Multiline | RegexOptions.IgnoreCase)]
    private static partial Regex HistoryStart();

    [GeneratedRegex(@"^(\s*(re|fw|fwd|aw|wg|tr|antw|doorst)\s*(\[\d+\])?\s*:\s*)+", RegexOptions.IgnoreCase)]
    private static partial Regex Prefixes();
}
