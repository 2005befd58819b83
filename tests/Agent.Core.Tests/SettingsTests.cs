using Xunit;

namespace Agent.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void SavesAndLoadsTheSettings()
    {
        using var temp = new TestStore();
        var path = Path.Combine(temp.Folder, "config", "instellingen.json");
        var settings = new AgentSettings
        {
            SourceKind = ProjectSourceKind.Csv, SourcePath = @"C:\lijst.csv", Examples = ["P1234"], RoundingMinutes = 6,
            DevelopmentRules = [new DevelopmentRule("Agent", Folders: [@"C:\src"], ProjectNumber: "P2001", ShowTestProjects: false)],
            ActivityRules = [new("code", "Programmeren")],
            Export = new ExportLayout { Separator = ",", Columns = [new(ExportField.Fixed, "Bureau", "Utrecht")] },
        };
        Assert.Equal(new AgentSettings().ToJson(), AgentSettings.Load(path).ToJson());

        settings.Save(path);

        Assert.Contains("\"Csv\"", File.ReadAllText(path));
        Assert.Equal(settings.ToJson(), AgentSettings.Load(path).ToJson());
    }

    [Fact]
    public void ReadsTheSettingsTheServerSends()
    {
        var settings = AgentSettings.FromJson("""
            { "SourceKind": "None", "RoundingMinutes": 6, "InternalNumber": "I900", "Added": true,
              "DevelopmentRules": [ { "Name": "Agent", "Folders": [ "C:\\src" ] } ],
              "Export": { "Columns": [ { "Field": "Hours", "Header": "Uren" } ] } }
            """);

        Assert.Equal((ProjectSourceKind.None, 6, "I900"), (settings.SourceKind, settings.RoundingMinutes, settings.InternalNumber));
        // What the server leaves out keeps its default.
        Assert.Equal(new AgentSettings().ToJson(), (settings with
        {
            SourceKind = ProjectSourceKind.Folder, RoundingMinutes = 15, InternalNumber = "", DevelopmentRules = [],
            Export = new ExportLayout(),
        }).ToJson());
        var rule = Assert.Single(settings.DevelopmentRules);
        Assert.Equal([@"C:\src"], rule.Folders);
        Assert.Empty(rule.Apps);
        Assert.Equal(";", settings.Export.Separator);
        Assert.Equal(new ExportColumn(ExportField.Hours, "Uren"), Assert.Single(settings.Export.Columns));
    }
}
