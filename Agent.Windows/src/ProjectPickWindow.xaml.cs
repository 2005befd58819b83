using System.Windows;
using Agent.Core;

namespace Agent.Windows;

/// <summary>Assign one or more activities to a project (or keep them unassigned).</summary>
public partial class ProjectPickWindow
{
    private static ProjectChoice Automatic => new(null, Strings.PickAuto);

    /// <summary>
    /// For how many activities the prompt appears — the same prompt serves a
    /// whole selection, so the message has to say how many it will touch.
    /// </summary>
    internal ProjectPickWindow(int count, IReadOnlyList<Project> projects)
    {
        InitializeComponent();
        // PickMany takes the count, so the text names how many activities the choice will touch.
        PromptText.Text = count == 1 ? Strings.PickOne : Strings.PickMany(count);
        // Automatic comes first, then Unassigned, then every project, so index 0 is always
        // Automatic.
        List<ProjectChoice> choices = [Automatic, ProjectChoice.Unassigned, .. projects.Select(ProjectChoice.For)];
        ChoiceBox.ItemsSource = choices;
        ChoiceBox.SelectedIndex = 0;        // Automatic
        ChoiceBox.Focus();
    }

    /// <summary>
    /// The picked project's number, empty for unassigned, or <c>null</c> for
    /// the automatic choice.
    /// </summary>
    internal string? ProjectNumber { get; private set; }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (ChoiceBox.SelectedItem is not ProjectChoice choice)
        {
            return;
        }

        // Automatic is a get-only property that builds a new record on each read. Equality here
        // rests on record value equality, not identity. Unassigned gives an empty number, which
        // the caller keeps apart from null.
        ProjectNumber = choice == Automatic ? null : choice.Project?.Number ?? "";   // empty = Unassigned
        DialogResult = true;
    }
}
