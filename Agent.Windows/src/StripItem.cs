using Agent.Core;

namespace Agent.Windows;

/// <summary>One day of the week strip, and whether it is the day shown.</summary>
internal sealed record StripItem(StripDay Day, bool IsShownDay);
