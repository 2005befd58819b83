/*
 * Learns a regular expression from sample identifiers and finds text that looks like them. Each
 * sample is trimmed and cut into runs of digits, letters and other characters. Samples with the
 * same sequence of run kinds are merged into one branch, and all branches are joined into a single
 * case-insensitive alternation. Find and its wrappers run that regex, returning nothing when there
 * is no regex, no text or a timeout.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Agent.Core;

public sealed class NumberPattern
{
    /// <summary>
    /// These lookarounds keep a match from being a slice of a longer word or number: in "XAB-12",
    /// "AB-12" is not found.
    /// </summary>
    private const string Before = @"(?<![\p{L}\p{N}])";
    private const string After = @"(?![\p{L}\p{N}])";
    private readonly Regex? _regex;

    private NumberPattern(string? expression)
    {
        Expression = expression;
        if (expression is not null)
        {
            _regex = new Regex(
                expression,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100));
        }
    }

    public string? Expression { get; }

    /// <summary>
    /// Has no regex, so Find, FindAll and Leading return empty results or null.
    /// </summary>
    public static NumberPattern None { get; } = new(null);

    public static NumberPattern FromExamples(IEnumerable<string> examples)
    {
        // Grouping by the kind string, such as "LSD" for "AB-12", means every sample in a group
        // has the same number of tokens, which Generalize relies on when indexing e[i].
        var parts = examples
            .Select(e => e.Trim())
            .Where(e => e.Length > 0)
            .Select(Tokenize)
            .GroupBy(tokens => new string(tokens.Select(t => t.Kind).ToArray()))
            .Select(group => Generalize(group.ToList()))
            .ToList();

        // With no non-blank samples there is no pattern at all.
        return parts.Count > 0
            ? new NumberPattern($"{Before}(?:{string.Join('|', parts)}){After}")
            : None;
    }

    public IEnumerable<string> FindAll(string text)
    {
        return Find(text).Select(found => found.Match);
    }

    public IReadOnlyList<(int Index, string Match)> Find(string? text)
    {
        if (_regex is null || string.IsNullOrEmpty(text))
        {
            return [];
        }

        try
        {
            return [.. _regex.Matches(text).Select(m => (m.Index, m.Value))];
        }
        catch (RegexMatchTimeoutException)
        {
            // A timed-out search yields no matches rather than partial ones.
            return [];
        }
    }

    /// The number starts the message (first match at offset 0), or null.
    public string? Leading(string text)
    {
        return Find(text) is [{ Index: 0 } first, ..] ? first.Match : null;
    }

    private readonly record struct Token(char Kind, string Text);

    private static List<Token> Tokenize(string example)
    {
        var tokens = new List<Token>();
        var run = new StringBuilder();
        char kind = '\0';

        foreach (var ch in example)
        {
            char current = char.IsDigit(ch) ? 'D' : char.IsLetter(ch) ? 'L' : 'S';
            if (current != kind && run.Length > 0)
            {
                tokens.Add(new Token(kind, run.ToString()));
                run.Clear();
            }

            kind = current;
            run.Append(ch);
        }

        if (run.Length > 0)
        {
            tokens.Add(new Token(kind, run.ToString()));
        }

        return tokens;
    }

    private static string Generalize(List<List<Token>> examples)
    {
        var pattern = new StringBuilder();
        for (var i = 0; i < examples[0].Count; i++)
        {
            var token = examples[0][i];
            var values = examples.Select(e => e[i].Text).ToList();
            var distinct = values.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var shortest = values.Min(t => t.Length);
            var longest = values.Max(t => t.Length);
            var length = shortest == longest ? $"{{{shortest}}}" : $"{{{shortest},{longest}}}";
            // Digit runs always become a length range. Samples "AB-12" and "CD-345" give
            // \p{L}{2}-\d{2,3}, while a shared "AB" stays literal.
            pattern.Append(token.Kind switch
            {
                'D' => @"\d" + length,
                _ when distinct.Count == 1 => Regex.Escape(distinct[0]),
                'L' => @"\p{L}" + length,
                _ => "(?:" + string.Join('|', distinct.Select(Regex.Escape)) + ")",
            });
        }

        return pattern.ToString();
    }
}
