namespace Agent.Core;

/// <summary>Reads received mail from a mailbox.</summary>
public interface IMailSource
{
    string OwnAddress { get; }

    /// <summary>
    /// At most max messages come back, none received before since.
    /// </summary>
    IReadOnlyList<MailMessage> ReceivedSince(DateTimeOffset since, int max);
}
