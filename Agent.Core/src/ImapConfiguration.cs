/*
 * Holds IMAP account settings and round-trips them through JSON; FromJson returns null for null,
 * empty or malformed input instead of throwing. ImapGuess carries a proposed host and port with
 * flags.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Agent.Core;

public sealed record ImapAccount(string Address, string Host, int Port, string User, string Password)
{
    public const int SslPort = 993;

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>Null bij JSON dat niets bruikbaars bevat.</summary>
    public static ImapAccount? FromJson(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            // JSON that is the literal null also yields null here.
            return JsonSerializer.Deserialize<ImapAccount>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

public sealed record ImapGuess(string Host, int Port, bool AppPassword = false, bool Microsoft = false);
