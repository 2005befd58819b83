using System.Linq;
using System.Windows;
using System.Windows.Media;
using Agent.Core;
using MenuItem = System.Windows.Controls.MenuItem;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;

namespace Agent.Windows;

/// <summary>
/// Cybedor's tray panel: a window opened straight from the tray icon instead of a menu.
/// </summary>
public partial class TrayPanel
{
    // The mark's colours.
    private static readonly Brush Lime = Frozen("#5EC4B6");
    private static readonly Brush LimeSoft = Frozen("#1F3F45");
    private static readonly Brush Brand = Frozen("#E8835A");
    private static readonly Brush Grey = Frozen("#94A3B8");
    private static readonly Brush GreySoft = Frozen("#2E3D55");
    private static readonly Brush Soft = Frozen("#CBD5E1");

    private readonly TrayActions _actions;
    private bool _menuOpen;
    private TrayState _state = new();

    internal TrayPanel(TrayActions actions)
    {
        InitializeComponent();
        _actions = actions;
        // Clicking anywhere else takes focus away, the usual tray-menu dismissal; not while the
        // overflow menu is open. Escape dismisses too.
        Deactivated += (_, _) =>
        {
            // While the overflow menu is open the panel loses activation to the menu; closing here
            // would pull the menu away along with its parent.
            if (!_menuOpen)
                Close(remember: true);
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
                Close(remember: false);
        };
    }

    /// <summary>
    /// When the panel last closed on its own, so the icon can close it and not open it again:
    /// the same click both deactivates the panel and reaches the icon. UTC, zero if it never did.
    /// </summary>
    internal DateTime HiddenAt { get; private set; }
    internal TrayState State => _state;

    private void Close(bool remember)
    {
        // Guards against a second Deactivated or a menu close after an earlier hide, which would
        // otherwise overwrite HiddenAt with a later time.
        if (!IsVisible)
            return;
        if (remember)
            HiddenAt = DateTime.UtcNow;
        Hide();
    }

    /// <summary>
    /// Sizes the window to its content first and only then places it, so it sits in the corner
    /// of the work area next to the taskbar.
    /// </summary>
    internal void ShowNearTray(TrayState state)
    {
        Refresh(state);
        var area = SystemParameters.WorkArea;
        // Height is SizeToContent, so the window must be measured before it is shown; without this
        // DesiredSize would still be zero and the bottom placement would leave the panel hanging
        // below the work area.
        Measure(new(Width, double.PositiveInfinity));
        var height = DesiredSize.Height;
        // A work area whose left edge is past zero means the taskbar sits on the left, so the
        // panel goes in the top-left corner; otherwise it goes against the right edge. The same
        // test on Top puts it at the top for a top taskbar, else at the bottom.
        Left = area.Left > 0 ? area.Left + 12 : area.Right - Width - 12;
        Top = area.Top > 0 ? area.Top + 12 : area.Bottom - height - 12;
        Show();
        Activate();
        // Focus starts on the day button rather than on the first tab stop.
        OpenDayButton.Focus();
    }

