using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Agent.Core;

/// <summary>
/// De koppeling aan een bedrijf, en het synchroniseren met de server.
///
///   Connection
/// is de toepassingslogica: een synchronisatie loopt nooit dubbel, en de
/// koppeling en het apparaatgeheim worden opgeslagen. Het netwerkverkeer
/// zelf zit in <see cref="ServiceClient"/>.
/// </summary>
public sealed class Connection
{
    /// <summary>
    /// Upper limit on the number of log lines sent with a support request.
    /// </summary>
    private const int SupportLogLines = 200;

    private readonly string _dataDir;
    private readonly LocalStore _store;
    private readonly FileLog _log;
    private readonly IProtector _protector;
    private readonly string _enrollmentPath;
    private readonly string _tokenPath;
    private readonly SemaphoreSlim _busy = new(1, 1);

    // Gezet door Load, EnrollAsync en SyncAsync.
    private volatile Enrollment? _enrollment;

    public Connection(string dataDir, LocalStore store, FileLog log, IProtector protector)
    {
        _dataDir = dataDir;
        _store = store;
        _log = log;
        _protector = protector;
        _enrollmentPath = Path.Combine(dataDir, "koppeling.json");
        _tokenPath = Path.Combine(dataDir, "apparaat.geheim");
    }

    public Enrollment? Enrollment => _enrollment;

    /// <summary>Of er gemeten wordt.</summary>
    public bool MayMeasure => _enrollment?.MayMeasure(DateTimeOffset.Now) ?? false;

    /// <summary>Waarom er niet gemeten wordt, voor op het aftelscherm.</summary>
    public string NotMeasuringText =>
        _enrollment is { } e ? e.NotMeasuringText(DateTimeOffset.Now) : Strings.StatusNotEnrolled;

    /// <summary>Laadt de koppeling die eerder is gemaakt, als die bestaat.</summary>
    public void Load()
    {
        try
        {
            // Without a token file the enrollment stays null even if the enrollment file exists.
            // Only IO and JSON errors are caught; any other exception reaches the caller.
            if (File.Exists(_tokenPath))
                _enrollment = Enrollment.Load(_enrollmentPath);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            _log.Error("Koppeling niet leesbaar", ex);
        }
    }

    /// <summary>
    /// Koppelt dit apparaat met de code die de baas uit de portal heeft gekregen.
    /// </summary>
    public async Task EnrollAsync(string serverUrl, string code, string version)
    {
        var url = NormalizeUrl(serverUrl);
        using var http = NewHttp(url);
        var response = await new ServiceClient(http).EnrollAsync(
            new EnrollRequest(code, Environment.MachineName, version));

        // Het geheim wordt beschermd opgeslagen.
        Directory.CreateDirectory(_dataDir);
        // The token is written before the enrollment file. Load only reads the enrollment when the
        // token file exists, so an enrollment is never loaded without a token next to it.
        File.WriteAllBytes(_tokenPath, _protector.Protect(Encoding.UTF8.GetBytes(response.DeviceToken)));

        _enrollment = new Enrollment
        {
            ServerUrl = url,
            Tenant = response.Tenant,
            User = response.User,
            LastContact = DateTimeOffset.Now,
        };
        _enrollment.Save(_enrollmentPath);
        // Service state cached for a previous enrollment is dropped so it is not carried over to
        // the new one.
        _store.ForgetServiceState();
        _log.Info("Gekoppeld aan bedrijf");
    }

    /// <summary>Vuurt aan als de dossierlijst van de server is ververst.</summary>
    public event Action? ProjectsChanged;

    /// <summary>
    /// Uitwisselen met de server, en de nieuwe instellingen teruggeven.
    /// Zonder koppeling blijven de instellingen zoals ze zijn.
    /// </summary>
    public async Task<AgentSettings> SyncAsync(AgentSettings settings)
    {
        var enrollment = _enrollment;
        if (enrollment is null) return settings;

        // Only one sync runs at a time; callers wait here rather than being rejected, and the
        // semaphore is released in the finally block even when the exchange throws.
        await _busy.WaitAsync();
        try
        {
            // Read again after the wait, so a sync that waited builds on what the one before it saved.
            enrollment = _enrollment ?? enrollment;
            using var http = NewHttp(enrollment.ServerUrl);
            var result = await new SyncEngine(ServiceClient.ForDevice(http, Token()), _store)
                .RunAsync(enrollment, settings, DateTimeOffset.Now);

            // The enrollment file is rewritten only when the sync returned a different enrollment,
            // so a normal sync does not write to disk.
            if (result.Enrollment != enrollment)
            {
                _enrollment = result.Enrollment;
                result.Enrollment.Save(_enrollmentPath);
            }

            if (result.DaysPushed > 0)
                _log.Info($"Goedgekeurde uren verstuurd: {result.DaysPushed} dagen");
            foreach (var day in result.LockedDays)
                _log.Error($"Wijziging van {day:d-M-yyyy} niet verstuurd: de uren van die dag staan al in het pakket van het bedrijf");
            foreach (var day in result.FailedDays)
                _log.Error($"Uren van {day:d-M-yyyy} zijn nu niet aangekomen; ze gaan bij de volgende synchronisatie opnieuw mee");
            if (result.ProjectsChanged)
            {
                _log.Info($"Centrale dossierlijst bijgewerkt: {_store.CachedProjects(LocalStore.CentralSource).Count} dossiers");
                ProjectsChanged?.Invoke();
            }
            // This compares against the snapshot taken before the exchange, so the licence change
            // is logged once, on the sync where it happens.
            if (result.Enrollment.Licensed != enrollment.Licensed)
                _log.Info(result.Enrollment.Licensed ? "Licentie weer geldig" : "Licentie niet geldig: meten gestopt");

            return result.Settings;
        }
        finally
        {
            _busy.Release();
        }
    }

