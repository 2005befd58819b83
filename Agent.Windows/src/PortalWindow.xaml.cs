using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace Agent.Windows;

/// <summary>
/// The operator portal: the service's portal shell in WebView2, signed in by
/// a POST navigation that carries the agent's bearer token.
/// </summary>
public partial class PortalWindow
{
    /// <summary>
    /// This is relative with no leading slash, so it resolves under the service URI's path. The
    /// completion handler compares against it resolved the same way.
    /// </summary>
    private const string SignInPath = "api/agent/portal";

    /// <summary>The least time between a sign-in and another one started from the login page.</summary>
    private static readonly TimeSpan SignInPause = TimeSpan.FromSeconds(10);

    private readonly Func<(Uri Service, string Token)> _signIn;
    private readonly string _dataFolder;

    /// <summary>The enrolled service; navigation is confined to it.</summary>
    private Uri? _service;

    /// <summary>When the sign-in was last performed; <c>default</c> before the first.</summary>
    private DateTime _lastSignIn;
    /// <summary>
    /// Counts every completed navigation, counting failed ones as well.
    /// </summary>
    internal int Navigations { get; set; }

    /// <summary>Hands a URL to the default browser; replaced by tests.</summary>
    internal Action<string> OpenOutside { get; set; } = url =>
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { }
    };

    public PortalWindow(Func<(Uri Service, string Token)> signIn, string dataFolder, string tenant)
    {
        InitializeComponent();
        _signIn = signIn;
        _dataFolder = dataFolder;
        if (tenant.Length > 0)
        {
            Title = Core.Strings.PortalTitleTenant(tenant);
        }
        Loaded += async (_, _) => await StartAsync();
        Closed += (_, _) => Browser.Dispose();
    }

    private async Task StartAsync()
    {
        try
        {
            // Passing the agent's own data folder keeps the portal's cookies and cache apart from
            // the default WebView2 profile.
            var environment = await CoreWebView2Environment.CreateAsync(null, _dataFolder);
            await Browser.EnsureCoreWebView2Async(environment);
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException or UnauthorizedAccessException or IOException)
        {
            ShowStatus(Core.Strings.PortalNoWebView, retry: false);
            return;
        }

        var core = Browser.CoreWebView2;
        // The portal signs in with a token, so the browser has no credentials to store or fill.
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.IsStatusBarEnabled = false;

        // A request for a new window opens in this one instead.
        core.NewWindowRequested += (_, args) =>
        {
            args.Handled = true;
            // The request is still subject to OnNavigationStarting, so off-site popups go to the
            // default browser.
            core.Navigate(args.Uri);
        };
        core.NavigationStarting += OnNavigationStarting;
        core.NavigationCompleted += OnNavigationCompleted;

        SignIn();
    }

    /// <summary>Posts the bearer into the portal shell and navigates there.</summary>
    private void SignIn()
    {
        StatusPanel.Visibility = Visibility.Collapsed;
        StatusText.Text = "";
        try
        {
            var (service, token) = _signIn();
            _service = service;
            // This is set before navigating, so the login-page check measures the pause from the
            // moment this attempt began.
            _lastSignIn = DateTime.UtcNow;
            var core = Browser.CoreWebView2;
            // The body is empty and the bearer token rides in the headers. Every header line ends
            // in CRLF, including the last, as WebView2 expects.
            var request = core.Environment.CreateWebResourceRequest(
                new Uri(service, SignInPath).ToString(),
                "POST",
                new MemoryStream(),
                $"Authorization: Bearer {token}\r\nContent-Type: application/octet-stream\r\nAccept-Language: {Core.AppLanguage.Current}\r\n");
            core.NavigateWithWebResourceRequest(request);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or CryptographicException)
        {
            // The exceptions caught here come from _signIn or request creation, and each means the
            // agent has no usable enrollment.
            ShowStatus(Core.Strings.PortalNotEnrolled, retry: false);
        }
    }

    /// <summary>
    /// The portal stays on the service's origin; other web links open in the
    /// default browser.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // Before the first sign-in, or for an unparsable URI, nothing is blocked.
        if (_service is null || !Uri.TryCreate(args.Uri, UriKind.Absolute, out var target))
        {
            return;
        }
        // about: pages are allowed so blank and internal pages still load. Origin means scheme,
        // host and port.
        var sameOrigin = string.Equals(target.Scheme, "about", StringComparison.OrdinalIgnoreCase) ||
                         Uri.Compare(target, _service, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        if (sameOrigin)
        {
            return;
        }
        args.Cancel = true;
        // Schemes other than http and https are cancelled and never handed to the shell.
        if (target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeHttp)
        {
            OpenOutside(target.ToString());
        }
    }

    /// <summary>
    /// The sign-in answers 403, 401 and 404 each get their own message. A
    /// connection failure leaves WebView2 with status 0 and offers a retry.
    /// </summary>
    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        Navigations++;
        var path = Uri.TryCreate(Browser.CoreWebView2.Source, UriKind.Absolute, out var source) ? source.AbsolutePath : null;
        var signingIn = _service is not null && string.Equals(path, new Uri(_service, SignInPath).AbsolutePath, StringComparison.OrdinalIgnoreCase);
        // These codes are only read on the sign-in path, so a 403 or 404 from an ordinary portal
        // page still shows the page.
        if (signingIn && args.HttpStatusCode == 403)
        {
            ShowStatus(Core.Strings.PortalNotAdmin, retry: false);
            return;
        }
        if (signingIn && args.HttpStatusCode == 401)
        {
            ShowStatus(Core.Strings.PortalRevoked, retry: false);
            return;
        }
        if (signingIn && args.HttpStatusCode == 404)
        {
            ShowStatus(Core.Strings.PortalUnknown, retry: false);
            return;
        }
        // Status 0 with a failure means no HTTP answer at all. A cancelled navigation, such as one
        // stopped by OnNavigationStarting, is excluded.
        if (!args.IsSuccess && args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && args.HttpStatusCode == 0)
        {
            ShowStatus(Core.Strings.ServiceUnreachable, retry: true);
            return;
        }
        if (source is not null)
        {
            var page = source.AbsolutePath;

            // Landing on the login page with a return URL signs in once more,
            // unless the last sign-in was within the pause.
            if (page.Equals("/Login", StringComparison.OrdinalIgnoreCase) &&
                source.Query.Contains("ReturnUrl", StringComparison.OrdinalIgnoreCase) &&
                DateTime.UtcNow - _lastSignIn > SignInPause)
            {
                SignIn();
            }
        }
    }

    private void ShowStatus(string text, bool retry)
    {
        StatusText.Text = text;
        RetryButton.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
        StatusPanel.Visibility = Visibility.Visible;
    }

    private void OnRetry(object sender, RoutedEventArgs e) => SignIn();
}
