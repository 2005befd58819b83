/*
 * Edits an AgentSettings record in a window and hands the result back through callbacks. The
 * constructor copies the settings into the controls, and the rule, column and development lists
 * into observable edit rows. Read builds a new record from the controls with a with-expression.
 * OnSave runs Validate first, then passes Read's result to the save callback and closes. Language,
 * calendar, browser and cloud-link changes are reported through their own callbacks right away,
 * not at save; a callback left null hides its control. TestAsync reads a draft and matches the
 * last seven days of stored titles against the loaded projects on a background task.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Agent.Core;

namespace Agent.Windows;

/// <summary>Die Einstellungen.</summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Caps the project test list: Take stops after eight titles that found a project, however many
    /// more would match.
    /// </summary>
    private const int MaxTestMatches = 8;

    /// <summary>
    /// The look-back window, shared by the used-apps button and the project test: both ask the
    /// store for records between now minus seven days and now.
    /// </summary>
    private static readonly TimeSpan TestPeriod = TimeSpan.FromDays(7);

    /// <summary>
    /// Static cache shared by all windows; it is rebuilt whenever the UI culture name differs from
    /// the one recorded in _fieldLanguage.
    /// </summary>
    private static IReadOnlyList<FieldChoice>? _fieldChoices;
    private static string? _fieldLanguage;

    /// <summary>Alle Felder mit ihrem Anzeigenamen, für die Spaltenliste.</summary>
    public static IReadOnlyList<FieldChoice> FieldChoices
    {
        get
        {
            // Compares culture names, so a switch from "de-DE" to "en-US" rebuilds the list and
            // the labels follow the new Strings.
            var current = System.Globalization.CultureInfo.CurrentUICulture.Name;
            if (_fieldChoices == null || _fieldLanguage != current)
            {
                // Each entry pairs an export field with the label read from Strings at build time,
                // so the labels stay in the language that was active when the list was built.
                _fieldChoices =
                [
                    new(ExportField.Date,          Strings.SettingsDate),
                    new(ExportField.ProjectNumber, Strings.FieldProjectNumber),
                    new(ExportField.ProjectName,   Strings.FieldProjectName),
                    new(ExportField.Activity,      Strings.ColActivity),
                    new(ExportField.Hours,         Strings.FieldHours),
                    new(ExportField.Minutes,       Strings.FieldMinutes),
                    new(ExportField.Duration,      Strings.FieldDuration),
                    new(ExportField.Description,   Strings.ColDescription),
                    new(ExportField.Employee,      Strings.SettingsEmployee),
                    new(ExportField.Fixed,         Strings.ColFixedText),
                ];
                // Recorded only after the list is built, so the next get for the same culture
                // returns the cached list.
                _fieldLanguage = current;
            }
            return _fieldChoices;
        }
    }

    /// <summary>
    /// The record given to the constructor; Read starts from it, so properties without a control
    /// here keep their values.
    /// </summary>
    private readonly AgentSettings _settings;
    private readonly LocalStore _store;
    /// <summary>
    /// Called only from OnSave, after Validate has passed; Cancel never calls it.
    /// </summary>
    private readonly Action<AgentSettings> _onSaved;
    private readonly Action<string>? _onLanguage;
    private readonly Action? _onExtraWorkMail;
    private readonly Action<bool>? _onCalendar;
    private readonly CloudCalendarLinking? _cloud;
    private readonly Action<bool>? _onBrowser;
    /// <summary>
    /// Editable copies of the settings' lists; the grids change these rows, so closing without
    /// saving leaves the given settings' lists untouched.
    /// </summary>
    private readonly ObservableCollection<ActivityRuleRow> _rules;
    private readonly ObservableCollection<ExportColumnRow> _columns;
    private readonly ObservableCollection<DevelopmentRuleEdit> _development;
    /// <summary>
    /// The tab index Validate switches to whenever any checked field fails.
    /// </summary>
    private const int RulesTab = 2;

    public SettingsWindow(AgentSettings settings, LocalStore store, Action<AgentSettings> onSaved, bool managed = false, string language = "auto", Action<string>? onLanguage = null, bool useCalendar = false, Action<bool>? onCalendar = null, CloudCalendarLinking? cloud = null, bool useBrowser = false, Action<bool>? onBrowser = null, string mailStatus = "", Action? onExtraWorkMail = null)
    {
        // Must run before any named control below is touched; those fields are created by it.
        InitializeComponent();
        // das Fenster wächst am Seiteninhalt des aktiven Reiters — ohne diese Grenze hinge die
        // Speichern-Zeile unter dem sichtbaren Bereich; der Seiteninhalt scrollt in diesem Fall
        // (ScrollViewer im Reiter)
        MaxHeight = SystemParameters.WorkArea.Height;
        _settings = settings;
        _store = store;
        _onSaved = onSaved;
        _onLanguage = onLanguage;
        IReadOnlyList<LanguageChoice> languages = AppLanguage.Choices();
        LanguageBox.ItemsSource = languages;
        // The code is normalized before lookup; an unknown code falls back to the first choice in
        // the list.
        LanguageBox.SelectedItem = languages.FirstOrDefault(c => c.Code == AppLanguage.Normalize(language))
            ?? languages[0];
        // Each optional feature shows its control only when a callback for it was passed.
        LanguagePanel.Visibility = onLanguage == null ? Visibility.Collapsed : Visibility.Visible;
        _onExtraWorkMail = onExtraWorkMail;
        ExtraWorkMailStatus.Text = mailStatus;
        ExtraWorkMailPanel.Visibility = onExtraWorkMail == null ? Visibility.Collapsed : Visibility.Visible;
        _onCalendar = onCalendar;
        CalendarCheck.IsChecked = useCalendar;
        CalendarCheck.Visibility = onCalendar == null ? Visibility.Collapsed : Visibility.Visible;
        _cloud = cloud;
        // Builds the cloud rows; with no linking object it only clears the panel.
        ShowCloud();
        _onBrowser = onBrowser;
        BrowserCheck.IsChecked = useBrowser;
        BrowserCheck.Visibility = onBrowser == null ? Visibility.Collapsed : Visibility.Visible;

        (settings.SourceKind == ProjectSourceKind.Csv ? CsvRadio : FolderRadio).IsChecked = true;
        PathBox.Text = settings.SourcePath;
        // Depth is clamped to 1..3 and shifted to index 0..2, e.g. depth 5 selects index 2 and
        // depth 0 selects index 0.
        DepthBox.SelectedIndex = Math.Clamp(settings.FolderDepth, 1, 3) - 1;
        // Three boxes for examples; missing ones show empty, and because Read rebuilds the list
        // from these boxes, a fourth example would not survive a save.
        Example1.Text = settings.Examples.ElementAtOrDefault(0) ?? "";
        Example2.Text = settings.Examples.ElementAtOrDefault(1) ?? "";
        Example3.Text = settings.Examples.ElementAtOrDefault(2) ?? "";
        PathsCheck.IsChecked = settings.UseDocumentPaths;
        MailCheck.IsChecked = settings.UseMailSubjects;
        DescriptionCheck.IsChecked = settings.SuggestDescriptions;
        LearnCheck.IsChecked = settings.LearnFromChoices;
        ClaudeCheck.IsChecked = settings.CountClaude;
        ClaudeActivityBox.Text = settings.ClaudeActivity;
        InternalNumberBox.Text = settings.InternalNumber;
        InternalNameBox.Text = settings.InternalName;
        OffScreenBox.Text = settings.OffScreenPercent.ToString();
        // Shown in the current culture, e.g. 7.5 becomes "7,5" under German; Read accepts the
        // comma by replacing it with a dot.
        DayCapBox.Text = settings.DayCapHours.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        MinEntryBox.Text = settings.MinEntryMinutes.ToString();
        DailyMinutesBox.Text = settings.DailyEntryMinutes.ToString();
        DailyDescriptionBox.Text = settings.DailyEntryDescription;
        DailyActivityBox.Text = settings.DailyEntryActivity;
        DailyWeekdaysCheck.IsChecked = settings.DailyEntryWeekdaysOnly;
        BookingStartBox.Text = settings.BookingStart;
        BreakStartBox.Text = settings.BreakStart;
        BreakMinutesBox.Text = settings.BreakMinutes.ToString();
        // Only 6 selects the first entry; any other stored value selects the second.
        RoundingBox.SelectedIndex = settings.RoundingMinutes == 6 ? 0 : 1;
        DefaultActivityBox.Text = settings.DefaultActivity;
        // Copies each rule into an edit row, so grid edits do not touch the settings' own list.
        _rules = new ObservableCollection<ActivityRuleRow>(
            settings.ActivityRules.Select(r => new ActivityRuleRow { App = r.App, Activity = r.Activity }));
        RulesGrid.ItemsSource = _rules;
        EmployeeBox.Text = settings.Employee;
        // Each format combo is chosen by its Tag string, falling back to the first item.
        Select(SeparatorBox, settings.Export.Separator);
        Select(DecimalBox, settings.Export.DecimalSeparator);
        Select(DateBox, settings.Export.DateFormat);
        HeaderCheck.IsChecked = settings.Export.Header;
        _columns = new ObservableCollection<ExportColumnRow>(
            settings.Export.Columns.Select(c => new ExportColumnRow { Field = c.Field, Header = c.Header, Value = c.Value }));
        ColumnsGrid.ItemsSource = _columns;
        _development = new ObservableCollection<DevelopmentRuleEdit>(
            settings.DevelopmentRules.Select(DevelopmentRuleEdit.From));
        // Keeps the empty note in step with additions and removals; the call below sets its
        // initial state.
        _development.CollectionChanged += (_, _) => ShowDevEmpty();
        DevList.ItemsSource = _development;
        ShowDevEmpty();

        // A managed configuration can still be edited and tested, but Save stays disabled.
        if (managed)
        {
            ManagedNote.Visibility = Visibility.Visible;
            SaveButton.IsEnabled = false;
        }
    }

    /// <summary>Für Tests: wählt einen Reiter.</summary>
    internal void SelectTab(int index) => Tabs.SelectedIndex = index;

    /// <summary>
    /// Matches the item whose Tag equals the string; an unknown tag selects the first item. Every
    /// item must be a ComboBoxItem, or the cast fails.
    /// </summary>
    private static void Select(ComboBox box, string tag)
    {
        box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == tag)
            ?? box.Items[0];
    }

    /// <summary>
    /// Trimmed text parsed as an integer and clamped, e.g. "500" with max 240 gives 240; unparsable
    /// text gives 0, which Validate rejects before a save.
    /// </summary>
    private static int Whole(TextBox box, int min, int max)
        => int.TryParse(box.Text.Trim(), out var v) ? Math.Clamp(v, min, max) : 0;

    /// <summary>Die Uhrzeit als „HH:mm“, leer, wenn sie nicht lesbar ist.</summary>
    private static string Time(TextBox box)
        => DayPlan.ParseTime(box.Text) is { } v ? v.ToString("HH:mm") : "";

    /// <summary>
    /// Assumes a selected ComboBoxItem whose Tag is a string.
    /// </summary>
    private static string TagOf(ComboBox box) => (string)((ComboBoxItem)box.SelectedItem).Tag;

    /// <summary>
    /// An empty path gives source kind None whatever radio is checked. Examples are trimmed and
    /// blanks dropped, so the list holds zero to three entries. Day cap text has commas turned into
    /// dots and is parsed invariantly with only a decimal point allowed: "7,5" gives 7.5, "30"
    /// gives 24, "-1" fails and gives 0. Activity rules are trimmed, app names lowercased, and rows
    /// missing either part are dropped; export columns keep every row, with headers trimmed and
    /// values as typed.
    /// </summary>
    private AgentSettings Read()
    {
        // Commits a cell still being edited, so text typed into the last row reaches the edit rows
        // before they are read.
        RulesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        ColumnsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // An empty default activity, like an empty Claude activity, falls back to the value of a
        // new AgentSettings instead of saving an empty string.
        var defaultActivity = DefaultActivityBox.Text.Trim();
        // Starts from the settings given, so those the window doesn't show (ShowBudgets,
        // ExtraWorkFromMail, ExtraWorkByEmployee) survive a save.
        return _settings with
        {
            SourceKind = PathBox.Text.Trim().Length == 0
                ? ProjectSourceKind.None
                : CsvRadio.IsChecked == true ? ProjectSourceKind.Csv : ProjectSourceKind.Folder,
            SourcePath = PathBox.Text.Trim(),
            FolderDepth = DepthBox.SelectedIndex + 1,
            Examples = new[] { Example1.Text, Example2.Text, Example3.Text }
                .Select(t => t.Trim()).Where(t => t.Length > 0).ToList(),
            UseDocumentPaths = PathsCheck.IsChecked == true,
            UseMailSubjects = MailCheck.IsChecked == true,
            SuggestDescriptions = DescriptionCheck.IsChecked == true,
            LearnFromChoices = LearnCheck.IsChecked == true,
            CountClaude = ClaudeCheck.IsChecked == true,
            ClaudeActivity = ClaudeActivityBox.Text.Trim() is { Length: > 0 } c ? c : new AgentSettings().ClaudeActivity,
            InternalNumber = InternalNumberBox.Text.Trim(),
            InternalName = InternalNameBox.Text.Trim(),
            OffScreenPercent = Whole(OffScreenBox, 0, 300),
            DayCapHours = double.TryParse(DayCapBox.Text.Trim().Replace(',', '.'),
                    System.Globalization.NumberStyles.AllowDecimalPoint,
                    System.Globalization.CultureInfo.InvariantCulture, out var cap)
                ? Math.Clamp(cap, 0, 24) : 0,
            MinEntryMinutes = Whole(MinEntryBox, 0, 240),
            DailyEntryMinutes = Whole(DailyMinutesBox, 0, 480),
            DailyEntryDescription = DailyDescriptionBox.Text.Trim(),
            DailyEntryActivity = DailyActivityBox.Text.Trim(),
            DailyEntryWeekdaysOnly = DailyWeekdaysCheck.IsChecked == true,
            BookingStart = Time(BookingStartBox),
            BreakStart = Time(BreakStartBox),
            BreakMinutes = Whole(BreakMinutesBox, 0, 240),
            RoundingMinutes = int.Parse(TagOf(RoundingBox)),
            DefaultActivity = defaultActivity.Length == 0
                ? new AgentSettings().DefaultActivity : defaultActivity,
            DevelopmentRules = DevelopmentRuleEdit.ToRules(_development),
            ActivityRules = _rules
                .Select(r => new ActivityRule((r.App ?? "").Trim().ToLowerInvariant(), (r.Activity ?? "").Trim()))
                .Where(r => r.App.Length > 0 && r.Activity.Length > 0).ToList(),
            Employee = EmployeeBox.Text.Trim(),
            Export = new ExportLayout
            {
                Separator = TagOf(SeparatorBox),
                DecimalSeparator = TagOf(DecimalBox),
                DateFormat = TagOf(DateBox),
                Header = HeaderCheck.IsChecked == true,
                Columns = _columns.Select(c => new ExportColumn(c.Field, (c.Header ?? "").Trim(), c.Value ?? "")).ToList(),
            },
        };
    }

    /// <summary>Die Tiefe gilt nur für Ordner, der Hinweis nur für Listen.</summary>
    private void OnSourceChanged(object sender, RoutedEventArgs e)
    {
        // The radio handler can run while the XAML is still loading, before this panel field is
        // set.
        if (DepthPanel == null) return;
        // Depth applies only to folders, the hint only to CSV lists, so the two panels swap.
        var csv = CsvRadio.IsChecked == true;
        DepthPanel.Visibility = csv ? Visibility.Collapsed : Visibility.Visible;
        CsvHint.Visibility = csv ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        // A CSV source picks a .csv or .txt file, otherwise a folder; cancelling a dialog leaves
        // the path unchanged.
        if (CsvRadio.IsChecked == true)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Strings.SettingsPickListTitle,
                Filter = $"{Strings.SettingsListFile} (*.csv;*.txt)|*.csv;*.txt|{Strings.SettingsAllFiles}|*.*",
            };
            if (dialog.ShowDialog(this) == true) PathBox.Text = dialog.FileName;
        }
        else
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Strings.SettingsPickFolderTitle };
            if (dialog.ShowDialog(this) == true) PathBox.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// Fügt die Anwendungen der letzten Tage hinzu, die noch keine Regel haben. Sie werden nach der
    /// Zeit geführt, die in ihnen steht, nicht nach der Anzahl der Wechsel; sonst rückte jede
    /// Anwendung nach vorn, die man einmal angeklickt hat.
    /// </summary>
    internal void OnAddUsedApps(object sender, RoutedEventArgs e)
    {
        // Commits a pending edit so an app just typed into the grid counts as already known.
        RulesGrid.CommitEdit(DataGridEditingUnit.Row, true);
        var now = DateTimeOffset.Now;
        // Case-insensitive, so an existing rule for "outlook" also blocks "OUTLOOK".
        var known = _rules.Select(r => r.App).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Groups records by app ignoring case and orders by total seconds, e.g. 3 hours in one
        // switch ranks above 10 minutes in 40 switches. The group key keeps the first spelling
        // seen; Read lowercases it on save.
        foreach (var app in _store.Between(now - TestPeriod, now)
                     .GroupBy(s => s.App, StringComparer.OrdinalIgnoreCase)
                     .OrderByDescending(g => g.Sum(s => s.Duration.TotalSeconds))
                     .Select(g => g.Key)
                     .Where(app => !known.Contains(app)))
        {
            // Uses the known-app suggestion, else the current default text; an empty activity here
            // makes Read drop the row on save.
            _rules.Add(new ActivityRuleRow
            {
                App = app,
                Activity = KnownApps.SuggestActivity(app) ?? DefaultActivityBox.Text.Trim(),
            });
        }
    }

    private void ShowDevEmpty() => DevEmpty.Visibility =
        _development.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    private void OnAddDev(object sender, RoutedEventArgs e) => _development.Add(new DevelopmentRuleEdit());

    /// <summary>
    /// The clicked button's DataContext is its row; any other sender does nothing.
    /// </summary>
    private void OnRemoveDev(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DevelopmentRuleEdit rule })
        {
            _development.Remove(rule);
        }
    }

    private void OnAddDevFolder(object sender, RoutedEventArgs e)
    {
        // The folder is added to the row whose button was clicked; cancelling the dialog adds
        // nothing.
        if (sender is not FrameworkElement { DataContext: DevelopmentRuleEdit rule }) return;
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = Strings.SettingsDevAddFolder };
        if (dialog.ShowDialog(this) == true)
        {
            rule.AddFolder(dialog.FolderName);
        }
    }

    /// <summary>Für Tests: fügt eine Regel ohne Dialog hinzu.</summary>
    internal void AddDevelopmentRule(DevelopmentRuleEdit rule) => _development.Add(rule);

    /// <summary>
    /// The handler only awaits TestAsync, which returns a Task so tests can await the same work.
    /// </summary>
    private async void OnTest(object sender, RoutedEventArgs e) => await TestAsync();

    /// <summary>Lädt die Projekte und zeigt, welche Titel der letzten Tage ihnen zugeordnet würden.</summary>
    internal async Task TestAsync()
    {
        // Read touches controls, so it runs on the UI thread before Task.Run; the background work
        // uses only this snapshot and the store.
        var settings = Read();
        // Disabled so a second run cannot start; the finally block turns it back on even after an
        // error.
        TestButton.IsEnabled = false;
        TestSummary.Text = Strings.Busy;
        TestMatches.Visibility = Visibility.Collapsed;
        try
        {
            var (projects, matched) = await Task.Run(() =>
            {
                var projects = settings.LoadProjects();
                var matcher = new ProjectMatcher(settings.Pattern(), projects);
                var now = DateTimeOffset.Now;
                // Takes both title and document of each record, drops duplicates, and keeps the
                // first eight that match a project, shown as "number  ←  title".
                var matched = _store.Between(now - TestPeriod, now)
                    .SelectMany(s => new[] { s.Title, s.Document })
                    .Distinct()
                    .Select(title => (title, project: matcher.Match(title)))
                    .Where(m => m.project != null)
                    .Take(MaxTestMatches)
                    .Select(m => $"{m.project!.Number}  ←  {m.title}")
                    .ToList();
                return (projects, matched);
            });

            // Checked in this order: no examples, no source, no projects, no match, found; e.g. 12
            // projects with no matching title gives the found-no-match text with 12.
            TestSummary.Text = settings.Examples.Count == 0 ? Strings.SettingsTestNoExamples
                : settings.SourceKind == ProjectSourceKind.None ? Strings.SettingsTestNoSource
                : projects.Count == 0 ? Strings.SettingsTestNoneFound
                : matched.Count == 0 ? Strings.SettingsTestFoundNoMatch(projects.Count)
                : Strings.SettingsTestFound(projects.Count);
            TestMatches.ItemsSource = matched;
            TestMatches.Visibility = matched.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become a message; any other exception leaves this method.
            TestSummary.Text = Strings.SettingsTestUnreadable(ex.Message);
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Validate runs first because Whole and the time parsing turn bad text into 0 or empty
        // without complaint.
        if (!Validate()) return;
        _onSaved(Read());
        Close();
    }

    /// <summary>
    /// Prüft die Zahlen- und Zeitfelder vor dem Speichern — sonst landet eine Fehleingabe still als 0
    /// in der Konfiguration, und man merkt es erst beim Nachrechnen. Jedes falsche Feld bekommt einen
    /// Rahmen, die erste Begründung je Gruppe steht darunter; danach wechselt der Reiter, und das
    /// erste falsche Feld erhält den Fokus.
    /// </summary>
    internal bool Validate()
    {
        // Each entry pairs a box with its group's message line; the order decides which box gets
        // focus and which problem text a group shows. The day cap uses the hours check, the time
        // boxes the time check, the rest the whole-number check.
        var checks = new (TextBox box, TextBlock message, string? problem)[]
        {
            (OffScreenBox,     RulesError, IntBoxProblem(OffScreenBox)),
            (DayCapBox,        RulesError, InputText.TryHours(DayCapBox.Text, out _) ? null : Strings.SettingsInvalidHours),
            (MinEntryBox,      RulesError, IntBoxProblem(MinEntryBox)),
            (DailyMinutesBox,  DailyError, IntBoxProblem(DailyMinutesBox)),
            (BookingStartBox,  TimesError, TimeBoxProblem(BookingStartBox)),
            (BreakStartBox,    TimesError, TimeBoxProblem(BreakStartBox)),
            (BreakMinutesBox,  TimesError, IntBoxProblem(BreakMinutesBox)),
        };
        // Clears all group messages first, so errors from an earlier attempt disappear once fixed.
        foreach (var message in new[] { RulesError, DailyError, TimesError })
        {
            message.Text = "";
            message.Visibility = Visibility.Collapsed;
        }
        TextBox? first = null;
        foreach (var (box, message, problem) in checks)
        {
            // ClearValue restores the border from the style instead of fixing a brush.
            box.ClearValue(Control.BorderBrushProperty);
            if (problem == null) continue;
            box.BorderBrush = (System.Windows.Media.Brush)FindResource("DangerBrush");
            // Only the first problem per group is shown, e.g. with both the off-screen and
            // minimum-entry boxes wrong, the rules message shows the off-screen text.
            if (message.Visibility != Visibility.Visible)
            {
                message.Text = problem;
                message.Visibility = Visibility.Visible;
            }
            first ??= box;
        }
        if (first == null) return true;
        // All checked fields are reached through this one tab index.
        Tabs.SelectedIndex = RulesTab;
        // Deferred to input priority so focus and selection are set after the tab switch has been
        // processed.
        Dispatcher.BeginInvoke(() => { first.Focus(); first.SelectAll(); }, DispatcherPriority.Input);
        return false;
    }

    /// <summary>Der Fehlertext für ein Ganzzahlfeld, oder null, wenn es lesbar ist.</summary>
    internal static string? IntBoxProblem(TextBox box)
        => !InputText.TryWhole(box.Text, out _) ? Strings.SettingsInvalidWhole : null;

    /// <summary>Wie IntBoxProblem, für die Zeiten.</summary>
    internal static string? TimeBoxProblem(TextBox box)
        => box.Text.Trim().Length > 0 && DayPlan.ParseTime(box.Text) is null ? Strings.SettingsInvalidTime : null;

    /// <summary>
    /// Closes without calling the save callback; edits held in the copied rows are discarded.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    /// <summary>Prüfung ohne Ereignis: liest genau das, was das Speichern schriebe.</summary>
    internal AgentSettings Draft() => Read();
    internal int SelectedTab => Tabs.SelectedIndex;

    /// <summary>
    /// Does nothing when no mail callback was given, whose button panel is hidden then.
    /// </summary>
    private void OnExtraWorkMail(object sender, RoutedEventArgs e) => _onExtraWorkMail?.Invoke();

    /// <summary>Der Status unter der Schaltfläche für die Mehrarbeits-Mail.</summary>
    public void SetMailStatus(string status) => ExtraWorkMailStatus.Text = status;

    /// <remarks>
    /// Eine Zeile je Anbieter: verbunden mit Trennen, sonst Verbinden; darunter gegebenenfalls
    /// die Meldung der letzten Verbindung.
    /// </remarks>
    internal void ShowCloud(string? message = null)
    {
        // Rebuilt from scratch on every call, including after each link or unlink, so the rows
        // always reflect the current state.
        CloudPanel.Children.Clear();
        if (_cloud == null) return;
        // One row per provider: linked ones show their name and an unlink button, the others a
        // link button.
        foreach (var kind in _cloud.Kinds)
        {
            var name = CloudCalendarLinking.Name(kind);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            if (_cloud.IsLinked(kind))
            {
                row.Children.Add(new TextBlock
                {
                    Text = Strings.SettingsCalendarLinked(name),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                });
                var unlink = new Button { Content = Strings.SettingsCalendarUnlink };
                // Unlinks and rebuilds without a message, which also clears an earlier error line.
                unlink.Click += (_, _) => { _cloud.Unlink(kind); ShowCloud(); };
                row.Children.Add(unlink);
            }
            else
            {
                var link = new Button { Content = Strings.SettingsCalendarLink(name) };
                // The button is disabled while waiting so it cannot be clicked twice; success also
                // turns on the calendar check, and the rebuild shows any returned error.
                link.Click += async (_, _) =>
                {
                    link.IsEnabled = false;
                    link.Content = Strings.SettingsCalendarWaiting;
                    // nach erfolgreicher Verbindung wird der Kalender eingeschaltet
                    var error = await _cloud.LinkAsync(kind);
                    if (error == null) CalendarCheck.IsChecked = true;
                    ShowCloud(error);
                };
                row.Children.Add(link);
            }
            CloudPanel.Children.Add(row);
        }
        // An error from the last link attempt appears below all rows in the warning brush.
        if (message != null)
        {
            CloudPanel.Children.Add(new TextBlock
            {
                Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
                Foreground = (System.Windows.Media.Brush)FindResource("WarnTextBrush"),
            });
        }
    }

    private void OnCalendar(object sender, RoutedEventArgs e)
    {
        // Skips changes made before the window has loaded, such as the initial value set in the
        // constructor.
        if (!IsLoaded) return;
        _onCalendar?.Invoke(CalendarCheck.IsChecked == true);
    }

    /// <summary>
    /// Same guard as the calendar: only changes after loading reach the browser callback.
    /// </summary>
    private void OnBrowser(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        _onBrowser?.Invoke(BrowserCheck.IsChecked == true);
    }

    private void OnLanguage(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || LanguageBox.SelectedItem is not LanguageChoice choice) return;
        // Deferred, so the language callback runs after the selection change has finished.
        Dispatcher.BeginInvoke(() => _onLanguage?.Invoke(choice.Code));
    }
}
