using System.Text.Json;

namespace Agent.Core;

/// <summary>
/// <para><b>Koppelingen met clouddiensten</b>: welke dienst verbonden is en het
/// vernieuwings-token dat daar bij hoort — versleuteld, want het is een sleutel tot de agenda.
/// De toegangssleutel zelf komt nooit op schrijf; die wordt per uitvraag
/// uit de vernieuwingssleutel opgehaald.</para>
/// </summary>
public sealed record CloudCalendarLink(CloudCalendarKind Kind, string RefreshProtected);

/// <summary>
/// Live koppelingen, op schrijf: <c>agenda-koppelingen.json</c> naast het paspoort.
/// </summary>
public sealed class CloudCalendarLinks
{
    public const string FileName = "agenda-koppelingen.json";

    private readonly string _path;
    private readonly IProtector _protector;
    private readonly object _gate = new();

    public CloudCalendarLinks(string path, IProtector protector)
    {
        _path = path;
        _protector = protector;
    }

    /// <summary>Alle koppelingen. Ontbreekt het bestand, of is het onleesbaar: leeg.</summary>
    public IReadOnlyList<CloudCalendarLink> All()
    {
        lock (_gate)
        {
            try
            {
                // A missing file, a literal null in the file, or a read or JSON error all give an
                // empty list, so Has and Refresh then report no link.
                return File.Exists(_path)
                    ? JsonSerializer.Deserialize<List<CloudCalendarLink>>(File.ReadAllText(_path))
                      ?? []
                    : [];
            }
            catch (Exception e) when (e is IOException or JsonException)
            {
                return [];
            }
        }
    }

    public bool Has(CloudCalendarKind kind) => All().Any(l => l.Kind == kind);

    /// <summary>Het vernieuwings-token voor deze dienst; <c>null</c> als er geen koppeling is.</summary>
    public string? Refresh(CloudCalendarKind kind)
    {
        var link = All().FirstOrDefault(l => l.Kind == kind);
        // A damaged entry is not caught here: invalid base64 throws FormatException, and a failing
        // unprotect throws whatever the protector throws.
        return link is null ? null
            : System.Text.Encoding.UTF8.GetString(_protector.Unprotect(Convert.FromBase64String(link.RefreshProtected)));
    }

    public void Save(CloudCalendarKind kind, string refreshToken)
    {
        // Read and write share one lock, so a Save or Remove running at the same time keeps its link.
        lock (_gate)
        {
            var links = new List<CloudCalendarLink>();
            // At most one link per kind is kept; saving replaces the earlier link of the same kind.
            links.AddRange(All().Where(l => l.Kind != kind));
            // Only the protected, base64 form reaches disk, never the plain refresh token.
            links.Add(new CloudCalendarLink(kind,
                Convert.ToBase64String(_protector.Protect(System.Text.Encoding.UTF8.GetBytes(refreshToken)))));
            Write(links);
        }
    }

    public void Remove(CloudCalendarKind kind)
    {
        lock (_gate) Write(All().Where(l => l.Kind != kind).ToList());
    }

    private void Write(List<CloudCalendarLink> links)
    {
        lock (_gate)
        {
            // The path must contain a directory part; the directory is created on first write.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(links));
        }
    }
}

/// <summary>
/// <para>Het OAuth-bedien bij Microsoft en Google: de gebruiker meldt
/// zich aan in het <b>eigen browservenster</b> van de dienst — de app ziet het wachtwoord niet —
/// en krijgt alleen het recht dat de app vroeg.</para>
/// <para>Openbare clients (PKCE); welke sleutels bij toegang horen staat in
/// <see cref="CloudCalendarApps"/>.</para>
/// </summary>
public sealed class CloudCalendarAuth(HttpClient http)
{
    public const string MicrosoftAuthorize = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize";
    public const string MicrosoftToken = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
    public const string MicrosoftScope = "offline_access Calendars.ReadBasic";

    public const string GoogleAuthorize = "https://accounts.google.com/o/oauth2/v2/auth";
    public const string GoogleToken = "https://oauth2.googleapis.com/token";
    /// <summary>Alleen het kijken.</summary>
    public const string GoogleScope = "https://www.googleapis.com/auth/calendar.events.readonly";

