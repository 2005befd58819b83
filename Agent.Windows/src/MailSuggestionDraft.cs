using System.Globalization;
using Agent.Core;

namespace Agent.Windows;

/// <summary>
/// A mail that may carry extra work, as the day offers it: the project, activity and description
/// the person can still change before accepting.
/// </summary>
internal sealed class MailSuggestionDraft
{
    private MailSuggestionDraft(MailSuggestion suggestion, IReadOnlyList<ProjectChoice> choices,
        ProjectChoice? choice, IReadOnlyList<string> activities, bool direct)
    {
        Suggestion = suggestion;
        Choices = choices;
        Choice = choice;
        Activities = activities;
        Activity = suggestion.Activity.Length > 0 ? suggestion.Activity : activities.FirstOrDefault() ?? "";
        Description = suggestion.Description;
        Direct = direct;
    }

    /// <summary>
    /// The projects on offer are those whose hours count on a budget, the only ones extra work
    /// applies to. An employee who may order extra work accepts directly; otherwise the
    /// acceptance goes to the administration as a proposal.
    /// </summary>
    public static MailSuggestionDraft For(MailSuggestion suggestion, IReadOnlyList<Project> projects,
        IReadOnlySet<string> budgetProjects, IReadOnlyList<string> activities, bool extraWorkByEmployee)
    {
        var choices = projects.Where(p => budgetProjects.Contains(p.Number)).Select(ProjectChoice.For).ToList();
        var choice = choices.FirstOrDefault(c =>
            string.Equals(c.Project!.Number, suggestion.ProjectNumber, StringComparison.OrdinalIgnoreCase));
        return new(suggestion, choices, choice, activities, extraWorkByEmployee);
    }

    public MailSuggestion Suggestion { get; }
    public IReadOnlyList<ProjectChoice> Choices { get; }
    public ProjectChoice? Choice { get; set; }
    public IReadOnlyList<string> Activities { get; }
    public string Activity { get; set; }
    public string Description { get; set; }
    /// <summary>Whether accepting makes the order at once rather than proposing it.</summary>
    public bool Direct { get; }

    private string ProjectLabel => Choice?.Label ?? Suggestion.ProjectNumber;

    public string Title => Strings.MailSuggestionTitle(ProjectLabel);

    public string From => Strings.MailSuggestionFrom(Suggestion.Sender,
        Suggestion.Received.ToString(Strings.FormatDayMonth, CultureInfo.CurrentCulture));

    /// <summary>What the day says once the suggestion is accepted.</summary>
    public string DoneText => Direct ? Strings.MailSuggestionDone(ProjectLabel) : Strings.MailSuggestionProposed;

    /// <summary>Accepts with the project chosen; without one there is nothing to accept.</summary>
    public bool Accept(LocalStore store, DateTimeOffset now)
    {
        if (Choice?.Project is not { } project)
            return false;
        store.AcceptSuggestion(Suggestion.Id, project.Number, Suggestion.From, Activity, Description.Trim(), Direct, now);
        return true;
    }

    /// <summary>The work is paid at a fixed price, so no extra work comes of it.</summary>
    public void Decline(LocalStore store, DateTimeOffset now) =>
        store.DeclineSuggestion(Suggestion.Id, Choice?.Project?.Number ?? Suggestion.ProjectNumber, now);

    /// <summary>Hidden for the rest of the day; it comes back the next.</summary>
    public void Later(LocalStore store, DateOnly day) => store.SnoozeSuggestion(Suggestion.Id, day);
}
