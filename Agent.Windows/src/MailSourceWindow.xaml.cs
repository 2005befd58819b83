using System.Globalization;
using System.Windows;
using Agent.Core;

namespace Agent.Windows;

/// <summary>
/// Where extra-work suggestions read mail from: Outlook on this computer, an IMAP mailbox, or
/// nowhere. The IMAP account lives in the (encrypted) store; no account there means Outlook.
/// </summary>
public partial class MailSourceWindow
{
    private readonly LocalStore _store;

    /// <summary>The account whose last test passed; saving another one tests it first.</summary>
    private ImapAccount? _tested;

    /// <param name="on">The current <see cref="AgentSettings.ExtraWorkFromMail"/>.</param>
    public MailSourceWindow(LocalStore store, bool on)
    {
        InitializeComponent();
        _store = store;
        var account = store.ImapAccount();
        if (account != null)
        {
            AddressBox.Text = account.Address;
            ServerBox.Text = account.Host;
            PortBox.Text = account.Port.ToString(CultureInfo.InvariantCulture);
            UserBox.Text = account.User;
            PasswordBox.Password = account.Password;
            _tested = account;
        }
        else
        {
            PortBox.Text = ImapAccount.SslPort.ToString(CultureInfo.InvariantCulture);
        }
        (on ? account != null ? ImapChoice : OutlookChoice : OffChoice).IsChecked = true;
    }

    /// <summary>After a save: whether mail is used for extra work (<see cref="AgentSettings.ExtraWorkFromMail"/>).</summary>
    public bool On { get; private set; }

    /// <summary>After a save with <see cref="On"/>: the IMAP account to read, or null for Outlook.</summary>
    public ImapAccount? Account { get; private set; }

    /// <summary>The server, the port and the notes follow from the address.</summary>
    private void OnAddressLeft(object sender, RoutedEventArgs e)
    {
        if (ImapProviders.Guess(AddressBox.Text) is not { } guess)
        {
            return;
        }
        ServerBox.Text = guess.Host;
        PortBox.Text = guess.Port.ToString(CultureInfo.InvariantCulture);
        AppPasswordNote.Visibility = guess.AppPassword ? Visibility.Visible : Visibility.Collapsed;
        MicrosoftNote.Visibility = guess.Microsoft ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnTest(object sender, RoutedEventArgs e) => await TestAsync();

    /// <summary>Signs in with the typed values; true when the mailbox could be read.</summary>
    private async Task<bool> TestAsync()
    {
        if (Typed() is not { } account)
        {
            Show(Strings.MailSourceMissing, error: true);
            return false;
        }
        IsEnabled = false;
        Show(Strings.MailSourceTesting, error: false);
        var imap = new ImapMail(account);
        // Test blocks on the network (up to its timeout), so it runs off the UI thread.
        var count = await Task.Run(imap.Test);
        IsEnabled = true;
        if (count == null)
        {
            // LastError already holds the matching ImapError… text.
            Show(imap.LastError, error: true);
            return false;
        }
        _tested = account;
        Show(Strings.MailSourceTestOk(count.Value), error: false);
        return true;
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (ImapChoice.IsChecked == true)
        {
            if ((Typed() is not { } typed || typed != _tested) && !await TestAsync())
            {
                return;
            }
            _store.SetImapAccount(_tested!);
            Account = _tested;
        }
        else if (OffChoice.IsChecked == true || _store.ImapAccount() != null)
        {
            // Off forgets the mail data. Outlook after IMAP forgets it as well: that also drops
            // the stored account, so the next start reads Outlook again.
            _store.ForgetAllMail();
        }
        On = OffChoice.IsChecked != true;
        DialogResult = true;
    }

    /// <summary>The typed account, or null while the address, server, port or password is missing.</summary>
    private ImapAccount? Typed()
    {
        var address = AddressBox.Text.Trim();
        var host = ServerBox.Text.Trim();
        return address.Length == 0 || host.Length == 0 || PasswordBox.Password.Length == 0
            || !int.TryParse(PortBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            || port is < 1 or > 65535
            ? null
            : new ImapAccount(address, host, port, UserBox.Text.Trim(), PasswordBox.Password);
    }

    private void Show(string text, bool error)
    {
        StatusText.Text = text;
        StatusText.Foreground = error ? (System.Windows.Media.Brush)FindResource("DangerBrush") : Foreground;
        StatusText.Visibility = Visibility.Visible;
    }
}
