using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Agent.Core.DossierScan;

/// <summary>
/// Vindt de dossiernummers op je computer, zonder dat je een patroon hoeft op te geven — zodat iemand
/// die niet weet hoe programmeren werkt het tóch met één knop kan doen.
///
/// Het idee: dossiernummers zijn overal nét weer anders, maar ze lijken op één manier op elkaar — een
/// stukje woord (of niets), dan cijfers, soms getrapt: <c>23-04231</c>, <c>BS-2024-0412</c>, <c>4412</c>.
///
/// Daarom werkt het zo. Van iedere kandidaat nemen we het getal aan het begin en maken daar een vorm
/// van: cijfers worden <c>9</c>, letters <c>A</c>, de rest blijft staan. Jaartallen, datums,
/// telefoonnummers en postcodes tellen niet mee. Een vorm die minstens <see cref="MinShapeCount"/>
/// keer met verschillende getallen voorkomt, is een voorstel; uit de voorbeelden van de gekozen vormen
/// wordt een patroon gemaakt (<see cref="PatternFor"/>). Daarna voegt <see cref="Merge"/> alle
/// vindplaatsen per getal samen, met de naam die erbij hoort.
/// </summary>
public static partial class DossierFinder
{
    /// <summary>Minstens zoveel verschillende getallen in dezelfde vorm voordat we het een dossiernummer noemen.</summary>
    public const int MinShapeCount = 3;

    /// <summary>
    /// De vormen die onder de kandidaten het vaakst voorkomen, hoogstens <paramref name="max"/>.
    /// Zwakke kandidaten tellen alleen mee als de sterke samen geen enkele vorm opleveren.
    /// </summary>
    public static IReadOnlyList<NumberShape> SuggestShapes(IEnumerable<ScanCandidate> candidates, int max = 6)
    {
        // Materialise once, because the input may be enumerated a second time for the fallback.
        var list = candidates as IReadOnlyCollection<ScanCandidate> ?? candidates.ToList();
        var suggested = Count(list.Where(c => !c.Weak), max);
        // Weak candidates are used only when the strong ones produce no shape at all, not to top
        // up a short list.
        return suggested.Count > 0 ? suggested : Count(list, max);
    }

    private static IReadOnlyList<NumberShape> Count(IEnumerable<ScanCandidate> candidates, int max)
    {
        var counts = new Dictionary<string, (int count, List<string> examples, HashSet<string> seen)>();
        foreach (var candidate in candidates)
        {
            var token = LeadingToken(candidate.Text);
            if (token is null || LooksLikeOtherNumber(token)) continue;

            var shape = ShapeOf(token);
            // The slot is a value tuple, so the new count must be written back into the
            // dictionary. The list and set inside it are shared references, so additions to them
            // persist without that.
            if (!counts.TryGetValue(shape, out var slot)) counts[shape] = slot = (0, [], new(StringComparer.OrdinalIgnoreCase));
            // Comparison ignores case, so "bs-0412" and "BS-0412" are one number.
            if (!slot.seen.Add(token)) continue; // hetzelfde getal telt één keer

            if (slot.examples.Count < 3) slot.examples.Add(token);
            // The count only rises for tokens not seen before in this shape, so it counts distinct
            // numbers rather than occurrences.
            counts[shape] = (slot.count + 1, slot.examples, slot.seen);
        }

        // The ordinal tie-break on the shape string keeps the order stable between runs when
        // counts are equal.
        return counts.Where(c => c.Value.count >= MinShapeCount)
            .OrderByDescending(c => c.Value.count)
            .ThenBy(c => c.Key, StringComparer.Ordinal)
            .Take(max)
            .Select(c => new NumberShape(c.Key, c.Value.count, c.Value.examples))
            .ToList();
    }

