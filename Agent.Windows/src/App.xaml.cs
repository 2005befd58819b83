using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Agent.Core;

namespace Agent.Windows;

/// <summary>
/// The start: makes the data folder, the log, the store, the settings, the connection and the
/// pause clock, then the tray icon, the sampler and the background rounds. With <c>--koppel</c>
/// it only enrols and ends.
/// </summary>
public partial class App
{
    private const int ParentConsole = -1;

    private string _dir = "";
    private FileLog _log = null!;
    private IProtector _protector = null!;
    private LocalStore? _store;
    private Connection _connection = null!;
    private PauseClock _pause = null!;
    private AppPrefs _prefs = new();
    private volatile AgentSettings _settings = new();
    private volatile IReadOnlyList<Project> _projects = [];
    private readonly WebHints _web = new();
    private Sampler? _sampler;
    private CloudCalendarLinks _links = null!;
    private CloudCalendarAuth _auth = null!;
    private CloudCalendarLinking _cloud = null!;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private string SettingsPath => Path.Combine(_dir, "instellingen.json");
    private string PrefsPath => Path.Combine(_dir, "voorkeuren.json");

    private LocalStore Store => _store!;

    /// <summary>The program's version, as sent with enrolment and support.</summary>
    private static string Version => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "";

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Updater.RunValue);
        Directory.CreateDirectory(_dir);
        _log = new FileLog(_dir);
        _log.Prune();
        _prefs = AppPrefs.Load(PrefsPath);
        AppLanguage.Apply(_prefs.Language);
        _protector = new DpapiProtector();
        _store = new LocalStore(Path.Combine(_dir, "opslag.db"), StoreKey(Path.Combine(_dir, "opslag.sleutel")));
        _settings = LoadSettings();
        _connection = new Connection(_dir, Store, _log, _protector);
        _connection.Load();
        _connection.ProjectsChanged += () => Dispatcher.InvokeAsync(RefreshProjects);
        _pause = new PauseClock();
        _pause.UseFile(Path.Combine(_dir, "pauze.json"), DateTimeOffset.Now);

        if (e.Args.Any(a => a.StartsWith("--koppel", StringComparison.Ordinal)))
        {
            Shutdown(await EnrollCommand(e.Args));
            return;
        }

        _log.Info($"Gestart, versie {Version}");
        _links = new CloudCalendarLinks(Path.Combine(_dir, CloudCalendarLinks.FileName), _protector);
        _auth = new CloudCalendarAuth(_http);
        _cloud = new CloudCalendarLinking(_links, _auth, OpenUrl, () => Dispatcher.InvokeAsync(RefreshCalendarNow));
        RefreshProjects();
        _sampler = new Sampler(_connection, _pause, Store, () => _settings, _log, _web);
        _sampler.Start();
        BrowserBridge.Listen(_web, _log);
        if (_prefs.Browser)
            SetBrowser(true);
        ShowTrayIcon();
        StartRounds();
        _ = Task.Run(Diagnose);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            _sampler?.Flush();
        }
        catch (Exception ex)
        {
            _log.Error("Opslaan bij afsluiten mislukt", ex);
        }
        _store?.Dispose();
        _icon?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// <c>--koppel [SERVER] CODE</c>: enrols through the program's own connection, writes how it
    /// went to the console and the log, and gives the exit code an installing script reads.
    /// </summary>
    private async Task<int> EnrollCommand(IReadOnlyList<string> args)
    {
        // A program without a window has no console of its own; the one it was started from is used.
        AttachConsole(ParentConsole);
        if (EnrollOutcome.ParseArgs(args) is not var (server, code))
        {
            Console.Error.WriteLine("--koppel [server] code");
            return EnrollOutcome.Usage;
        }
        EnrollOutcome outcome;
        try
        {
            await _connection.EnrollAsync(server, code, Version);
            outcome = EnrollOutcome.Success(_connection.Enrollment!.Tenant, _connection.Enrollment.User);
            _log.Info(outcome.Text);
        }
        catch (Exception ex)
        {
            outcome = EnrollOutcome.From(ex);
            _log.Error(outcome.Text, ex);
        }
        Console.WriteLine(outcome.Text);
        return outcome.ExitCode;
    }

    /// <summary>The store's key: random, made on first start, kept protected beside the store.</summary>
    private string StoreKey(string path)
    {
        if (!File.Exists(path))
            File.WriteAllBytes(path, _protector.Protect(RandomNumberGenerator.GetBytes(32)));
        return Convert.ToHexString(_protector.Unprotect(File.ReadAllBytes(path)));
    }

    private AgentSettings LoadSettings()
    {
        try
        {
            return AgentSettings.Load(SettingsPath);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            _log.Error("Instellingen niet leesbaar; de standaard wordt gebruikt", ex);
            return new();
        }
    }

    /// <summary>Takes new settings into use and saves them.</summary>
    private void ApplySettings(AgentSettings settings)
    {
        _settings = settings;
        settings.Save(SettingsPath);
        RefreshProjects();
        Find<DayWindow>()?.Reload();
    }

    private void SavePrefs(AppPrefs prefs)
    {
        _prefs = prefs;
        prefs.Save(PrefsPath);
    }

    /// <summary>
    /// Reads the projects again - the settings' source with the central projects the store caches -
    /// and lets the open windows show them.
    /// </summary>
    private async void RefreshProjects()
    {
        var settings = _settings;
        try
        {
            // A folder source may sit on a slow share, so it is read off the UI thread.
            _projects = await Task.Run(() => settings.LoadProjects(Store));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.Error("Dossiers niet gelezen", ex);
            return;
        }
        Find<DayWindow>()?.RefreshProjects();
        Find<PeriodWindow>()?.Refresh();
    }

    /// <summary>What support sees in the log: which programs' documents and calendar can be read.</summary>
    private void Diagnose()
    {
        foreach (var line in DocumentProbe.Diagnose())
            _log.Info(line);
        _log.Info(OutlookCalendar.Diagnose());
    }

    /// <summary>Opens the employee manual in the default browser.</summary>
    internal static void OpenManual() => OpenUrl(Manual.EmployeeUrl);

    /// <summary>Hands a web address or a folder to Windows, which opens it in its own program.</summary>
    private static void OpenUrl(string target) =>
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);
}
