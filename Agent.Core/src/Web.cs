using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Agent.Core;

/// <summary>Kenmerken van de actieve browsertab, zoals de browserextensie ze
/// doorgeeft: de browser, het domein en de herkende kenmerken.</summary>
public sealed record WebHint(
    string Browser, string Domain, IReadOnlyList<string> Ids, DateTimeOffset At)
{
    /// <summary>De regel met de kenmerken en het domein. Null als er niets herkend is.</summary>
    public string? Document => Ids.Count is 0
        ? null
        : $"Web: {string.Join(", ", Ids)} · {Domain}";
}

/// <summary>Het berichtje van de browserextensie.</summary>
public static partial class WebHintMessage
{
    public const int MaxIds = 5;
    public const int MaxBytes = 4096;

    /// <summary>Leest het berichtje van de extensie; null bij alles buiten het
    /// vaste model: ongeldig JSON, niet herkende browser, een domein dat geen domein is,
    /// ongeldige of te veel kenmerken.</summary>
    public static WebHint? Parse(string json, DateTimeOffset now)
    {
        // The limit is counted in UTF-8 bytes, the same unit as the length prefix, not in
        // characters.
        if (Encoding.UTF8.GetByteCount(json) > MaxBytes) return null;
        JsonDocument doc;
        JsonElement root;
        try
        {
            doc = JsonDocument.Parse(json);
            root = doc.RootElement;
        }
        catch (JsonException)
        {
            return null;
        }

        // The document is disposed on every return below, including each rejection.
        using (doc)
        {
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Any value other than "chrome" or "edge", or a missing browser field, gives null and
            // rejects the message.
            var browser = Text(root, "browser") switch
            {
                "chrome" => "chrome",           // de procesnaam van de browser
                "edge" => "msedge",
                _ => null,
            };
            var domain = (Text(root, "domein") ?? "").Trim().ToLowerInvariant();
            // An empty domain is allowed here, but only when no ids follow (see below).
            if (browser is null || (domain.Length > 0 && !Domain().IsMatch(domain))) return null;

            var ids = new List<string>();
            if (root.TryGetProperty("kenmerken", out var arr))
            {
                if (arr.ValueKind != JsonValueKind.Array) return null;
                foreach (var el in arr.EnumerateArray())
                {
                    // One invalid or non-string entry rejects the whole message rather than being
                    // skipped.
                    if (el.ValueKind != JsonValueKind.String || el.GetString() is not { } id ||
                        !Id().IsMatch(id)) return null;
                    // Duplicates are dropped case-insensitively; the first spelling seen is kept.
                    if (!ids.Contains(id, StringComparer.OrdinalIgnoreCase)) ids.Add(id);
                }
            }
            // The limit applies after duplicates are removed, so six entries with one repeat still
            // pass. Ids without a domain are rejected.
            if (ids.Count > MaxIds || (ids.Count > 0 && domain.Length == 0)) return null;
            return new WebHint(browser, domain, ids, now);
        }
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
            ? el.GetString() : null;

    /// <summary>
    /// This allows 1 to 253 characters in total, with dot-separated labels of 1 to 63 lowercase
    /// letters, digits or hyphens, and no hyphen at either end of a label.
    /// </summary>
    [GeneratedRegex(@"^(?=.{1,253}$)[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?(\.[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?)*$")]
    private static partial Regex Domain();

    /// <summary>
    /// An id is 1 to 40 characters and starts with a letter or digit.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._#/-]{0,39}$")]
    private static partial Regex Id();
}

/// <summary>De nieuwste kenmerken per browser, gezet door het bericht van de
/// extensie. Alleen in geheugen; ouder dan <see cref="MaxAge"/> telt niet.</summary>
public sealed class WebHints
{
    /// <summary>
    /// A hint older than this is ignored on read but stays in the dictionary until replaced or
    /// cleared.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromHours(10);
    private readonly Dictionary<string, WebHint> _latest = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public void Note(WebHint hint)
    {
        // Only the latest hint per browser is kept. A new hint replaces the old one even when it
        // has no ids.
        lock (_gate) _latest[hint.Browser] = hint;
    }