    /// <summary>Fills the window from an already-gathered snapshot; only ever called on the UI thread.</summary>
    internal void Refresh(TrayState state)
    {
        _state = state;
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var paused = state.Mode == TrayMode.Paused;

        var measuring = state.Mode == TrayMode.Measuring;
        PillText.Text = state.Mode switch
        {
            TrayMode.Measuring => Strings.TrayMeasuring,
            TrayMode.Paused => Strings.MeasurePaused,
            _ => Strings.TrayNotMeasuring,
        };
        Pill.Background = measuring ? LimeSoft : GreySoft;
        PillText.Foreground = measuring ? Lime : Soft;
        PillDot.Fill = measuring ? Lime : Grey;
        MarkBar.Fill = measuring ? Brand : Grey;

        NowPanel.Visibility = paused ? Visibility.Collapsed : Visibility.Visible;
        PausedPanel.Visibility = paused ? Visibility.Visible : Visibility.Collapsed;
        if (paused)
        {
            // A ready-made text wins over the clock time; with neither, the pause is taken to last
            // until tomorrow.
            PausedTitle.Text = state.PausedUntilText.Length > 0
                ? Strings.TrayPausedUntil(state.PausedUntilText)
                : state.PausedUntil is { } until
                    ? Strings.TrayPausedUntil(until.ToString("HH:mm", culture))
                    : Strings.TrayPausedTomorrow;
            // Without an end time the pause is treated like the until-morning one, so the note
            // matches the title chosen above.
            PausedNote.Text = state.PausedTillMorning || state.PausedUntil is null
                ? Strings.TrayPausedTomorrowNote
                : Strings.TrayPausedNote;
        }
        else if (state.Mode == TrayMode.NotMeasuring)
        {
            // Enrolled but currently not measuring: the reason comes instead of the bullet.
            NowLabel.Text = state.NotMeasuringText;
            NowProject.Text = "";
            NowDetail.Text = "";
            NowDot.Visibility = Visibility.Collapsed;
        }
        else if (state.Now is { } now)
        {
            NowLabel.Text = Strings.TrayNowSince(now.Since.ToString("HH:mm", culture));
            NowProject.Text = now.Project is { } project ? DayText.ProjectLabel(project) : Strings.DayTileUnassigned;
            NowDot.Visibility = Visibility.Visible;
            NowDot.Fill = state.NowColor ?? DayPalette.Unassigned;
            NowDetail.Text = now.Detail.Length > 0 ? $"{now.App} · {now.Detail}" : now.App;
        }
        else
        {
            NowLabel.Text = Strings.TrayIdle;
            NowProject.Text = "";
            NowDetail.Text = "";
            NowDot.Visibility = Visibility.Collapsed;
        }

        // Both rows collapse on an empty text, so the idle and not-measuring branches leave no
        // blank lines in the panel.
        NowProject.Visibility = NowProject.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        NowDetail.Visibility = NowDetail.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        TodayLabel.Text = Strings.TrayToday(DateTime.Today.ToString(Strings.FormatWeekdayDayMonth, culture)).ToUpper(culture);
        TodayTotal.Text = DayText.Hours(state.TodayMinutes);
        TodayBar.Parts = state.TodayParts;
        TodayBar.Visibility = state.TodayParts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        var details = new List<string>();
        if (state.Today.ProjectCount > 0)
            details.Add(state.Today.ProjectCount == 1
                ? Strings.TrayProjectsOne
                : Strings.TrayProjectsMany(state.Today.ProjectCount));
        if (state.Today.UnassignedMinutes > 0)
            details.Add(Strings.TrayStillUnassigned(DayText.Hours(state.Today.UnassignedMinutes)));
        TodayDetail.Text = string.Join("  ·  ", details);
        TodayDetail.Visibility = details.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Not measuring: there is nothing to pause, so the caption and the three choices go.
        var measuringNow = state.Mode != TrayMode.NotMeasuring;
        PauseCaption.Visibility = measuringNow ? Visibility.Visible : Visibility.Collapsed;
        // The caption stays while paused but the three choices give way to the resume button, so
        // exactly one of them shows.
        PauseChoices.Visibility = measuringNow && !paused ? Visibility.Visible : Visibility.Collapsed;
        ResumeButton.Visibility = paused ? Visibility.Visible : Visibility.Collapsed;

        // The waiting accent only when there is actually something waiting.
        WaitingCard.Visibility = state.Waiting.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        WaitingTitle.Text = state.Waiting.Count == 1
            ? Strings.TrayWaitingOne
            : Strings.TrayWaitingMany(state.Waiting.Count);
        WaitingDetail.Text = TrayStatus.WaitingDetail(state.Waiting);

        PortalButton.Visibility = state.Admin ? Visibility.Visible : Visibility.Collapsed;
        // The grid drops to three columns along with the portal button, so the remaining buttons
        // fill the row without an empty slot.
        Foot.Columns = state.Admin ? 4 : 3;
    }

    /// <summary>
    /// Dismisses the panel right as the action runs, the way picking a tray menu item closes the
    /// menu - so the dialog never sits on top of the thing it just opened.
    /// </summary>
    private void Run(Action action)
    {
        // Hiding before the action means anything it opens is not covered by this topmost window;
        // remember is false so the next icon click opens the panel again.
        Close(remember: false);
        action();
    }

    /// <summary>
    /// Pausing does not close the panel, so the new state can be refreshed in place.
    /// </summary>
    private void OnPause15(object sender, RoutedEventArgs e) => _actions.Pause(PauseLength.Minutes15);
    private void OnPauseHour(object sender, RoutedEventArgs e) => _actions.Pause(PauseLength.Hour);
    private void OnPauseTomorrow(object sender, RoutedEventArgs e) => _actions.Pause(PauseLength.UntilTomorrow);
    private void OnResume(object sender, RoutedEventArgs e) => _actions.Resume();

    /// <summary>
    /// Opens the first waiting day; the today fallback only matters if the card is clicked while
    /// the list is empty.
    /// </summary>
    private void OnWaiting(object sender, RoutedEventArgs e) =>
        Run(() => _actions.OpenPeriod(
            _state.Waiting.Count > 0 ? _state.Waiting[0].Day : DateOnly.FromDateTime(DateTime.Today)));

    private void OnOpenDay(object sender, RoutedEventArgs e) => Run(_actions.OpenDay);
    private void OnSettings(object sender, RoutedEventArgs e) => Run(_actions.Settings);
    private void OnPortal(object sender, RoutedEventArgs e) => Run(_actions.Portal);
    private void OnHelp(object sender, RoutedEventArgs e) => Run(_actions.Help);

    /// <summary>
    /// Opens the overflow menu above its button; the panel stays open while the menu is.
    /// </summary>
    private void OnMore(object sender, RoutedEventArgs e)
    {
        var menu = _actions.MoreMenu();
        menu.PlacementTarget = MoreButton;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        // Set before the menu opens, since opening it deactivates the panel at once.
        _menuOpen = true;
        menu.Closed += (_, _) =>
        {
            _menuOpen = false;
            // If the menu closed because focus went elsewhere, the panel goes too.
            if (!IsActive)
                Close(remember: true);
        };
        // Any item leads somewhere else entirely, so the panel steps aside.
        foreach (var item in menu.Items.OfType<MenuItem>())
            item.Click += (_, _) => Close(remember: false);
        menu.IsOpen = true;
    }

    private static Brush Frozen(string color)
    {
        // Frozen brushes are immutable and can be shared across every refresh as static fields.
        var brush = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
        brush.Freeze();
        return brush;
    }
}
