namespace Agent.Core;

/// Aanbod om een map of programma bij een ontwikkelregel te onthouden,
/// zodat het voortaan vanzelf herkend wordt.
public sealed record RememberOffer(string RuleName, string? Folder, string? App)
{
    /// <summary>
    /// When no folder is given, the App text is shown through DayDevProgram.
    /// </summary>
    public string Text => Strings.DayDevRemember(Folder ?? Strings.DayDevProgram(App), RuleName);

    /// De instelling zoals die moet worden opgeslagen als je "onthouden" kiest.
    public AgentSettings Apply(AgentSettings settings) =>
        settings.AddToDevelopmentRule(RuleName, Folder, App);
}