    /// <summary>De regel voor deze browser nu; null bij niets herkends of te oud.</summary>
    public string? DocumentFor(string app, DateTimeOffset now)
    {
        // The key is the process name ("chrome" or "msedge"), matched case-insensitively. The age
        // check is inclusive at exactly MaxAge.
        lock (_gate) return _latest.TryGetValue(app, out var h) && now - h.At <= MaxAge
            ? h.Document : null;
    }

    public void Clear()
    {
        lock (_gate) _latest.Clear();
    }
}

/// <summary>Berichtjes in het native-messaging-formaat van Chrome: vier bytes
/// lengte in little-endian, daarna het JSON.</summary>
public static class NativeMessaging
{
    /// <summary>Eén berichtje lezen; null bij einde van de stroom, bij een verbroken
    /// lezing of een te groot berichtje.</summary>
    public static string? Read(Stream input)
    {
        Span<byte> lenBuf = stackalloc byte[4];
        if (!Fill(input, lenBuf)) return null;
        var len = BinaryPrimitives.ReadInt32LittleEndian(lenBuf);
        // The size is checked before allocating, so a corrupt or hostile prefix cannot force a
        // large buffer. A negative length comes from a prefix of 0x80000000 or higher.
        if (len < 0 || len > WebHintMessage.MaxBytes) return null;
        var buf = new byte[len];
        return Fill(input, buf) ? Encoding.UTF8.GetString(buf) : null;
    }

    public static void Write(Stream output, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        Span<byte> lenBuf = stackalloc byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(lenBuf, body.Length);
        output.Write(lenBuf);
        output.Write(body);
        // The flush makes the browser receive the reply immediately rather than when a buffer
        // fills.
        output.Flush();
    }

    private static bool Fill(Stream input, Span<byte> buffer)
    {
        var got = 0;
        while (got < buffer.Length)
        {
            // A single Read may return fewer bytes than asked, so the loop continues until the
            // span is full. A zero return means end of stream, and the partial message is
            // discarded.
            var n = input.Read(buffer[got..]);
            if (n is 0) return false;
            got += n;
        }
        return true;
    }
}

/// <summary>De native-messaginghost achter de hostnaam <c>nl.cybedor.browser</c>:
/// de browser start de host met een <c>chrome-extension://&lt;id&gt;/</c>-argument,
/// zie <see cref="IsHostLaunch"/>.</summary>
public static class BrowserHost
{
    public const string Name = "nl.cybedor.browser";

    public static bool IsHostLaunch(IEnumerable<string> args) =>
        args.Any(a => a.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase));

    /// <summary>Het host-manifest voor de browser, met het pad naar het programma en
    /// de extensies die de host mogen bereiken.</summary>
    public static string Manifest(string executable) => JsonSerializer.Serialize(
        new Dictionary<string, object>
        {
            ["name"] = Name,
            ["description"] = "Cybedor: kenmerken van de site vooraan doorgeven aan Cybedor op deze computer",
            ["path"] = executable,
            ["type"] = "stdio",
            ["allowed_origins"] = ExtensionIds.Select(id => $"chrome-extension://{id}/").ToArray(),
        },
        new JsonSerializerOptions { WriteIndented = true });

    /// <summary>De extensie-IDs die deze host mag bereiken (Chrome, Edge).</summary>
    public static readonly IReadOnlyList<string> ExtensionIds =
        ["CHROME_EXTENSION_ID", "EDGE_EXTENSION_ID"];

    /// <summary>
    /// Lus van de host: berichtjes van de browser controleren via <see cref="WebHintMessage.Parse"/>,
    /// doorsturen via <paramref name="forward"/>, en elke keer een antwoordje
    /// teruggeven zodat de extensie weet of het gelukt is. Stopt als de verbinding
    /// wegvalt.
    /// </summary>
    public static int Run(Stream input, Stream output, Func<string, bool> forward)
    {
        while (NativeMessaging.Read(input) is { } json)
        {
            var hint = WebHintMessage.Parse(json, DateTimeOffset.Now);
            // forward runs only for a valid message and receives the original JSON, not the parsed
            // hint. The reply reports both outcomes.
            var ok = hint is not null && forward(json);
            NativeMessaging.Write(output, ok ? "{\"ok\":true}" : "{\"ok\":false}");
        }
        // The loop ends on end of stream, a truncated read or an oversized message, and all of
        // these exit with 0.
        return 0;
    }
}