    /// <summary>
    /// Het getal aan het begin van de tekst, zonder afsluitende scheidingstekens; alleen als er minstens
    /// drie cijfers in staan en het niet langer is dan 20 tekens.
    /// </summary>
    internal static string? LeadingToken(string text)
    {
        var match = LeadingNumber().Match(text.Trim());
        if (!match.Success) return null;

        // The regex tail allows separators, so "23-04231." would otherwise keep its trailing dot
        // and get a different shape.
        var token = match.Value.TrimEnd('-', '_', '.', '/');
        // "AB-12" has two digits and is rejected. A token of 21 or more characters is rejected
        // too.
        return token.Count(char.IsAsciiDigit) < 3 || token.Length > 20 ? null : token;
    }

    /// <summary>De vorm van een getal: cijfers worden <c>9</c>, letters <c>A</c>, de rest blijft staan.</summary>
    internal static string ShapeOf(string token)
        => string.Concat(token.Select(c => char.IsAsciiDigit(c) ? '9' : char.IsLetter(c) ? 'A' : c));

    /// <summary>Een jaartal, een datum, een telefoonnummer of een postcode — geen dossiernummer.</summary>
    internal static bool LooksLikeOtherNumber(string token)
    {
        var digits = new string(token.Where(char.IsAsciiDigit).ToArray());

        // "2024" is a year and is skipped, but "4412" is outside 1950–2100 and stays a candidate.
        if (token.Length == 4 && int.TryParse(token, out var year) && year >= 1950 && year <= 2100) return true;

        if (DateTime.TryParseExact(token,
                ["yyyy-MM-dd", "yyyyMMdd", "dd-MM-yyyy", "yyyy.MM.dd", "dd.MM.yyyy", "yyyy_MM_dd", "yyyy-MM", "MM-yyyy"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            return true;

        // Telefoonnummer: tien of meer cijfers die met 0 beginnen, hooguit met spaties of streepjes ertussen.
        if (digits.Length >= 10 && digits[0] == '0' && token.All(c => char.IsAsciiDigit(c) || c is ' ' or '-')) return true;

        // Matches four digits, an optional space and two ASCII letters, such as "1234 AB".
        return PostalCode().IsMatch(token);
    }

    /// <summary>Het patroon dat past bij de voorbeelden van de gekozen vormen.</summary>
    public static NumberPattern PatternFor(IEnumerable<NumberShape> shapes)
        => NumberPattern.FromExamples(shapes.SelectMany(s => s.Examples));

    // Per getal alle vindplaatsen samenvoegen. Een kandidaat uit een lijst telt alleen als de hele cel
    // het getal is, met de naam uit de lijst; anders het getal aan het begin (de rest is de naam) of
    // ergens in de tekst (de tekst zonder het getal is de naam).
    public static IReadOnlyList<ScanResult> Merge(IEnumerable<ScanCandidate> candidates, NumberPattern pattern)
    {
        var hits = new Dictionary<string, List<(ScanCandidate Candidate, string Name)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in candidates)
        {
            string number, name;
            if (candidate.ListName is { } list)
            {
                // A list cell counts only when the first pattern match is the whole trimmed cell.
                // Otherwise number becomes null and the candidate is dropped at the null check
                // below.
                number = pattern.FindAll(candidate.Text).FirstOrDefault() == candidate.Text.Trim() ? candidate.Text.Trim() : null!;
                name = list;
            }
            else if (pattern.Leading(candidate.Text) is { } leading)
            {
                number = leading;
                // The name is whatever follows the leading number, cleaned of separators and
                // whitespace.
                name = Clean(candidate.Text[leading.Length..]);
            }
            else if (pattern.Find(candidate.Text) is not { Count: >= 1 } middle)
            {
                continue;
            }
            else
            {
                var (at, found) = middle[0];
                number = found;
                // The number is cut out of the text, and brackets left empty by that are removed.
                // "Brief (23-04231)" becomes "Brief".
                name = Clean(candidate.Text.Remove(at, found.Length).Replace("()", "").Replace("[]", ""));
            }

            if (number is null) continue;
            if (!hits.TryGetValue(number, out var finds)) hits[number] = finds = [];
            finds.Add((candidate, name));
        }

        // Sterke vindplaatsen vóór zwakke, daarna de rang van de bron; de naam komt van de eerste
        // vindplaats die er een heeft. Zijn alle vindplaatsen zwak, dan blijft de naam leeg.
        return hits.Select(pair =>
        {
            // OrderBy on a bool puts false (strong) before true (weak). Within each group, the
            // source rank decides.
            var ordered = pair.Value.OrderBy(f => f.Candidate.Weak).ThenBy(f => ScanSources.Rank(f.Candidate.Source)).ToList();
            var best = ordered[0];
            // With at least one strong find, only strong finds supply the name. The first
            // non-empty name in sort order wins, so a weak find never names a number that also has
            // a strong find.
            var bestName = ordered.Where(f => !f.Candidate.Weak || ordered.All(o => o.Candidate.Weak)).Select(f => f.Name).FirstOrDefault(n => n.Length > 0) ?? "";
            return new ScanResult(
                pair.Key,
                ordered.All(f => f.Candidate.Weak) ? "" : bestName, // verzonnen naam is erger dan lege naam
                best.Candidate.Source,
                ordered.Select(f => f.Candidate.Source).Distinct().ToList(),
                ordered.Select(f => f.Candidate.Location).Where(l => l.Length > 0).Distinct().Take(5).ToList(),
                ordered.All(f => f.Candidate.Weak));
        }).OrderBy(r => r.Number, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string Clean(string rest)
    {
        var cleaned = Whitespace().Replace(rest, " ").Trim(' ', '-', '_', '.', ',', ':');
        // Names are capped at 200 characters.
        return cleaned.Length <= 200 ? cleaned : cleaned[..200]; // hele mailonderwerpen
    }

    public static string ToFile(IEnumerable<ScanResult> results)
    {
        var sb = new StringBuilder("nummer\tnaam\tbron\r\n");
        // Source is written as is, without Field.
        foreach (var result in results) sb.Append(Field(result.Number)).Append('\t').Append(Field(result.Name)).Append('\t').Append(result.Source).Append("\r\n");
        return sb.ToString();
    }

    private static string Field(string value)
    {
        value = value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        // Tabs and line breaks become spaces so each result stays on one row. A value containing a
        // quote or semicolon is wrapped in quotes, with inner quotes doubled.
        return value.Contains('"') || value.Contains(';') ? $"\"{value.Replace("\"", "\"\"")}\"" : value;
    }

    // --- Lijsten: rijen met het getal in een kolom

    /// <summary>
    /// Kandidaten uit een tabel. De kolom met de meeste getallen is de nummerkolom; de naam komt uit
    /// een kolom met letters, bij voorkeur met een naam- of klantkop, dan de kolom met de meeste tekst,
    /// dan de kolom die het dichtst rechts van het getal staat.
    /// </summary>
    public static IReadOnlyList<ScanCandidate> FromTable(IReadOnlyList<IReadOnlyList<string>> rows, NumberPattern pattern, string location)
    {
        if (rows.Count == 0) return [];

        var width = rows.Max(r => r.Count);

        // Kolomkeuze: de kolom waarin de meeste cellen een getal zijn; bij gelijke stand de meest linkse.
        int Count(int column) => rows.Count(r => column < r.Count && IsNumber(r[column].Trim(), pattern));
        // Ties go to the leftmost column because of the ascending column index.
        var numberColumn = Enumerable.Range(0, width).OrderByDescending(Count).ThenBy(c => c).First();
        // Without any number cell there is nothing to report, so no candidates are returned.
        if (Count(numberColumn) == 0) return [];

        // Afstand tot de nummerkolom: eerst de kolommen rechts ervan, de dichtstbijzijnde voorop,
        // daarna die links ervan.
        static int Distance(int column, int numberColumn, int width) => column > numberColumn ? column - numberColumn : width + column;

        // The first row is treated as a header only when its number-column cell is not itself a
        // number. In both cases it is excluded or included consistently by the filter below.
        var header = rows[0].Count > numberColumn && !IsNumber(rows[0][numberColumn].Trim(), pattern)
            ? rows[0] : null; // geen header, of de eerste rij is al data
        var column = Enumerable.Range(0, width)
            .Where(c => c != numberColumn) // niet de nummerkolom zelf
            .Where(c => rows.Any(r => c < r.Count && r[c].Trim().Any(char.IsLetter))) // er staan letters in
            .OrderBy(c => (header is not null && c < header.Count ? header[c].Trim().ToLowerInvariant() : "") switch
            {
                "" => 3,
                var title when NameWords.Any(title.Contains) => 0,
                var title when PartyWords.Any(title.Contains) => 1,
                _ => 2,
            }) // naamkop, dan klantkop, dan een andere kop, dan geen kop
            .ThenByDescending(c => rows.Count(r => c < r.Count && r[c].Trim().Any(char.IsLetter))) // de meeste cellen met letters
            .ThenBy(c => Distance(c, numberColumn, width)) // dichter bij het getal gaat voor
            .Cast<int?>().FirstOrDefault();

        // Only rows whose number cell passes IsNumber become candidates, so a header row never
        // becomes a candidate.
        return rows.Where(r => numberColumn < r.Count && IsNumber(r[numberColumn].Trim(), pattern))
            .Select(r => new ScanCandidate(
                r[numberColumn].Trim(),
                ScanSources.List,
                location,
                false,
                column is { } c && c < r.Count ? Clean(r[c]) : ""))
            .ToList();
    }

    private static bool IsNumber(string cell, NumberPattern pattern)
        => cell.Length > 0 && (pattern.Expression is null
            ? LeadingToken(cell) == cell && !LooksLikeOtherNumber(cell) // de hele cel moet het getal zijn
            : pattern.FindAll(cell).FirstOrDefault() == cell); // met patroon moet de eerste vondst de hele cel zijn

    /// <summary>Een csv, zonder bibliotheek: tab, puntkomma of komma als scheidingsteken, naar wat in de eerste 20 regels staat; <c>""</c> quotering meegenomen.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> ReadCsv(string text)
    {
        // Blank and whitespace-only lines are dropped before splitting.
        var lines = text.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0).ToList();
        var sample = lines.Take(20).ToList();
        // Tab wins over semicolon, and semicolon over comma, if any of the first 20 lines contains
        // it.
        var separator = sample.Any(l => l.Contains('\t')) ? '\t' : sample.Any(l => l.Contains(';')) ? ';' : ',';
        return lines.Select(l => Split(l, separator)).ToList();
    }

    private static List<string> Split(string line, char separator)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            // Inside quotes, a doubled quote yields one literal quote and skips the second.
            if (c == '"' && quoted && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; continue; }
            if (c == '"') { quoted = !quoted; continue; }
            // A separator inside quotes is kept as text.
            if (c == separator && !quoted) { cells.Add(sb.ToString()); sb.Clear(); continue; }
            sb.Append(c);
        }
        // The last cell is always added, so a line ending in a separator yields a trailing empty
        // cell.
        cells.Add(sb.ToString());
        return cells;
    }

    private static readonly string[] NameWords = ["naam", "name", "titel", "title"];
    private static readonly string[] PartyWords = ["klant", "cliënt", "client", "relatie", "debiteur", "opdrachtgever"];

    /// <summary>Een xlsx of csv waarvan de naam eruitziet als "de dossierlijst".</summary>
    public static bool LooksLikeList(string fileName)
    {
        // The extension check ignores case, so ".XLSX" also qualifies.
        if (Path.GetExtension(fileName).ToLowerInvariant() is not (".xlsx" or ".csv")) return false;

        var name = Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant();
        return ListWords.Any(name.Contains);
    }

    private static readonly string[] ListWords = ["dossier", "project", "zaak", "zaken", "klant", "relatie", "matter", "opdracht"];

    // Hoogstens vier letters, eventueel een scheidingsteken, dan een cijfer gevolgd door cijfers,
    // letters en - _ . /
    [System.Text.RegularExpressions.GeneratedRegex(@"^[\p{L}]{0,4}[-_ ./]?\d[\d\p{L}\-_./]*")]
    private static partial Regex LeadingNumber();

    [System.Text.RegularExpressions.GeneratedRegex(@"^\d{4}\s?[A-Za-z]{2}$")]
    private static partial Regex PostalCode();

    [System.Text.RegularExpressions.GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
