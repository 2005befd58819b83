/*
 * Resolves the client credentials for linking a cloud calendar account by preferring the
 * environment variable and otherwise falling back to the built-in constant.
 */
using System;

namespace Agent.Core;

/// <summary>
/// Klient-id-ene bak kobling av skykalenderkonto. De leses fra miljøvariabler; de innebygde verdiene er tomme.
/// </summary>
public static class CloudCalendarApps
{
    public const string MicrosoftClientIdBuiltIn = "";
    public const string GoogleClientIdBuiltIn = "";
    public const string GoogleClientSecretBuiltIn = "";

    /// <summary>
    /// An unset variable and an empty one both count as missing; only a non-empty value overrides
    /// the constant.
    /// </summary>
    public static string MicrosoftClientId =>
        Environment.GetEnvironmentVariable("CYBEDOR_MS_CLIENT") is { Length: > 0 } m ? m : MicrosoftClientIdBuiltIn;

    public static string GoogleClientId =>
        Environment.GetEnvironmentVariable("CYBEDOR_GOOGLE_CLIENT") is { Length: > 0 } g ? g : GoogleClientIdBuiltIn;

    public static string? GoogleClientSecret =>
        Environment.GetEnvironmentVariable("CYBEDOR_GOOGLE_SECRET") is { Length: > 0 } s ? s : GoogleClientSecretBuiltIn;

    /// <summary>
    /// Any kind other than Microsoft is checked against the Google client id; the secret is not
    /// consulted.
    /// </summary>
    public static bool Available(CloudCalendarKind kind) => kind == CloudCalendarKind.Microsoft
        ? MicrosoftClientId.Length > 0
        : GoogleClientId.Length > 0;
}
