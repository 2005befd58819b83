using System;

namespace Agent.Core;

/// <summary>A mail that may carry more work for <see cref="ProjectNumber"/>.</summary>
public sealed record MailSuggestion(
    long Id,
    string Conversation,
    string ProjectNumber,
    DateTimeOffset Received,
    string Sender,
    string Quote,
    string Description,
    int Score,
    MailSuggestionState State,
    DateOnly? SnoozedUntil,
    DateOnly From,
    string Activity,
    bool Direct = false)
{
    /// <summary>A snoozed suggestion comes back when its date has passed.</summary>
    public bool IsVisible(DateOnly today) =>
        State == MailSuggestionState.Open && (SnoozedUntil is not { } s || s < today);
}
