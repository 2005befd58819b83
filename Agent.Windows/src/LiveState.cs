using Agent.Core;

namespace Agent.Windows;

/// <summary>The measuring as it stands now, for the measurements window's status card.</summary>
internal sealed class LiveState
{
    public bool Paused { get; init; }
    public bool Licensed { get; init; }
    public string NotMeasuringText { get; init; } = "";
    /// <summary>The last sample taken.</summary>
    public Sample? Sample { get; init; }
    /// <summary>The segment still running.</summary>
    public Segment? Current { get; init; }
}
