namespace Agent.Core;

/// <summary>
/// The remote session this program runs in, told to the server in a header; null on the
/// machine's own console.
/// </summary>
public sealed record MachineEnvironment(string Session)
{
    public static MachineEnvironment? Current { get; } =
        Environment.GetEnvironmentVariable("SESSIONNAME") is { Length: > 0 } name
        && !name.Equals("Console", StringComparison.OrdinalIgnoreCase)
            ? new MachineEnvironment(name) : null;

    public string ToHeader() => Session;
}
