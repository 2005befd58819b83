using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Agent.Core;

/// <summary>The editor's view of one development rule, mutable, with each list as the text that fills the
/// editor's textbox.</summary>
public sealed class DevelopmentRuleEdit : INotifyPropertyChanged
{
    public string Name { get; set; } = "";
    public string ProjectNumber { get; set; } = "";
    public string Activity { get; set; } = "";
    /// <summary>The folders the rule's work opens, one per line.</summary>
    public string Folders
    {
        get => _folders;
        set
        {
            // Assigning an unchanged text raises no PropertyChanged, so rebinding the same value
            // does not bounce back into the editor.
            if (_folders == value) return;
            _folders = value;
            Changed();
        }
    }

    /// <summary>The words whose appearance in a document title places the time there.</summary>
    public string TitleWords { get; set; } = "";
    /// <summary>The applications whose time belongs to the rule's work.</summary>
    public string Apps { get; set; } = "";

    /// <summary>The names of the rule's test projects.</summary>
    public string TestProjects { get; set; } = "";

    /// <summary>Whether the rule's test projects are shown.</summary>
    public bool ShowTestProjects { get; set; } = true;
    private string _folders = "";
    /// <summary>
    /// Folders are split on line breaks only, since a folder path may itself contain a comma or
    /// semicolon.
    /// </summary>
    private static readonly char[] LineBreaks = ['\r', '\n'];
    /// <summary>
    /// Title words, applications and test projects may be separated by commas, semicolons or line
    /// breaks alike.
    /// </summary>
    private static readonly char[] Separators = ['\r', '\n', ',', ';'];

    /// <summary>Raised when a property's value changes.</summary>
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a call from the Folders setter
    /// reports "Folders".
    /// </summary>
    private void Changed([CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>A rule's values for the editor.</summary>
    public static DevelopmentRuleEdit From(DevelopmentRule rule) => new()
    {
        Name = rule.Name,
        ProjectNumber = rule.ProjectNumber,
        Activity = rule.Activity,
        Folders = string.Join(System.Environment.NewLine, rule.Folders),
        TitleWords = string.Join(", ", rule.TitleWords),
        Apps = string.Join(", ", rule.Apps),
        TestProjects = string.Join(", ", rule.TestProjects),
        ShowTestProjects = rule.ShowTestProjects,
    };

    /// <summary>Adds a folder to the Folders text, if not already among its lines.</summary>
    public void AddFolder(string folder)
    {
        // The folder is trimmed before the duplicate test, so " C:\src " counts as already present
        // when "C:\src" is.
        folder = folder.Trim();
        var lines = Lines(Folders);
        if (folder.Length > 0 && !lines.Contains(folder, System.StringComparer.OrdinalIgnoreCase))
            Folders = string.Join(System.Environment.NewLine, lines.Append(folder));
    }

    /// <summary>This edit's values as the rule it would add, or null when it has no name, code, folder,
    /// title word or application.</summary>
    /// <remarks>An empty name falls back on the activity, or else on a default label.</remarks>
    public DevelopmentRule ToRule()
    {
        var folders = Lines(Folders);
        var titleWords = Items(TitleWords);
        // Applications are lowercased for the rule, though duplicates were already merged ignoring
        // case.
        var apps = Items(Apps).Select(a => a.ToLowerInvariant()).ToList();
        var testProjects = Items(TestProjects);
        var name = (Name ?? "").Trim();
        var number = (ProjectNumber ?? "").Trim();
        var activity = (Activity ?? "").Trim();
        // Nothing to name the rule by and nothing to recognise work by means nothing to add.
        if (name.Length == 0 && number.Length == 0 && folders.Count == 0 && titleWords.Count == 0 && apps.Count == 0)
            return null;
        // The activity's label is the fallback for an unnamed rule
        if (name.Length == 0) name = activity.Length > 0 ? activity : DevelopmentRule.DefaultActivity;
        // Test projects and ShowTestProjects are carried over but never decide whether a rule is
        // made.
        return new DevelopmentRule(name, folders, apps, titleWords, number, activity, testProjects, ShowTestProjects);
    }

    /// <summary>The edits as the rules that add them.</summary>
    public static IReadOnlyList<DevelopmentRule> ToRules(IEnumerable<DevelopmentRuleEdit> edits)
    {
        var rules = new List<DevelopmentRule>();
        // OfType drops the nulls that ToRule returns for empty edits, so blank editor rows add no
        // rule.
        rules.AddRange(edits.Select(e => e.ToRule()).OfType<DevelopmentRule>());
        return new ReadOnlyCollection<DevelopmentRule>(rules);
    }

    /// <summary>
    /// Entries are trimmed, blank ones dropped and case-insensitive duplicates removed, keeping the
    /// first spelling in order.
    /// </summary>
    private static List<string> Lines(string text) =>
        (text ?? "").Split(LineBreaks, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

    private static List<string> Items(string text) =>
        (text ?? "").Split(Separators, System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
}
