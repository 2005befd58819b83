/*
 * Turns approved hour entries into delimited text laid out by an ExportLayout: an optional header
 * row, then one row per entry with a cell for each configured column in order. Values are
 * formatted culture-independently, user text that a spreadsheet could read as a formula gets a
 * leading apostrophe, and cells holding the separator, quotes or line breaks are quoted. Write
 * pairs every entry with the same employee name and saves the text as UTF-8.
 */
using System.Globalization;
using System.Text;

namespace Agent.Core;

/// <summary>
/// Value is only used for a field the switch in HoursExport doesn't handle, giving a column with
/// fixed text.
/// </summary>
public sealed record ExportColumn(ExportField Field, string Header, string Value = "");

public sealed record ExportLayout
{
    public string Separator { get; init; } = ";";
    public string DecimalSeparator { get; init; } = ",";
    public string DateFormat { get; init; } = "dd-MM-yyyy";
    public bool Header { get; init; } = true;
    public IReadOnlyList<ExportColumn> Columns { get; init; } =
    [
        new(ExportField.Date, "Datum"),
        new(ExportField.ProjectNumber, "Dossier"),
        new(ExportField.ProjectName, "Naam"),
        new(ExportField.Activity, "Soort werk"),
        new(ExportField.Hours, "Uren"),
        new(ExportField.Description, "Omschrijving"),
    ];
}

public static class HoursExport
{
    /// <summary>
    /// UTF8Encoding(true) writes a byte order mark at the start of the file.
    /// </summary>
    public static void Write(string path, IEnumerable<ApprovedEntry> entries, ExportLayout layout, string employee)
        => File.WriteAllText(path, ToText(entries.Select(e => (e, employee)), layout), new UTF8Encoding(true));

    public static string ToText(IEnumerable<(ApprovedEntry entry, string employee)> rows, ExportLayout layout)
    {
        var text = new StringBuilder();
        if (layout.Header) AppendLine(text, layout, layout.Columns.Select(c => c.Header));
        foreach ((ApprovedEntry entry, string employee) in rows)
            AppendLine(text, layout, layout.Columns.Select(c => Value(c, entry, layout, employee)));
        return text.ToString();
    }

    /// <summary>
    /// Hours divides as decimal and rounds to two places: 90 minutes gives 1.5, "1.50", then "1,50"
    /// with the default decimal separator. Duration uses integer division, so 90 gives "1:30" and 5
    /// gives "0:05".
    /// </summary>
    private static string Value(ExportColumn column, ApprovedEntry entry, ExportLayout layout, string employee)
        => column.Field switch
        {
            ExportField.Date => entry.Day.ToString(layout.DateFormat, CultureInfo.InvariantCulture),
            ExportField.ProjectNumber => Plain(entry.ProjectNumber),
            ExportField.ProjectName => Plain(entry.ProjectName),
            ExportField.Activity => Plain(entry.Activity),
            ExportField.Hours => ((decimal)entry.Minutes / 60).ToString("0.00", CultureInfo.InvariantCulture)
                .Replace(".", layout.DecimalSeparator),
            ExportField.Minutes => entry.Minutes.ToString(CultureInfo.InvariantCulture),
            ExportField.Duration => $"{entry.Minutes / 60}:{entry.Minutes % 60:00}",
            ExportField.Description => Plain(entry.Description),
            ExportField.Employee => Plain(employee),
            _ => column.Value,
        };

    /// <summary>Spreadsheets vatten een cel op die met = + - @ begint als formule. Een omschrijving van de gebruiker mag nooit zo een formule worden.</summary>
    private static string Plain(string text) => text.Length > 0 && text[0] is '=' or '+' or '-' or '@' or '\t' or '\r'
        ? "'" + text
        : text;

    /// <summary>
    /// Every row, the last included, ends with CRLF whatever the platform.
    /// </summary>
    private static void AppendLine(StringBuilder text, ExportLayout layout, IEnumerable<string> fields)
        => text.AppendJoin(layout.Separator, fields.Select(f => Quote(f, layout.Separator))).Append("\r\n");

    /// <summary>
    /// With ";" as separator, a;b becomes "a;b", and embedded quotes are doubled, so He said "x"
    /// becomes "He said ""x""".
    /// </summary>
    private static string Quote(string value, string separator)
        => value.Contains(separator) || value.Contains('"') || value.Contains('\n') || value.Contains('\r')
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
}
