namespace Agent.Core
{
    /// <summary>
    /// An app that can be opened by name, with what it is called on Windows and on the Mac.
    /// </summary>
    /// <param name="Name">What it is called to the user.</param>
    /// <param name="Key">The word a script or the model uses for it.</param>
    /// <param name="Windows">Its names on Windows.</param>
    /// <param name="Mac">Its names on the Mac.</param>
    /// <param name="Activity">What the app does, in a few words; empty when the name says it.</param>
    public sealed record KnownApp(
        string Name,

        string Key,

        string[] Windows,
        string[] Mac,

        string Activity);
}
