using System.IO;
using System.Windows.Controls;
using Agent.Core;

namespace Agent.Windows;

/// <summary>The tray: the icon, the panel it opens, what the panel shows and what its buttons do.</summary>
public partial class App
{
    /// <summary>A click this soon after the panel hid itself is the click that hid it.</summary>
    private static readonly TimeSpan HideClick = TimeSpan.FromMilliseconds(400);

    private System.Windows.Forms.NotifyIcon? _icon;
    private TrayPanel? _panel;

    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    private void ShowTrayIcon()
    {
        // The panel is refreshed after a pause or resume so its mode and pause text follow
        // straight away.
        var panel = _panel = new TrayPanel(new TrayActions
        {
            Pause = length => { _pause.Pause(length, DateTimeOffset.Now); _panel!.Refresh(TrayNow()); },
            Resume = () => { _pause.Resume(); _panel!.Refresh(TrayNow()); },
            OpenDay = () => OpenDay(Today),
            OpenPeriod = OpenPeriod,
            Settings = OpenSettings,
            Portal = OpenPortal,
            Help = OpenSupport,
            MoreMenu = MoreMenu,
        });
        // The project has no art for the icon yet; Windows' plain program icon holds its place.
        _icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = Updater.RunValue,
            Visible = true,
        };
        _icon.MouseClick += (_, _) =>
        {
            // A click on the icon while the panel is open first hides the panel, then arrives
            // here; without the HiddenAt check that same click would reopen it at once.
            if (panel.IsVisible || DateTime.UtcNow - panel.HiddenAt < HideClick)
                return;
            panel.ShowNearTray(TrayNow());
        };
        _icon.BalloonTipClicked += (_, _) => OpenDay(Today);
    }

    /// <summary>A tray balloon; nothing when there is nothing to say.</summary>
    private void Notify(string title, string text)
    {
        if (text.Length > 0)
            _icon?.ShowBalloonTip(10_000, title, text, System.Windows.Forms.ToolTipIcon.Info);
    }

    /// <summary>What the tray panel shows, gathered now.</summary>
    private TrayState TrayNow()
    {
        // Settings and projects are read once, so the whole state is built from one snapshot even
        // if the fields are replaced meanwhile.
        var now = DateTimeOffset.Now;
        var settings = _settings;
        var projects = _projects;
        _sampler!.Flush();
        var current = _sampler.Current;
        // Local midnight to the next local midnight; on a clock-change day this span is 23 or 25
        // hours, not 24.
        var from = new DateTimeOffset(DateTime.Today);
        var to = new DateTimeOffset(DateTime.Today.AddDays(1));
        var matcher = new ProjectMatcher(settings.Pattern(), projects);
        var options = settings.DayOptions(matcher, store: Store);
        var assigned = TrayStatus.Assigned(DayBuilder.Within(Store.Between(from, to), from, to), current, matcher, options);
        var today = TrayStatus.Today(assigned, options.Internal);
        var palette = new DayPalette(assigned);
        var working = TrayStatus.Now(assigned, current);
        var until = _pause.Until;
        return new TrayState
        {
            Mode = !_connection.MayMeasure ? TrayMode.NotMeasuring
                : _pause.IsPaused(now) ? TrayMode.Paused
                : TrayMode.Measuring,
            PausedUntil = until,
            PausedUntilText = until is { } end ? PauseClock.UntilText(end, now) : "",
            PausedTillMorning = _pause.Length == PauseLength.UntilTomorrow,
            NotMeasuringText = _connection.NotMeasuringText,
            Now = working,
            NowColor = working is null ? null : palette.For(working.Project),
            TodayMinutes = today.Blocks.Sum(b => b.Minutes),
            TodayParts = [.. today.Blocks.Select(b => new BarPart(palette.For(b.Project), b.Minutes, DayPalette.LabelOf(b.Project)))],
            Today = today,
            Waiting = WeekStrip.Waiting(Store, projects, settings, Today),
            Admin = _connection.Enrollment?.Admin == true,
        };
    }

    /// <summary>The tray panel's overflow menu, built fresh for each opening.</summary>
    private ContextMenu MoreMenu()
    {
        var menu = new ContextMenu();
        // An entry without an action is a line of information.
        void Add(string text, Action? click = null)
        {
            var item = new MenuItem { Header = text, IsEnabled = click is not null };
            if (click is not null)
                item.Click += (_, _) => click();
            menu.Items.Add(item);
        }

        var enrollment = _connection.Enrollment;
        Add(Strings.MenuDayOverview, () => OpenDay(Today));
        Add(Strings.MenuApprovePeriod, () => OpenPeriod(Today));
        Add(Strings.MenuMeasurements, OpenMeasurements);
        // The label shows the pause state at the moment the menu is built.
        Add(_pause.IsPaused(DateTimeOffset.Now) ? Strings.MenuResume : Strings.MenuPause, TogglePause);
        Add(Strings.MenuSettings, OpenSettings);
        menu.Items.Add(new Separator());
        if (enrollment is null)
            Add(Strings.MenuEnroll, OpenEnroll);
        else
            Add(Strings.MenuEnrolledTo(enrollment.Tenant));
        if (enrollment?.TrialText(Today) is { } trial)
            Add($"{Strings.MenuTrial} · {trial}");
        if (enrollment?.Admin == true)
            Add(Strings.MenuPortal, OpenPortal);
        Add(Strings.MenuSupport, OpenSupport);
        Add(Strings.MenuManual, OpenManual);
        Add(Strings.MenuOpenLogFolder, () =>
        {
            // CreateDirectory does nothing when the folder exists, and makes it when nothing has
            // been logged yet, so there is always a folder to open.
            Directory.CreateDirectory(_log.Directory);
            OpenUrl(_log.Directory);
        });
        menu.Items.Add(new Separator());
        Add(Strings.MenuVersion(Version));
        Add(Strings.MenuQuit, Shutdown);
        return menu;
    }

    /// <summary>Pauses for an hour, or resumes when paused.</summary>
    private void TogglePause()
    {
        // One instant serves both the check and the start of the pause.
        var now = DateTimeOffset.Now;
        if (_pause.IsPaused(now))
            _pause.Resume();
        else
            _pause.Pause(PauseLength.Hour, now);
    }
}
