namespace Agent.Core;

/// <summary>Why a mail was tied to a project.</summary>
public enum MailMatchReason
{
    /// <summary>
    /// Values follow declaration order, so inserting a reason renumbers the later ones.
    /// </summary>
    Number,
    Conversation,
    Sender,
}
