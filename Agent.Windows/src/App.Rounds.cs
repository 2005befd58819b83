using System.Windows.Threading;
using Agent.Core;

namespace Agent.Windows;

/// <summary>What runs in the background: sync, updates, retention, notices, calendar, mail and Claude.</summary>
public partial class App
{
    private static readonly TimeSpan SyncEvery = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan UpdateEvery = TimeSpan.FromHours(6);
    private static readonly TimeSpan RetentionEvery = TimeSpan.FromHours(6);
    private static readonly TimeSpan NoticeEvery = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan CalendarEvery = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan MailEvery = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ClaudeEvery = TimeSpan.FromMinutes(5);

    private Action? _calendarRound;
    private Action? _mailRound;

    private void StartRounds()
    {
        Every(SyncEvery, SyncNow);
        Every(UpdateEvery, () => Task.Run(() => new Updater(_log).CheckAsync(Updater.Source(_connection.Enrollment))));
        Every(RetentionEvery, () => Task.Run(() =>
        {
            Store.ForgetTitles(DateTimeOffset.Now - PeriodApproval.TitleRetention);
            _log.Prune();
        }));
        Every(NoticeEvery, Notices);
        _calendarRound = Every(CalendarEvery, RefreshCalendar);
        _mailRound = Every(MailEvery, ScanMail);
        Every(ClaudeEvery, SweepClaude);
    }

    /// <summary>
    /// Runs the round now and then every <paramref name="period"/>; returns the way to run it at
    /// once. A round still running is not started again, and a failed one is logged.
    /// </summary>
    private Action Every(TimeSpan period, Func<Task> round)
    {
        var busy = false;
        async void Run()
        {
            if (busy)
                return;
            busy = true;
            try
            {
                await round();
            }
            catch (Exception ex)
            {
                _log.Error("Achtergrondronde mislukt", ex);
            }
            finally
            {
                busy = false;
            }
        }
        var timer = new DispatcherTimer { Interval = period };
        timer.Tick += (_, _) => Run();
        timer.Start();
        Run();
        return Run;
    }

    private void RefreshCalendarNow() => _calendarRound?.Invoke();

    private void ScanMailNow() => _mailRound?.Invoke();

    /// <summary>Exchanges with the server; settings the company sends are applied and saved.</summary>
    private async Task SyncNow()
    {
        var before = _settings;
        AgentSettings after;
        try
        {
            after = await Task.Run(() => _connection.SyncAsync(before));
        }
        catch (Exception ex)
        {
            _log.Error("Synchroniseren mislukt", ex);
            return;
        }
        // The sync may have locked the shown day or brought new budgets.
        var day = Find<DayWindow>();
        day?.RefreshLock();
        day?.RefreshBudgets();
        Find<PeriodWindow>()?.Refresh();
        if (ReferenceEquals(after, before))
            return;
        // The company sent its settings: from now on it manages them.
        SavePrefs(_prefs with { Managed = true });
        ApplySettings(after);
    }

    private async Task Notices()
    {
        var settings = _settings;
        var projects = _projects;
        var (budget, wbso) = await Task.Run(() =>
            (BudgetAlerts.Take(Store), WbsoDeadline.TakeNotice(Store, projects, settings, Today)));
        Notify(Strings.BudgetTitle, string.Join(Environment.NewLine, budget.Select(a => a.Text)));
        Notify(Strings.WbsoTitle, wbso);
    }

    /// <summary>While the calendar switch is on: Outlook and the linked cloud calendars into the store.</summary>
    private async Task RefreshCalendar()
    {
        if (!_prefs.Calendar)
            return;
        ICalendarSource source = new CombinedCalendar(
        [
            new OutlookCalendar(),
            .. _cloud.Kinds.Where(_links.Has).Select(kind => new CloudCalendar(kind, _links, _auth, _http, _log)),
        ]);
        // A read that got through replaced the stored meetings, which the open day offers.
        if (await Task.Run(() => CalendarRefresh.Run(source, Store, Today)) is not null)
            Find<DayWindow>()?.Reload();
    }

    /// <summary>While mail is on: new mail from Outlook or the IMAP mailbox becomes extra-work suggestions.</summary>
    private async Task ScanMail()
    {
        var settings = _settings;
        if (!settings.ExtraWorkFromMail)
            return;
        var matcher = new ProjectMatcher(settings.Pattern(), _projects);
        var added = await Task.Run(() =>
        {
            IMailSource source = Store.ImapAccount() is { } account ? new ImapMail(account) : new OutlookMail(_log);
            return new MailScanner(Store).Run(source, matcher, DateTimeOffset.Now);
        });
        if (added is not > 0)
            return;
        Find<DayWindow>()?.RefreshSuggestions();
        var first = Store.OpenSuggestions(Today).FirstOrDefault();
        Notify(Strings.MailNoticeTitle, Strings.MailNoticeText(first?.Description ?? "")
            + (added > 1 ? " " + Strings.MailNoticeMore(added - 1) : ""));
    }

    /// <summary>While CountClaude is on: the Claude Code session transcripts into the store.</summary>
    private Task SweepClaude()
    {
        var settings = _settings;
        return settings.CountClaude ? Task.Run(() => ClaudeSweep.Run(Store, settings.Pattern())) : Task.CompletedTask;
    }
}
