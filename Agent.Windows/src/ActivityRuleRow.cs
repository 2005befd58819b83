namespace Agent.Windows;

/// <summary>
/// One activity rule under review: the app it matches and the activity it
/// produces.
/// </summary>
public sealed class ActivityRuleRow
{
    /// <summary>
    /// Both members start empty rather than null, so bindings never see null.
    /// </summary>
    public string App { get; set; } = "";

    public string Activity { get; set; } = "";
}
