using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using Agent.Core;

namespace Agent.Windows;

public partial class SupportWindow : Window
{
    /// <summary>Quick Assist is opened through its URI scheme rather than as an .exe.</summary>
    private const string QuickAssist = "ms-quick-assist:";

    private readonly Func<Task<SupportResponse>> _share;
    private readonly Func<Task> _reportScreenShare;

    public SupportWindow(Func<Task<SupportResponse>> share, Func<Task> reportScreenShare)
    {
        InitializeComponent();
        _share = share;
        _reportScreenShare = reportScreenShare;
    }

    /// <summary>
    /// async void because WPF click handlers must return void; ShareAsync holds the work so it can
    /// be awaited directly.
    /// </summary>
    private async void OnShare(object sender, RoutedEventArgs e) => await ShareAsync();

    /// <summary>The share click as an awaitable task.</summary>
    internal async Task ShareAsync()
    {
        // Disabled while the request runs, so a second click can't start another one.
        ShareButton.IsEnabled = false;
        StatusText.Visibility = Visibility.Collapsed;
        try
        {
            var response = await _share();
            CodeText.Text = response.Code;
            // ExpiresAt is converted to local time before formatting, so the shown expiry matches
            // the user's clock.
            ExpiryText.Text = Strings.SupportExpiry(response.ExpiresAt.ToLocalTime().ToString("HH:mm", CultureInfo.CurrentCulture));
            CodePanel.Visibility = Visibility.Visible;
            ShareButton.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Any failure lands here, re-enabling the button so the user can try again.
            StatusText.Text = Connection.SupportFailedText(ex);
            StatusText.Visibility = Visibility.Visible;
            ShareButton.IsEnabled = true;
        }
    }

    private void OnManual(object sender, RoutedEventArgs e) => App.OpenManual();

    /// <summary>
    /// Opens Quick Assist so the helper can see the screen, then reports the screen share; a failed report
    /// doesn't undo the opened Quick Assist.
    /// </summary>
    private async void OnScreenShare(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is required for a URI scheme; without it Process.Start looks for an
            // executable by that name.
            Process.Start(new ProcessStartInfo(QuickAssist) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Quick Assist isn't available on this Windows installation.
            ScreenStatus.Text = Strings.SupportQuickAssistFailed;
            ScreenStatus.Visibility = Visibility.Visible;
            // Nothing is reported when Quick Assist could not be opened.
            return;
        }
        ScreenStatus.Text = Strings.SupportQuickAssistOpened;
        ScreenStatus.Visibility = Visibility.Visible;

        try
        {
            // Only network, cancellation and I/O failures are swallowed; anything else still
            // escapes this async void handler.
            await _reportScreenShare();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Quick Assist is already open; the report is only a courtesy.
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
