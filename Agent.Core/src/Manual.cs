namespace Agent.Core;

/// <summary>Where the over-my-schouder manual lives on the portal.</summary>
public static class Manual
{
    /// <summary>The employee page a person follows from the app.</summary>
    public const string EmployeeUrl = "https://cybedor.com/hulp/medewerker/";
}
