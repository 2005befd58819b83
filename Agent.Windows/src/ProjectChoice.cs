using Agent.Core;

namespace Agent.Windows;

/// <summary>One entry of a project list: the project, or none, with what the list shows for it.</summary>
internal sealed record ProjectChoice(Project? Project, string Label)
{
    /// <summary>Built on each read, so the label follows the language.</summary>
    public static ProjectChoice Unassigned => new(null, Strings.Unassigned);

    public static ProjectChoice For(Project project) => new(project, DayText.ProjectLabel(project));
}
