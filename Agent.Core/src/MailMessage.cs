namespace Agent.Core;

/// <summary>One received mail, as a mail source reads it.</summary>
public sealed record MailMessage(
    string Id,
    string ConversationId,
    DateTimeOffset Received,
    string From,
    string Subject,
    string Body,
    IReadOnlyList<string> AttachmentNames,
    bool AutoReply);