    /// <summary>
    /// Geeft aan support vrij om mee te kijken, met de meest recente logregels
    /// en de instellingen.
    /// </summary>
    public async Task<SupportResponse> RequestSupportAsync(AgentSettings settings, string version)
    {
        // This exception is what SupportFailedText maps to the not-enrolled message.
        var enrollment = _enrollment ?? throw new InvalidOperationException("Niet gekoppeld");
        using var http = NewHttp(enrollment.ServerUrl);
        var response = await ServiceClient.ForDevice(http, Token()).RequestSupportAsync(
            new SupportRequest(version, settings.ToJson(), RecentLog()));
        _log.Info("Meekijken vrijgegeven aan specialist");
        return response;
    }

    /// <summary>Wat meekijken deed mislukken, in gewone taal.</summary>
    public static string SupportFailedText(Exception error) => error switch
    {
        InvalidOperationException => Strings.NotEnrolled,
        // 403 op supportverzoek betekent licentie verlopen, niet "fout opgetreden"
        HttpRequestException { StatusCode: HttpStatusCode.Forbidden } => Strings.SupportLicenseInvalid,
        _ => Strings.ServiceUnreachable,
    };

    /// <summary>Meldt de server dat de medewerker het scherm deelt.</summary>
    public async Task ReportScreenShareAsync()
    {
        // This is logged before the enrollment check, so a share is recorded locally even when
        // there is no server to report it to.
        _log.Info("Scherm delen gestart door de medewerker");

        var enrollment = _enrollment;
        if (enrollment is null) return;

        using var http = NewHttp(enrollment.ServerUrl);
        await ServiceClient.ForDevice(http, Token()).ReportScreenShareAsync();
    }

    /// <summary>Adres en geheim om in te loggen op de portal van de server.</summary>
    public (Uri ServerUrl, string DeviceToken) PortalSignIn()
    {
        var enrollment = _enrollment ?? throw new InvalidOperationException("Niet gekoppeld");
        return (new Uri(enrollment.ServerUrl), Token());
    }

    /// <summary>
    /// De laatste regels Agent-log uit de laatste twee logbestanden, voor bij een
    /// supportverzoek.
    /// </summary>
    private List<string> RecentLog()
    {
        // With no log directory, the support request is sent with an empty list.
        if (!Directory.Exists(_log.Directory)) return new();

        // Files are sorted by name and the last two are taken, then the last 200 lines across
        // both. For example, 150 lines plus 100 lines gives the last 50 of the older file and all
        // 100 of the newer one.
        return Directory.EnumerateFiles(_log.Directory, "agent-*.log")
            .Order()
            .TakeLast(2)
            .SelectMany(File.ReadLines)
            .TakeLast(SupportLogLines)
            .ToList();
    }

    private static HttpClient NewHttp(string url)
    {
        // Each call gets its own client, which the caller disposes. A request that takes longer
        // than 20 seconds fails.
        var http = new HttpClient { BaseAddress = new Uri(url), Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.AcceptLanguage.Add(
            new StringWithQualityHeaderValue(AppLanguage.Current));
        if (MachineEnvironment.Current is { } env)
            http.DefaultRequestHeaders.TryAddWithoutValidation("Cybedor-Omgeving", env.ToHeader());
        return http;
    }

    /// <summary>
    /// The token is read and unprotected on every call. This throws if the token file is missing.
    /// </summary>
    private string Token() => Encoding.UTF8.GetString(_protector.Unprotect(File.ReadAllBytes(_tokenPath)));

    /// <summary>
    /// Maakt van wat de baas invult een server-URL. Zonder schema wordt
    /// <c>https://</c> ervoor gezet; http mag alleen naar de eigen machine.
    /// </summary>
    public static string NormalizeUrl(string input)
    {
        var s = input.Trim();
        if (!s.Contains("://")) s = "https://" + s;

        // Trailing slashes are trimmed and exactly one is added back, so relative request paths
        // are appended to the base address instead of replacing its last segment.
        if (!Uri.TryCreate(s.TrimEnd('/') + "/", UriKind.Absolute, out var uri) || uri.Host.Length == 0)
            throw new FormatException(Strings.UrlInvalid);
        if (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback))
            throw new FormatException(Strings.UrlHttps);

        return uri.ToString();
    }
}

public sealed record DraftEntry(
    Project Project,
    string Activity,
    int Minutes,
    IReadOnlyList<string> Reasons,
    string Description = "",
    bool Fixed = false)
{
    public IReadOnlyList<DraftSource> Sources { get; init; } = Array.Empty<DraftSource>();
    public IReadOnlyList<DateTimeOffset> Starts { get; init; } = Array.Empty<DateTimeOffset>();
    public DevelopmentRule? Development { get; init; }
    public IReadOnlyList<string> TestedWith { get; init; } = Array.Empty<string>();
    public bool PossibleTest { get; set; } = false;
    public string? Wbso { get; init; }
    public int WbsoMinutes { get; init; }
    public int WbsoDoubtMinutes { get; init; }
}

public sealed record DraftSource(string App, string Text, DraftSourceKind Kind, int Minutes);

public sealed record DailyEntry(int Minutes, string Activity, string Description);
