using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Agent.Core;

namespace Agent.Windows;

/// <summary>
/// One editable row of the day: project, activity, duration and description, with what the draft
/// it came from said, so a redraw can tell the person's edits from the measurements'.
/// </summary>
internal sealed class DayRow : INotifyPropertyChanged
{
    private bool _selected;
    private ProjectChoice _choice;
    private string _activity;
    private string _duration;
    private bool _extra;
    private bool _highlighted;
    private bool _dimmed;
    private bool _canBeExtra;
    private BudgetView? _budget;

    public DayRow(List<ProjectChoice> choices, ProjectChoice choice, IReadOnlyList<string> activities,
        string activity, int minutes, string description, string reasons, bool extra)
    {
        Choices = choices;
        _choice = choice;
        Activities = activities;
        _activity = activity;
        _duration = Format(minutes);
        Description = description;
        Reasons = reasons;
        _extra = extra;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Minutes as the day shows them, "1:30"; <see cref="InputText.TryDuration"/> reads it back.</summary>
    public static string Format(int minutes) => DayText.Hours(minutes);

    /// <summary>The list every row's project box shares.</summary>
    public List<ProjectChoice> Choices { get; }
    public IReadOnlyList<string> Activities { get; }

    public bool Selected { get => _selected; set => Set(ref _selected, value); }

    public ProjectChoice Choice
    {
        get => _choice;
        set
        {
            if (Set(ref _choice, value))
                Changed(nameof(Color));
        }
    }

    public string Activity { get => _activity; set => Set(ref _activity, value); }

    /// <summary>The duration as typed.</summary>
    public string Duration { get => _duration; set => Set(ref _duration, value); }

    /// <summary>The minutes the duration reads as; zero when it can't be read.</summary>
    public int Minutes => InputText.TryDuration(Duration, out var minutes) ? minutes : 0;

    /// <summary>Whether the row is extra work, outside the budget.</summary>
    public bool Extra
    {
        get => _extra;
        set
        {
            ExtraByHand = true;
            Set(ref _extra, value);
        }
    }

    /// <summary>Whether the person set <see cref="Extra"/>, so an order no longer decides it.</summary>
    public bool ExtraByHand { get; private set; }

    /// <summary>The extra-work order the row falls under, if any.</summary>
    public ExtraWorkScope? Order { get; private set; }

    /// <summary>An order makes the row extra work, unless the person decided otherwise.</summary>
    public void ApplyOrder(ExtraWorkScope? order)
    {
        Order = order;
        if (!ExtraByHand)
            Set(ref _extra, order is not null, nameof(Extra));
    }

    public string Description { get; set; }
    public string Reasons { get; }
    public bool HasProject => Choice.Project is not null;

    public Func<Project?, Brush> ColorFor { get; init; } = _ => DayPalette.Unassigned;
    /// <summary>The project's colour in the day's palette.</summary>
    public Brush Color => ColorFor(Choice.Project);

    public string SourceText { get; init; } = "";
    /// <summary>The starts of the segments the row adds up.</summary>
    public IReadOnlyList<DateTimeOffset> Starts { get; init; } = [];
    public string Development { get; init; } = "";
    public string TestedWith { get; init; } = "";
    public bool PossibleTest { get; init; }
    public string PossibleTestTip { get; init; } = "";
    /// <summary>The project a development mark can be booked back to.</summary>
    public string? BackTo { get; init; }
    public string Wbso { get; init; } = "";
    public int WbsoMinutes { get; init; }
    public int WbsoDoubtMinutes { get; init; }
    public string WbsoDeadlineNote { get; init; } = "";
    /// <summary>The person's answer on development hours; null until asked.</summary>
    public bool? WbsoDecision { get; set; }

    /// <summary>The project number ("" for none) and activity of the draft the row came from.</summary>
    public (string Project, string Activity) DraftKey { get; init; }
    public int DraftMinutes { get; init; }
    public string DraftDescription { get; init; } = "";

    /// <summary>Whether the person changed anything the draft said.</summary>
    public bool Edited =>
        (Choice.Project?.Number ?? "") != DraftKey.Project || Activity != DraftKey.Activity
        || Description != DraftDescription || Minutes != DraftMinutes || ExtraByHand || WbsoDecision is not null;

    public bool CanBeExtra { get => _canBeExtra; set => Set(ref _canBeExtra, value); }
    /// <summary>The budget left on the row's project, shown on its first row only.</summary>
    public BudgetView? Budget { get => _budget; set => Set(ref _budget, value); }

    public bool IsHighlighted { get => _highlighted; set => Set(ref _highlighted, value); }
    public bool IsDimmed { get => _dimmed; set => Set(ref _dimmed, value); }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        Changed(name);
        return true;
    }

    private void Changed(string name) => PropertyChanged?.Invoke(this, new(name));
}
