using System.IO;
using System.Security;
using System.Windows;
using Agent.Core;

namespace Agent.Windows;

/// <summary>The windows, one of each, and what their callbacks do.</summary>
public partial class App
{
    private readonly Dictionary<Type, Window> _windows = [];

    private T? Find<T>() where T : Window => _windows.GetValueOrDefault(typeof(T)) as T;

    /// <summary>Shows the window of this kind; a second open brings the open one to the front.</summary>
    private T Open<T>(Func<T> create) where T : Window
    {
        if (Find<T>() is not { } window)
        {
            window = create();
            _windows[typeof(T)] = window;
            window.Closed += (_, _) => _windows.Remove(typeof(T));
            window.Show();
        }
        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;
        window.Activate();
        return window;
    }

    /// <summary>The windows' beforeLoad: what has been measured goes into the store first.</summary>
    private void Flush() => _sampler!.Flush();

    private void OpenDay(DateOnly day)
    {
        var open = Find<DayWindow>();
        Open(() => new DayWindow(Store, () => _projects, () => _settings, Flush, day,
            afterApprove: AfterApprove, openSettings: OpenSettings, openMeasurements: OpenMeasurements,
            openPeriod: OpenPeriod, saveSettings: ApplySettings, managed: () => _prefs.Managed,
            useCalendar: () => _prefs.Calendar));
        if (open is not null && open.ShownDay != day)
            open.ShowDay(day);
    }

    private void OpenPeriod(DateOnly day)
    {
        var open = Find<PeriodWindow>();
        Open(() => new PeriodWindow(Store, () => _projects, () => _settings, Flush, day, AfterApprove, OpenDay));
        if (open is not null && open.ShownDay != day)
            open.ShowDay(day);
    }

    private void OpenMeasurements() => Open(() =>
    {
        var window = new MeasurementsWindow(Store, () => _projects, () => _settings, Flush, Live, TogglePause,
            starts => _sampler!.Delete(starts));
        // Assigned or deleted segments change the open day's rows.
        window.Changed += () => Find<DayWindow>()?.Reload();
        return window;
    });

    private LiveState Live() => new()
    {
        Paused = _pause.IsPaused(DateTimeOffset.Now),
        Licensed = _connection.MayMeasure,
        NotMeasuringText = _connection.NotMeasuringText,
        Sample = _sampler!.Last,
        Current = _sampler.Current,
    };

    private void OpenSettings() =>
        // The window doesn't show ExtraWorkFromMail, so the mail-source choice made meanwhile stays.
        Open(() => new SettingsWindow(_settings, Store, saved => ApplySettings(saved with { ExtraWorkFromMail = _settings.ExtraWorkFromMail }),
            _prefs.Managed, _prefs.Language, SetLanguage, _prefs.Calendar, SetCalendar, _cloud,
            _prefs.Browser, SetBrowser, MailStatus(), OpenMailSource));

    private void OpenPortal()
    {
        if (_connection.Enrollment is { } enrollment)
            Open(() => new PortalWindow(_connection.PortalSignIn, Path.Combine(_dir, "portal"), enrollment.Tenant));
    }

    private void OpenSupport() =>
        Open(() => new SupportWindow(() => _connection.RequestSupportAsync(_settings, Version), _connection.ReportScreenShareAsync));

    private void OpenEnroll() => Open(() =>
    {
        var window = new EnrollWindow((server, code) => _connection.EnrollAsync(server, code, Version));
        window.Enrolled += async () =>
        {
            // A new company sends its own settings, if it manages them.
            SavePrefs(_prefs with { Managed = false });
            await SyncNow();
        };
        return window;
    });

    private string MailStatus() => _settings.ExtraWorkFromMail ? Strings.MailSourceOn : Strings.MailSourceOff;

    /// <summary>Settings' "mail for extra work": where mail is read from, or off.</summary>
    private void OpenMailSource()
    {
        var settings = Find<SettingsWindow>();
        var dialog = new MailSourceWindow(Store, _settings.ExtraWorkFromMail) { Owner = settings };
        if (dialog.ShowDialog() != true)
            return;
        ApplySettings(_settings with { ExtraWorkFromMail = dialog.On });
        settings?.SetMailStatus(MailStatus());
        if (dialog.On)
            ScanMailNow();
    }

    private void SetLanguage(string choice)
    {
        SavePrefs(_prefs with { Language = choice });
        AppLanguage.Apply(choice);
    }

    private void SetCalendar(bool on)
    {
        SavePrefs(_prefs with { Calendar = on });
        if (on)
            RefreshCalendarNow();
        else
            Store.ForgetCalendar();
    }

    /// <summary>Registers the browser host with Chrome and Edge for this user, or removes it.</summary>
    private void SetBrowser(bool on)
    {
        try
        {
            BrowserBridge.Register(_dir, on);
            SavePrefs(_prefs with { Browser = on });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            _log.Error("Browserkoppeling niet aangemeld", ex);
        }
    }

    /// <summary>Approved days and accepted mail go to the server at once.</summary>
    private async void AfterApprove()
    {
        Find<DayWindow>()?.RefreshApproval();
        Find<PeriodWindow>()?.Refresh();
        await SyncNow();
    }
}
