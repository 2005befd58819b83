namespace Agent.Core;

/// <summary>Where a suggestion from mail stands.</summary>
public enum MailSuggestionState
{
    /// <summary>
    /// Open is zero, the default for a suggestion given no state.
    /// </summary>
    Open,
    Accepted,
    Sent,
    FixedPrice,
    Refused,
    Expired,
}
