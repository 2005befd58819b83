using Agent.Core;

namespace Agent.Windows;

/// <summary>A gap of the day as its list shows it, with the internal project and the choices it offers.</summary>
internal sealed record GapItem(DayGap Gap, Project? Internal, IReadOnlyList<ProjectChoice> Choices);
