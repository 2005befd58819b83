using System.Windows;
using Agent.Core;

namespace Agent.Windows;

/// <summary>Enrols this device with a company: a server address and the code from the portal.</summary>
public partial class EnrollWindow
{
    private readonly Func<string, string, Task> _enroll;

    /// <param name="enroll">Enrols with (server, code); throws what <see cref="EnrollOutcome.From"/> reads.</param>
    public EnrollWindow(Func<string, string, Task> enroll)
    {
        InitializeComponent();
        _enroll = enroll;
        ServerBox.Text = EnrollOutcome.DefaultServerUrl;
        CodeBox.Focus();
    }

    /// <summary>True once the enrolment went through.</summary>
    public bool Succeeded { get; private set; }

    /// <summary>Raised once the enrolment went through, while the window still shows the done text.</summary>
    public event Action? Enrolled;

    private async void OnEnroll(object sender, RoutedEventArgs e)
    {
        var code = CodeBox.Text.Trim();
        if (code.Length == 0)
        {
            CodeBox.Focus();
            return;
        }
        // Inputs stay locked while the request runs, so a second click can't start another one.
        SetBusy(true);
        Show(Strings.EnrollBusy, error: false);
        try
        {
            await _enroll(ServerBox.Text.Trim(), code);
        }
        catch (Exception ex)
        {
            Show(EnrollOutcome.From(ex).Text, error: true);
            SetBusy(false);
            return;
        }
        Show(Strings.EnrollDone, error: false);
        EnrollButton.Visibility = Visibility.Collapsed;
        Succeeded = true;
        Enrolled?.Invoke();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void SetBusy(bool busy) =>
        ServerBox.IsEnabled = CodeBox.IsEnabled = EnrollButton.IsEnabled = !busy;

    private void Show(string text, bool error)
    {
        StatusText.Text = text;
        StatusText.Foreground = error ? (System.Windows.Media.Brush)FindResource("DangerBrush") : Foreground;
        StatusText.Visibility = Visibility.Visible;
    }
}
