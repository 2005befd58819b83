using Agent.Core;

namespace Agent.Windows;

/// <summary>A meeting offered as work, with the choices for booking it elsewhere.</summary>
internal sealed record MeetingItem(MeetingSuggestion Meeting, IReadOnlyList<ProjectChoice> Choices);
