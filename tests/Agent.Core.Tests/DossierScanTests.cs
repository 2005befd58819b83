using Agent.Core.DossierScan;
using Xunit;

namespace Agent.Core.Tests;

public class DossierScanTests
{
    [Fact]
    public void WalksATreeForFoldersAndNumberedFiles()
    {
        using var temp = new TestStore();
        var root = Path.Combine(temp.Folder, "schijf");
        foreach (var folder in new[] { "23-04231 Bakker/sub", "node_modules/23-09999 x", ".git/23-09998", "diep/d2/23-09997" })
            Directory.CreateDirectory(Path.Combine(root, folder));
        foreach (var file in new[] { "23-04231 Bakker/Brief 23-04232.docx", "23-04231 Bakker/notes.txt", "~$tmp 12345.docx", "Projectlijst.csv" })
            File.WriteAllText(Path.Combine(root, file), "");
        var lists = new List<string>();

        var found = FolderWalker.Walk(new RealFileSystem(), root, ScanSources.Folder, maxDepth: 2, lists: lists).ToList();

        Assert.Equal(["23-04231 Bakker/False", "Brief 23-04232/True", "d2/False", "diep/False", "sub/False"],
            found.Select(c => $"{c.Text}/{c.Weak}").Order(StringComparer.Ordinal));
        Assert.All(found, c => Assert.Equal(ScanSources.Folder, c.Source));
        Assert.Equal([Path.Combine(root, "Projectlijst.csv")], lists);
    }

    [Fact]
    public void SuggestsTheShapeOfTheNumbersAndMergesWhereEachWasFound()
    {
        ScanCandidate Map(string text, bool weak = false) => new(text, ScanSources.Folder, "C:/" + text, weak);
        ScanCandidate[] strong =
        [
            Map("23-04231 Bakker"), Map("23-04231 kopie"), Map("23-04233 Jansen"), Map("23-04240 Smit"),
            Map("2024"), Map("2023"), Map("2022"), Map("2024-03-01 notulen"), Map("2024-03-02"), Map("2024-03-04"),
            Map("0612345678"), Map("0687654321"), Map("0201234567"),
        ];
        ScanCandidate[] weak = [Map("4412 a", true), Map("4413 b", true), Map("4414 c", true)];

        var shape = Assert.Single(DossierFinder.SuggestShapes([.. strong, .. weak]));
        Assert.Equal(("99-99999", 3), (shape.Shape, shape.Count));
        Assert.Equal("9999", Assert.Single(DossierFinder.SuggestShapes(weak)).Shape);

        var pattern = DossierFinder.PatternFor([shape]);
        var merged = DossierFinder.Merge(
        [
            Map("Brief 23-04231", weak: true), Map("23-04231 Bakker"),
            new("RE: offerte (23-04240)", ScanSources.Outlook, "Inbox"),
            Map("23-04233 Jansen"), new("23-04233", ScanSources.List, "lijst.csv", false, "Jansen; BV"),
            Map("Factuur 23-04250", weak: true), Map("Notities"),
        ], pattern);

        Assert.Equal(
            ["23-04231|Bakker|map|map|False", "23-04233|Jansen; BV|lijst|lijst,map|False", "23-04240|RE: offerte|Outlook|Outlook|False", "23-04250||map|map|True"],
            merged.Select(r => $"{r.Number}|{r.Name}|{r.Source}|{string.Join(',', r.Sources)}|{r.Weak}"));
        Assert.Equal(["C:/23-04231 Bakker", "C:/Brief 23-04231"], merged[0].Locations);
        Assert.Equal("nummer\tnaam\tbron\r\n23-04231\tBakker\tmap\r\n23-04233\t\"Jansen; BV\"\tlijst\r\n", DossierFinder.ToFile(merged.Take(2)));
    }

    [Fact]
    public void ReadsAListWithTheNumberAndNameColumns()
    {
        var rows = DossierFinder.ReadCsv("Omschrijving;Dossiernr;Klant;Naam\r\nVerbouwing;23-04231;Bakker;Bakker BV\r\n\r\n;23-04233;Jansen;\"Jansen; BV\"\n;totaal;;\n");

        Assert.Equal(4, rows.Count);
        Assert.Equal(
            [("23-04231", "Bakker BV"), ("23-04233", "Jansen; BV")],
            DossierFinder.FromTable(rows, NumberPattern.FromExamples(["23-04231"]), "lijst.csv").Select(c => (c.Text, c.ListName)));
        Assert.Equal(
            [("23-04231", "Verbouwing"), ("23-04233", "")],
            DossierFinder.FromTable([["23-04231", "Verbouwing", "x"], ["23-04233"]], NumberPattern.None, "lijst.csv").Select(c => (c.Text, c.ListName)));
    }
}