    /// <summary>Een PKCE-stel: de geheime <c>verifier</c> hier, de <c>challenge</c> naar de dienst.</summary>
    public static Pkce NewPkce()
    {
        // 32 random bytes give a 43-character base64url verifier, which is the minimum length PKCE
        // allows.
        var verifier = Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.ASCII.GetBytes(verifier)));
        // The state is separate from the verifier, so a redirect can be matched to this attempt
        // without revealing the secret.
        var state = Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        return new Pkce(verifier, challenge, state);
    }

    public static string AuthorizeUrl(CloudCalendarKind kind, string redirect, Pkce pkce)
    {
        // Every kind other than Microsoft is treated as Google here.
        var (url, clientId, scope) = kind != CloudCalendarKind.Microsoft
            ? (GoogleAuthorize, CloudCalendarApps.GoogleClientId, GoogleScope)
            : (MicrosoftAuthorize, CloudCalendarApps.MicrosoftClientId, MicrosoftScope);

        var query = new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["response_type"] = "code",
            ["redirect_uri"] = redirect,
            ["scope"] = scope,
            ["state"] = pkce.State,
            ["code_challenge"] = pkce.Challenge,
            ["code_challenge_method"] = "S256",
        };
        // Google wil voor een vernieuwingssleutel dat we het aanvragen (offline) en dat het altijd
        // opnieuw de toestemming vraagt; Microsoft kent het vernieuwingssleutel al via «offline_access».
        if (kind == CloudCalendarKind.Google)
        {
            query["access_type"] = "offline";
            query["prompt"] = "consent";
        }
        // Only values are escaped, so the keys must stay plain ASCII names like the ones above.
        return url + "?" + string.Join("&", query.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
    }

    /// <summary>
    /// Het hele bediverloop in het browservenster van de dienst, met loopback op een vrije poort.
    /// Terug komt de vernieuwingssleutel.
    /// </summary>
    public async Task<string> SignInAsync(CloudCalendarKind kind, Action<string> openBrowser, TimeSpan timeout,
        CancellationToken ct)
    {
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system pick a free port. The same redirect string must be sent again in
        // the exchange, because the provider compares the two exactly.
        var redirect = $"http://127.0.0.1:{((System.Net.IPEndPoint)listener.LocalEndpoint).Port}/";
        var pkce = NewPkce();
        openBrowser(AuthorizeUrl(kind, redirect, pkce));

        using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
        window.CancelAfter(timeout);

        while (true)
        {
            // When the window expires or the caller cancels, this throws
            // OperationCanceledException; the loop has no other exit except the return and the
            // refusal below.
            using var client = await listener.AcceptTcpClientAsync(window.Token);
            var stream = client.GetStream();

            // Een verzoek zonder de juiste state is niet van de dienst: beantwoorden en verder wachten.
            var query = await ReadQueryAsync(stream, window.Token);
            // A request without a query or with a different state, such as a browser's follow-up
            // request for an icon, gets a neutral page, and the listener keeps waiting for the
            // real redirect.
            if (query == null || query.GetValueOrDefault("state") != pkce.State)
            {
                await RespondAsync(stream, Strings.CalendarSignInIgnored, window.Token);
                continue;
            }
            var code = query.GetValueOrDefault("code");
            if (string.IsNullOrEmpty(code))
            {
                await RespondAsync(stream, Strings.CalendarSignInRefused, window.Token);
                throw new CloudCalendarException(Strings.CalendarSignInRefused);
            }

            await RespondAsync(stream, Strings.CalendarSignInDone, window.Token);
            // The exchange runs on the caller's token, not on the window, so the sign-in timeout
            // stops only the wait for the browser and never cuts off the token request itself.
            return await ExchangeAsync(kind, code, redirect, pkce.Verifier, ct);
        }
    }

    /// <summary>De ruilstap: code plus PKCE-verifier naar het dienst-eindpunt; terug komt de vernieuwingssleutel.</summary>
    public async Task<string> ExchangeAsync(CloudCalendarKind kind, string code, string redirect, string verifier,
        CancellationToken ct)
    {
        var form = Form(kind);
        form["grant_type"] = "authorization_code";
        form["code"] = code;
        form["redirect_uri"] = redirect;
        form["code_verifier"] = verifier;
        // A sign-in that returns no refresh token cannot be renewed later, so it counts as
        // refused.
        return (await TokenAsync(kind, form, ct)).Refresh ?? throw new CloudCalendarException(Strings.CalendarSignInRefused);
    }

    /// <summary>Nieuwe toegangssleutel uit het vernieuwingssleutel — de toegangssleutel zelf wordt nooit bewaard.</summary>
    public async Task<(string Access, string? Refresh)> RefreshAsync(CloudCalendarKind kind, string refreshToken,
        CancellationToken ct)
    {
        var form = Form(kind);
        form["grant_type"] = "refresh_token";
        form["refresh_token"] = refreshToken;
        // Microsoft expects the scope again on refresh. Google reuses the scope it granted.
        if (kind == CloudCalendarKind.Microsoft) form["scope"] = MicrosoftScope;
        return await TokenAsync(kind, form, ct);
    }

    private static Dictionary<string, string> Form(CloudCalendarKind kind)
    {
        var form = new Dictionary<string, string>
        {
            ["client_id"] = kind == CloudCalendarKind.Microsoft
                ? CloudCalendarApps.MicrosoftClientId : CloudCalendarApps.GoogleClientId,
        };
        // The secret is sent only when one is configured; with an empty secret, Google gets a pure
        // public-client request.
        if (kind == CloudCalendarKind.Google && CloudCalendarApps.GoogleClientSecret.Length > 0)
            form["client_secret"] = CloudCalendarApps.GoogleClientSecret;
        return form;
    }

    private async Task<(string? Access, string? Refresh)> TokenAsync(CloudCalendarKind kind,
        Dictionary<string, string> form, CancellationToken ct)
    {
        using var response = await http.PostAsync(
            kind == CloudCalendarKind.Microsoft ? MicrosoftToken : GoogleToken,
            new FormUrlEncodedContent(form), ct);
        // Een afgewezen sleutel betekent dat de koppeling verlopen is.
        if (response.StatusCode == System.Net.HttpStatusCode.BadRequest || response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            throw new CloudCalendarException(Strings.CalendarSignInExpired);
        // Any other non-success status surfaces as HttpRequestException, not as an expired link.
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStreamAsync(ct));
        var tokens = doc.RootElement;
        // A missing access_token throws from GetProperty. A missing refresh_token yields null,
        // which tells the caller to keep the stored one.
        return (tokens.GetProperty("access_token").GetString()
                ?? throw new JsonException("Geen access_token."),
                tokens.TryGetProperty("refresh_token", out var r) ? r.GetString() : null);
    }

    /// <summary>
    /// De GET van de dienst uit: <c>GET /?code=…&amp;state=… HTTP/1.1</c>, alleen de eerste regel telt.
    /// </summary>
    private static async Task<Dictionary<string, string>?> ReadQueryAsync(Stream stream, CancellationToken ct)
    {
        var buffer = new byte[8192];
        var read = await stream.ReadAsync(buffer, ct);
        // Only the first read is parsed, up to 8192 bytes, and only its request line, for example
        // "GET /?code=abc&state=xyz HTTP/1.1".
        var request = System.Text.Encoding.ASCII.GetString(buffer, 0, read).Split("\r\n")[0];
        var parts = request.Split(' ');
        if (parts is not ["GET", var path, _]) return null;
        var q = path.IndexOf('?');
        if (q < 0) return null;
        // Keys are unescaped, and duplicate keys keep their first value. A pair without '=' gets
        // an empty value. '+' becomes a space before unescaping, as in form encoding.
        return path[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .GroupBy(p => Uri.UnescapeDataString(p[0]))
            .ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First().ElementAtOrDefault(1)?.Replace('+', ' ') ?? ""));
    }

    private static async Task RespondAsync(Stream stream, string text, CancellationToken ct)
    {
        var html = "<!doctype html><meta charset=\"utf-8\"><title>Cybedor</title>" +
                   "<body style=\"font-family:system-ui;margin:3em\"><p>" +
                   System.Net.WebUtility.HtmlEncode(text) + "</p></body>";
        var body = System.Text.Encoding.UTF8.GetBytes(html);
        // Content-Length counts the UTF-8 bytes of the body, not its characters, since localized
        // text may contain non-ASCII letters.
        var head = System.Text.Encoding.ASCII.GetBytes(
            $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, ct);
        await stream.WriteAsync(body, ct);
    }

    /// <summary>
    /// This is base64url without padding, as PKCE requires: '+' becomes '-', '/' becomes '_', and
    /// '=' is dropped.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Het PKCE-stel: <see cref="Verifier"/> blijft op deze machine, de <see cref="Challenge"/>
    /// (zijn <c>SHA256</c>) gaat mee naar de dienst.
    /// </summary>
    public sealed record Pkce(string Verifier, string Challenge, string State);
}

/// <summary>Een eigen foutmelding van de cloudagenda; het bericht is al gelokaliseerd.</summary>
public sealed class CloudCalendarException : Exception
{
    public CloudCalendarException(string message) : base(message) { }
}
