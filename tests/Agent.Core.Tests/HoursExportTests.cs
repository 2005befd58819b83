using System.Text;
using Xunit;

namespace Agent.Core.Tests;

public class HoursExportTests
{
    static readonly DateOnly Day = new(2025, 3, 7);
    static readonly ApprovedEntry[] Entries =
    [
        new(Day, "P1001", "Bakker; Zn", "Dossierwerk", 50, "=HYPERLINK(\"x\")"),
        new(Day.AddDays(1), "P1002", "Jansen", "Overleg", 125, "@bespreking"),
    ];

    [Fact]
    public void WritesTheDefaultLayoutForASpreadsheet()
    {
        using var temp = new TestStore();
        var path = Path.Combine(temp.Folder, "uren.csv");

        HoursExport.Write(path, Entries, new AgentSettings().Export, "Eva");

        var bytes = File.ReadAllBytes(path);
        Assert.True(bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble));
        Assert.Equal(
            "Datum;Dossier;Naam;Soort werk;Uren;Omschrijving\r\n" +
            "07-03-2025;P1001;\"Bakker; Zn\";Dossierwerk;0,83;\"'=HYPERLINK(\"\"x\"\")\"\r\n" +
            "08-03-2025;P1002;Jansen;Overleg;2,08;'@bespreking\r\n",
            File.ReadAllText(path));
    }

    [Fact]
    public void FollowsTheChosenColumnsSeparatorsAndDateFormat()
    {
        var layout = new ExportLayout
        {
            Separator = "\t", DecimalSeparator = ".", DateFormat = "yyyy-MM-dd", Header = false,
            Columns =
            [
                new(ExportField.Employee, "Wie"), new(ExportField.Date, "Dag"), new(ExportField.Minutes, "Min"),
                new(ExportField.Duration, "Duur"), new(ExportField.Hours, "Uren"), new(ExportField.Fixed, "Bureau", "Utrecht"),
                new(ExportField.ProjectName, "Naam"),
            ],
        };

        Assert.Equal(
            "Eva\t2025-03-07\t50\t0:50\t0.83\tUtrecht\tBakker; Zn\r\n" +
            "Eva\t2025-03-08\t125\t2:05\t2.08\tUtrecht\tJansen\r\n",
            HoursExport.ToText(Entries.Select(e => (e, "Eva")), layout));
    }
}
