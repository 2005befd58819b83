using Xunit;

namespace Agent.Core.Tests;

public class ProjectSourceTests
{
    static readonly NumberPattern Pattern = NumberPattern.FromExamples(["P1234"]);

    [Fact]
    public void ReadsProjectsFromNumberedFolders()
    {
        using var temp = new TestStore();
        string[] folders = [@"a/P1001 - Bakker/P1003 Onder", "a/Klanten/P1002_Jansen", "a/Archief", "b/P1004.Smit"];
        foreach (var folder in folders) Directory.CreateDirectory(Path.Combine(temp.Folder, folder));
        var roots = $"{Path.Combine(temp.Folder, "a")} ; ;{Path.Combine(temp.Folder, "b")};{Path.Combine(temp.Folder, "weg")}";

        Assert.Equal([new Project("P1001", "Bakker"), new("P1004", "Smit")], ProjectSource.FromFolder(roots, Pattern));
        // One level deeper finds the client's folders, but never searches inside a numbered folder.
        Assert.Equal([new Project("P1001", "Bakker"), new("P1002", "Jansen"), new("P1004", "Smit")], ProjectSource.FromFolder(roots, Pattern, depth: 2));
    }

    [Fact]
    public void ReadsProjectsFromACsvFile()
    {
        using var temp = new TestStore();
        var path = Path.Combine(temp.Folder, "projecten.csv");
        File.WriteAllLines(path, ["", "Nummer,Naam,Status", "P1002,\"Bakker, Zn\",actief", "P1001,Jansen", "P1002,Dubbel", "P1003 totaal,x", "", "\"P1004\",\"Smit \"\"BV\"\"\""]);

        Assert.Equal([new Project("P1001", "Jansen"), new("P1002", "Bakker, Zn"), new("P1004", "Smit \"BV\"")], ProjectSource.FromCsv(path, Pattern));
        File.WriteAllLines(path, ["P1001;Bakker, Zn", "P1002\tJansen"]);
        Assert.Equal([new Project("P1001", "Bakker, Zn")], ProjectSource.FromCsv(path, Pattern));
    }
}
