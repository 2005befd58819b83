namespace Agent.Core;

/// <summary>
/// Learns from the projects the employee chose by hand: a segment in the same program with the
/// same document, or else the same title, as a chosen one goes to that project again.
/// </summary>
public sealed class ChoiceLearner
{
    /// <summary>How far back chosen segments are read.</summary>
    public static readonly TimeSpan Window = TimeSpan.FromDays(90);

    public static ChoiceLearner Empty { get; } = new([]);

    private readonly Dictionary<(string App, string Clue), string> _choices;

    private ChoiceLearner(Dictionary<(string App, string Clue), string> choices) => _choices = choices;

    /// <summary>The choices of the last <see cref="Window"/>; a later choice for the same clue wins.</summary>
    public static ChoiceLearner From(LocalStore store, DateTimeOffset now)
    {
        var choices = new Dictionary<(string App, string Clue), string>();
        foreach (var segment in store.ChosenBetween(now - Window, now))
            if (Clue(segment) is { } clue)
                choices[(segment.App.ToLowerInvariant(), clue)] = segment.ProjectNumber!;
        return new ChoiceLearner(choices);
    }

    public LearnedMatch? Predict(Segment segment, ProjectMatcher matcher) =>
        Clue(segment) is { } clue && _choices.TryGetValue((segment.App.ToLowerInvariant(), clue), out var number)
            ? new LearnedMatch(matcher.Find(number), clue)
            : null;

    private static string? Clue(Segment segment) =>
        segment.Document is { Length: > 0 } document ? document
        : segment.Title is { Length: > 0 } title ? title
        : null;
}
