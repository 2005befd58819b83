/*
 * Supplies the program's on-screen text by key from one shared ResourceManager. Get looks up a row
 * in the current UI language. Format fills that row's {0}, {1}… placeholders. InSentence
 * lowercases the first letter for use inside a sentence, except when the UI language is German,
 * which covers de-DE, de-AT and de-CH alike. Its lowercasing follows CurrentCulture, not the UI
 * culture, and it throws on a null text. The long run of members below each wraps exactly one Get
 * or Format call with a fixed key. None of them caches a result, so every read looks the row up
 * again and a change of CurrentUICulture shows on the next read.
 */
using System.Globalization;
using System.Resources;

namespace Agent.Core;

/// <summary>
/// Every piece of text the person sees comes from here. The texts live in
/// <c>Strings.resx</c> next to this file — one row per piece of text.
/// <see cref="Get"/> reads the row for the language in use and returns the key
/// itself when no row is found.
///
/// Texts full of variable parts do it through <see cref="Format"/>, which needs
/// the order of the parts to be the same in every language — check that
/// whenever a row is translated.
/// </summary>
public static class Strings {
    /// <summary>
    /// The base name "Agent.Core.Strings" and this assembly tell ResourceManager where to find the
    /// embedded neutral table and the satellite assemblies with translations. If the embedded
    /// resource's name changes, this string must change with it, or lookups find nothing. The
    /// manager is created once at type initialization and shared by all lookups, so its per-culture
    /// cache serves the whole program.
    /// </summary>
    public static ResourceManager Resources { get; } =
        new("Agent.Core.Strings", typeof(Strings).Assembly);

    /// <summary>
    /// The culture is read on each call rather than captured. After CurrentUICulture changes, the
    /// next read of any member below uses the new language, while strings already handed out stay
    /// as they were. A missing row falls back through the parent cultures first: with nl-BE in use,
    /// a row absent there is taken from nl, then from the neutral table. Keys match
    /// case-sensitively. If no resource table exists at all, ResourceManager throws instead of
    /// returning null, so the fallback to the key covers only missing rows.
    /// </summary>
    public static string Get(string key) => Resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    /// <summary>
    /// For a text full of variable parts. The order of the parts must be the
    /// same in every language.
    /// </summary>
    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>
    /// Turns the first letter into a small one, for putting a text inside a
    /// sentence. German keeps the capital.
    /// </summary>
    public static string InSentence(string text) =>
        text.Length == 0 || CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de"
            ? text
            : char.ToLower(text[0], CultureInfo.CurrentCulture) + text[1..];

    /// <summary>
    /// Plain labels, each a fresh Get whose key is the member's own name. A mistyped key fails at
    /// neither build nor run time; the key text itself simply appears on screen, so check new keys
    /// against the resx row names.
    /// </summary>
    public static string Approve => Get("Approve");
    public static string Cancel => Get("Cancel");
    public static string Save => Get("Save");
    public static string Close => Get("Close");
    public static string Ok => Get("Ok");
    public static string Delete => Get("Delete");
    public static string Retry => Get("Retry");
    public static string Browse => Get("Browse");
    public static string Search => Get("Search");
    public static string Clear => Get("Clear");
    /// <summary>
    /// Busy and Total take no arguments. Any number a caller wants beside them has to be joined on
    /// outside this class, not through a placeholder.
    /// </summary>
    public static string Busy => Get("Busy");
    public static string Total => Get("Total");
    public static string Unassigned => Get("Unassigned");
    public static string NothingMeasured => Get("NothingMeasured");
    public static string AllProjects => Get("AllProjects");
    public static string ServiceUnreachable => Get("ServiceUnreachable");
    public static string NotEnrolled => Get("NotEnrolled");
    /// <summary>
    /// Column headers. A caller that stores a header once while building a table keeps that
    /// language until it reads the property again.
    /// </summary>
    public static string ColProject => Get("ColProject");
    public static string ColActivity => Get("ColActivity");
    public static string ColTime => Get("ColTime");
    public static string ColDescription => Get("ColDescription");
    public static string ColDay => Get("ColDay");
    public static string ColState => Get("ColState");
    public static string ColProjects => Get("ColProjects");
    public static string ColToBook => Get("ColToBook");
    public static string ColProgram => Get("ColProgram");
    public static string ColShare => Get("ColShare");
    public static string ColStart => Get("ColStart");
    public static string ColEnd => Get("ColEnd");
    public static string ColWindowSource => Get("ColWindowSource");
    public static string ColMinutes => Get("ColMinutes");
    public static string ColContent => Get("ColContent");
    public static string ColColumnName => Get("ColColumnName");
    public static string ColFixedText => Get("ColFixedText");
    /// <summary>
    /// These rows come back raw through Get. No string.Format runs on them, so any braces or
    /// pattern characters a translation holds reach the caller unchanged instead of being treated
    /// as placeholders here.
    /// </summary>
    public static string FormatDayLong => Get("FormatDayLong");
    public static string FormatDayMonth => Get("FormatDayMonth");
    public static string FormatDayMonthYear => Get("FormatDayMonthYear");
    public static string FormatWeekdayDayMonth => Get("FormatWeekdayDayMonth");
    public static string FormatDayOnly => Get("FormatDayOnly");
    /// <summary>
    /// Menu labels with no arguments, resolved in the UI language at the moment they are read.
    /// </summary>
    public static string MenuDayOverview => Get("MenuDayOverview");
    public static string MenuApprovePeriod => Get("MenuApprovePeriod");
    public static string MenuMeasurements => Get("MenuMeasurements");
    public static string MenuPause => Get("MenuPause");
    public static string MenuResume => Get("MenuResume");
    public static string MenuSettings => Get("MenuSettings");
    public static string MenuEnroll => Get("MenuEnroll");
    /// <summary>
    /// The first wrapper that fills a placeholder. arg0 has type object, so it is passed to Format
    /// as a one-element array; a null argument therefore prints as empty text instead of failing.
    /// The row may use only {0}, because {1} or higher throws FormatException when filled.
    /// </summary>
    public static string MenuEnrolledTo(object arg0) => Format("MenuEnrolledTo", arg0);
    public static string MenuTrial => Get("MenuTrial");
    public static string MenuPortal => Get("MenuPortal");
    public static string MenuSupport => Get("MenuSupport");
    public static string MenuManual => Get("MenuManual");
    public static string SupportManualText => Get("SupportManualText");
    public static string SupportManualOpen => Get("SupportManualOpen");
    public static string MenuOpenLogFolder => Get("MenuOpenLogFolder");
    /// <summary>
    /// Values handed to Format are written out with CurrentCulture, while the words come from
    /// CurrentUICulture. With a Dutch UI and an en-US culture, the Dutch row is used but 1.5 prints
    /// as "1.5"; with nl-NL as the culture, it prints as "1,5".
    /// </summary>
    public static string MenuVersion(object arg0) => Format("MenuVersion", arg0);
    public static string MenuQuit => Get("MenuQuit");
    public static string MenuAccessibility => Get("MenuAccessibility");
    /// <summary>
    /// Status texts without arguments. Which of them applies is decided by the caller; nothing here
    /// chooses between them.
    /// </summary>
    public static string StatusNotMeasuringSeeLog => Get("StatusNotMeasuringSeeLog");
    public static string StatusTrialEnded => Get("StatusTrialEnded");
    public static string StatusLicenseInvalid => Get("StatusLicenseInvalid");
    /// <summary>
    /// StatusPaused and StatusToday each fill one value into {0}. If the row for the current
    /// language is missing and the key comes back instead, the key has no placeholder, so the value
    /// is silently left out.
    /// </summary>
    public static string StatusPaused(object arg0) => Format("StatusPaused", arg0);
    public static string StatusToday(object arg0) => Format("StatusToday", arg0);
    /// <summary>
    /// Separate keys cover different counts: TrialLastDay and TrialOneDay take nothing, while
    /// TrialDays fills {0}. This class does not pick among them, so the caller decides, for
    /// example, whether a count of 1 uses TrialOneDay or TrialDays.
    /// </summary>
    public static string TrialEnded(object arg0) => Format("TrialEnded", arg0);
    public static string TrialLastDay => Get("TrialLastDay");
    public static string TrialOneDay => Get("TrialOneDay");
    public static string TrialDays(object arg0) => Format("TrialDays", arg0);
    /// <summary>
    /// Budget texts. BudgetTitle is plain, and BudgetMore and BudgetRow fill a single {0}.
    /// </summary>
    public static string BudgetTitle => Get("BudgetTitle");
    public static string BudgetMore(object arg0) => Format("BudgetMore", arg0);
    /// <summary>
    /// Two values, filled by index. {0} is always the first argument and {1} the second, so each
    /// index must mean the same thing in every translation of this row, and no row may use {2}.
    /// </summary>
    public static string BudgetAlertOver(object arg0, object arg1) => Format("BudgetAlertOver", arg0, arg1);
    /// <summary>
    /// Three values go in as {0}, {1} and {2}. A translation that wrote {3} into this row would
    /// throw FormatException as soon as the text is built, because only three are passed.
    /// </summary>
    public static string BudgetAlertWarning(object arg0, object arg1, object arg2) => Format("BudgetAlertWarning", arg0, arg1, arg2);
    public static string BudgetHours(object arg0, object arg1) => Format("BudgetHours", arg0, arg1);
    public static string BudgetTextOver(object arg0, object arg1, object arg2) => Format("BudgetTextOver", arg0, arg1, arg2);
    public static string BudgetTextWarning(object arg0, object arg1, object arg2) => Format("BudgetTextWarning", arg0, arg1, arg2);
    public static string BudgetText(object arg0, object arg1, object arg2) => Format("BudgetText", arg0, arg1, arg2);
    public static string BudgetRow(object arg0) => Format("BudgetRow", arg0);
    /// <summary>
    /// ReasonManual and ReasonFixed are plain; the other Reason texts below fill one value into
    /// {0}.
    /// </summary>
    public static string ReasonManual => Get("ReasonManual");
    public static string ReasonFixed => Get("ReasonFixed");
    public static string ReasonPrograms(object arg0) => Format("ReasonPrograms", arg0);
    public static string ReasonInternal(object arg0) => Format("ReasonInternal", arg0);
    public static string ReasonFound(object arg0) => Format("ReasonFound", arg0);
    /// <summary>
    /// Messages for a rejected address. They are separate keys, so the caller chooses which one
    /// applies to a given input.
    /// </summary>
    public static string UrlInvalid => Get("UrlInvalid");
    public static string UrlHttps => Get("UrlHttps");
    /// <summary>
    /// The language texts are themselves looked up in the current UI language, so after a switch
    /// they appear in the newly chosen language on the next read.
    /// </summary>
    public static string LanguageLabel => Get("LanguageLabel");
    public static string LanguageAuto => Get("LanguageAuto");
    public static string LanguageHint => Get("LanguageHint");
    /// <summary>
    /// Day view labels and tooltips. Each one is a plain Get with no arguments.
    /// </summary>
    public static string DayPreviousDay => Get("DayPreviousDay");
    public static string DayNextDay => Get("DayNextDay");
    public static string DayTimeline => Get("DayTimeline");
    public static string DayRebuild => Get("DayRebuild");
    public static string DayMeasurementsButton => Get("DayMeasurementsButton");
    public static string DaySettingsButton => Get("DaySettingsButton");
    public static string DayExport => Get("DayExport");
    public static string DayExportTip => Get("DayExportTip");
    public static string DayPeriod => Get("DayPeriod");
    public static string DayPeriodTip => Get("DayPeriodTip");
    public static string DayReapprove => Get("DayReapprove");
    public static string DayProjectFilterTip => Get("DayProjectFilterTip");
    public static string DayActivityFilterTip => Get("DayActivityFilterTip");
    public static string DaySearchTip => Get("DaySearchTip");
    public static string DayClearTip => Get("DayClearTip");
    /// <summary>
    /// DayEmpty and DayEmptyFilter are separate rows. Which one shows, with or without an active
    /// filter, is decided by the caller.
    /// </summary>
    public static string DayEmpty => Get("DayEmpty");
    public static string DayEmptyFilter => Get("DayEmptyFilter");
    /// <summary>
    /// DayFilterNote fills {0} and {1} in the order passed; a row using only one of them simply
    /// leaves the other value out.
    /// </summary>
    public static string DayFilterNote(object arg0, object arg1) => Format("DayFilterNote", arg0, arg1);
    public static string DayColorTip => Get("DayColorTip");
    public static string DayDurationTip => Get("DayDurationTip");
    public static string DayExtraWork => Get("DayExtraWork");
    public static string DayExtraTip => Get("DayExtraTip");
    public static string DayExtraOrderTip(object arg0) => Format("DayExtraOrderTip", arg0);
    public static string DayBudgetTip => Get("DayBudgetTip");
    public static string DayAllActivities => Get("DayAllActivities");
    public static string DayNoActivity => Get("DayNoActivity");
    public static string DayStatusLocked => Get("DayStatusLocked");
    /// <summary>
    /// DayStatusApproved takes two values. Any date or time passed here is formatted with
    /// CurrentCulture, independent of the UI language.
    /// </summary>
    public static string DayStatusApproved(object arg0, object arg1) => Format("DayStatusApproved", arg0, arg1);
    public static string DayStatusNoProjects => Get("DayStatusNoProjects");
    public static string DayStatusDraft => Get("DayStatusDraft");
    /// <summary>
    /// The widest wrapper in this class: four values, so its row may use {0} through {3} and
    /// nothing beyond.
    /// </summary>
    public static string DayMeasured(object arg0, object arg1, object arg2, object arg3) => Format("DayMeasured", arg0, arg1, arg2, arg3);
    public static string DayClaudeNote(object arg0) => Format("DayClaudeNote", arg0);
    /// <summary>
    /// Rule texts. Each fills one value into {0}; a number passed in gets its decimal separator
    /// from CurrentCulture.
    /// </summary>
    public static string DayRules(object arg0) => Format("DayRules", arg0);
    public static string DayRuleSurcharge(object arg0) => Format("DayRuleSurcharge", arg0);
    public static string DayRuleCap(object arg0) => Format("DayRuleCap", arg0);
    public static string DayRuleDaily(object arg0) => Format("DayRuleDaily", arg0);
    /// <summary>
    /// DayTotal fills one value. DayTotalUnassigned takes two, so a total with an unassigned part
    /// needs the second key rather than two calls to the first.
    /// </summary>
    public static string DayTotal(object arg0) => Format("DayTotal", arg0);
    public static string DayTotalUnassigned(object arg0, object arg1) => Format("DayTotalUnassigned", arg0, arg1);
    /// <summary>
    /// Export texts. ExportNoneStatus and ExportNoneText fill one value each, while ExportNoneTitle
    /// is plain.
    /// </summary>
    public static string ExportNoneStatus(object arg0) => Format("ExportNoneStatus", arg0);
    public static string ExportNoneTitle => Get("ExportNoneTitle");
    public static string ExportNoneText(object arg0) => Format("ExportNoneText", arg0);
    public static string ExportDialogTitle(object arg0) => Format("ExportDialogTitle", arg0);
    /// <summary>
    /// The file name comes from a translated row with the value in {0}, so its wording changes with
    /// the UI language.
    /// </summary>
    public static string ExportFileName(object arg0) => Format("ExportFileName", arg0);
    public static string ExportHoursFile => Get("ExportHoursFile");
    public static string ExportTextFile => Get("ExportTextFile");
    public static string ExportFailedTitle => Get("ExportFailedTitle");
    /// <summary>
    /// ExportFailedText fills one value into {0}; any detail the caller passes appears exactly as
    /// its ToString gives it.
    /// </summary>
    public static string ExportFailedText(object arg0) => Format("ExportFailedText", arg0);
    /// <summary>
    /// ExportDone takes two values, {0} and {1}, filled in the order passed.
    /// </summary>
    public static string ExportDone(object arg0, object arg1) => Format("ExportDone", arg0, arg1);
    /// <summary>
    /// Period view labels without arguments.
    /// </summary>
    public static string PeriodPrevious => Get("PeriodPrevious");
    public static string PeriodNext => Get("PeriodNext");
    public static string PeriodWeek => Get("PeriodWeek");
    public static string PeriodMonth => Get("PeriodMonth");
    public static string PeriodCheckAll => Get("PeriodCheckAll");
    public static string PeriodCheckNone => Get("PeriodCheckNone");
    public static string PeriodHint => Get("PeriodHint");
    public static string PeriodApproveDayTip => Get("PeriodApproveDayTip");
    public static string PeriodView => Get("PeriodView");
    public static string PeriodViewTip => Get("PeriodViewTip");
    /// <summary>
    /// PeriodWeekLabel fills three values, {0} to {2}; the row must keep each index's meaning the
    /// same in every language.
    /// </summary>
    public static string PeriodWeekLabel(object arg0, object arg1, object arg2) => Format("PeriodWeekLabel", arg0, arg1, arg2);
    public static string PeriodApproveOne => Get("PeriodApproveOne");
    /// <summary>
    /// PeriodApproveOne is plain, while PeriodApproveMany fills a count into {0}. Choosing between
    /// them for a count of 1 is left to the caller.
    /// </summary>
    public static string PeriodApproveMany(object arg0) => Format("PeriodApproveMany", arg0);
    public static string PeriodSelected(object arg0) => Format("PeriodSelected", arg0);
    public static string PeriodSelectedLoose(object arg0) => Format("PeriodSelectedLoose", arg0);
    public static string PeriodNothingOpen => Get("PeriodNothingOpen");
    public static string PeriodSelectDays => Get("PeriodSelectDays");
    public static string PeriodNoneApproved => Get("PeriodNoneApproved");
    /// <summary>
    /// PeriodApprovedOne takes one value and PeriodApprovedMany two, so the plural row carries one
    /// extra placeholder.
    /// </summary>
    public static string PeriodApprovedOne(object arg0) => Format("PeriodApprovedOne", arg0);
    public static string PeriodApprovedMany(object arg0, object arg1) => Format("PeriodApprovedMany", arg0, arg1);
    /// <summary>
    /// Day state names, each a plain lookup.
    /// </summary>
    public static string StateLocked => Get("StateLocked");
    public static string StateApproved => Get("StateApproved");
    public static string StateDraftRunning => Get("StateDraftRunning");
    public static string StateDraft => Get("StateDraft");
    public static string StateNothingAssigned => Get("StateNothingAssigned");
    /// <summary>
    /// Labels for the measurements view.
    /// </summary>
    public static string MeasureTotalToday => Get("MeasureTotalToday");
    public static string MeasureMostTime => Get("MeasureMostTime");
    public static string MeasureSegments => Get("MeasureSegments");
    public static string MeasureTimeline => Get("MeasureTimeline");
    public static string MeasureFoot => Get("MeasureFoot");
    public static string MeasureFootMac => Get("MeasureFootMac");
    public static string MeasureTotalsToday => Get("MeasureTotalsToday");
    public static string MeasureSegmentsTitle => Get("MeasureSegmentsTitle");
    /// <summary>
    /// MeasureSegmentsFiltered fills two values, {0} and {1}.
    /// </summary>
    public static string MeasureSegmentsFiltered(object arg0, object arg1) => Format("MeasureSegmentsFiltered", arg0, arg1);
    public static string MeasureChangeProject => Get("MeasureChangeProject");
    public static string MeasureDeleteSelection => Get("MeasureDeleteSelection");
    public static string MeasureProjectFilterTip => Get("MeasureProjectFilterTip");
    public static string MeasureAppFilterTip => Get("MeasureAppFilterTip");
    public static string MeasureSearchTip => Get("MeasureSearchTip");
    public static string MeasureClearTip => Get("MeasureClearTip");
    public static string MeasureEmptyToday => Get("MeasureEmptyToday");
    public static string MeasureEmptyFilter => Get("MeasureEmptyFilter");
    public static string MeasureAllApps => Get("MeasureAllApps");
    public static string MeasureDeleteOne => Get("MeasureDeleteOne");
    /// <summary>
    /// MeasureDeleteOne is plain and MeasureDeleteMany fills the count into {0}; the caller picks
    /// which one to use.
    /// </summary>
    public static string MeasureDeleteMany(object arg0) => Format("MeasureDeleteMany", arg0);
    public static string MeasureDeleteWarning => Get("MeasureDeleteWarning");
    public static string MeasureSpan(object arg0, object arg1) => Format("MeasureSpan", arg0, arg1);
    public static string MeasureClaudeBeside(object arg0) => Format("MeasureClaudeBeside", arg0);
    public static string MeasureManual(object arg0) => Format("MeasureManual", arg0);
    public static string MeasureInternal(object arg0) => Format("MeasureInternal", arg0);
    /// <summary>
    /// These texts each wrap one value into {0}, placed into a sentence by the translated row.
    /// </summary>
    public static string MeasureAssumed(object arg0) => Format("MeasureAssumed", arg0);
    public static string MeasureNotLicensed => Get("MeasureNotLicensed");
    public static string MeasurePaused => Get("MeasurePaused");
    public static string MeasureNoProject => Get("MeasureNoProject");
    public static string MeasureNotCountingFront => Get("MeasureNotCountingFront");
    public static string MeasureNotCounting => Get("MeasureNotCounting");
    /// <summary>
    /// MeasureForeground and MeasureIdle fill one value each; a time value is formatted by
    /// CurrentCulture.
    /// </summary>
    public static string MeasureForeground(object arg0) => Format("MeasureForeground", arg0);
    public static string MeasureIdle(object arg0) => Format("MeasureIdle", arg0);
    public static string MeasureTitlesOff => Get("MeasureTitlesOff");
    /// <summary>
    /// Settings tab titles and section labels.
    /// </summary>
    public static string SettingsTabProjects => Get("SettingsTabProjects");
    public static string SettingsTabRules => Get("SettingsTabRules");
    public static string SettingsTabExport => Get("SettingsTabExport");
    public static string SettingsWhereProjects => Get("SettingsWhereProjects");
    public static string SettingsFolders => Get("SettingsFolders");
    public static string SettingsCsv => Get("SettingsCsv");
    public static string SettingsPathTip => Get("SettingsPathTip");
    public static string SettingsDepthLabel => Get("SettingsDepthLabel");
    /// <summary>
    /// The three depth choices are separate keys, not one row with a number filled in, so each can
    /// be worded freely per language.
    /// </summary>
    public static string SettingsDepth1 => Get("SettingsDepth1");
    public static string SettingsDepth2 => Get("SettingsDepth2");
    public static string SettingsDepth3 => Get("SettingsDepth3");
    public static string SettingsCsvHint => Get("SettingsCsvHint");
    public static string SettingsNumbersHeading => Get("SettingsNumbersHeading");
    public static string SettingsNumbersHint => Get("SettingsNumbersHint");
    public static string SettingsWhereSearch => Get("SettingsWhereSearch");
    public static string SettingsInTitle => Get("SettingsInTitle");
    public static string SettingsInPaths => Get("SettingsInPaths");
    public static string SettingsInPathsMac => Get("SettingsInPathsMac");
    public static string SettingsInMail => Get("SettingsInMail");
    public static string SettingsMacAccessHint => Get("SettingsMacAccessHint");
    public static string SettingsInternalHeading => Get("SettingsInternalHeading");
    public static string SettingsInternalHint => Get("SettingsInternalHint");
    public static string SettingsInternalNumberTip => Get("SettingsInternalNumberTip");
    public static string SettingsInternalNameTip => Get("SettingsInternalNameTip");
    public static string SettingsSuggestDescription => Get("SettingsSuggestDescription");
    public static string SettingsSuggestDescriptionMac => Get("SettingsSuggestDescriptionMac");
    public static string SettingsDescriptionHint => Get("SettingsDescriptionHint");
    public static string SettingsClaudeCheck => Get("SettingsClaudeCheck");
    public static string SettingsClaudeHint => Get("SettingsClaudeHint");
    public static string SettingsClaudeActivityTip => Get("SettingsClaudeActivityTip");
    public static string SettingsTest => Get("SettingsTest");
    public static string SettingsTestIntro => Get("SettingsTestIntro");
    public static string SettingsTestNoExamples => Get("SettingsTestNoExamples");
    public static string SettingsTestNoSource => Get("SettingsTestNoSource");
    public static string SettingsTestNoneFound => Get("SettingsTestNoneFound");
    /// <summary>
    /// The test outcomes that report a finding fill one value into {0}; the outcomes without a
    /// finding are plain rows.
    /// </summary>
    public static string SettingsTestFoundNoMatch(object arg0) => Format("SettingsTestFoundNoMatch", arg0);
    public static string SettingsTestFound(object arg0) => Format("SettingsTestFound", arg0);
    public static string SettingsTestUnreadable(object arg0) => Format("SettingsTestUnreadable", arg0);
    public static string SettingsRounding => Get("SettingsRounding");
    /// <summary>
    /// The rounding choices are separate rows. The step each one stands for is not stored here,
    /// only its label.
    /// </summary>
    public static string SettingsRound6 => Get("SettingsRound6");
    public static string SettingsRound15 => Get("SettingsRound15");
    public static string SettingsActivityPerProgram => Get("SettingsActivityPerProgram");
    public static string SettingsActivityHint => Get("SettingsActivityHint");
    public static string SettingsDefault => Get("SettingsDefault");
    public static string SettingsAddUsedApps => Get("SettingsAddUsedApps");
    public static string SettingsAddUsedAppsHint => Get("SettingsAddUsedAppsHint");
    public static string SettingsAddUsedAppsTip => Get("SettingsAddUsedAppsTip");
    public static string SettingsAddRule => Get("SettingsAddRule");
    public static string SettingsRemoveRule => Get("SettingsRemoveRule");
    public static string SettingsAddColumn => Get("SettingsAddColumn");
    public static string SettingsRemoveColumn => Get("SettingsRemoveColumn");
    public static string SettingsRulesHeading => Get("SettingsRulesHeading");
    public static string SettingsRulesHint => Get("SettingsRulesHint");
    public static string SettingsSurcharge => Get("SettingsSurcharge");
    public static string SettingsSurchargeHint => Get("SettingsSurchargeHint");
    public static string SettingsDayCap => Get("SettingsDayCap");
    public static string SettingsDayCapHint => Get("SettingsDayCapHint");
    public static string SettingsMinEntry => Get("SettingsMinEntry");
    public static string SettingsMinEntryHint => Get("SettingsMinEntryHint");
    public static string SettingsDailyHeading => Get("SettingsDailyHeading");
    public static string SettingsDailyHint => Get("SettingsDailyHint");
    public static string SettingsMinutes => Get("SettingsMinutes");
    public static string SettingsWeekdays => Get("SettingsWeekdays");
    public static string SettingsTimesHeading => Get("SettingsTimesHeading");
    public static string SettingsTimesHint => Get("SettingsTimesHint");
    public static string SettingsDayStartsAt => Get("SettingsDayStartsAt");
    public static string SettingsStartTip => Get("SettingsStartTip");
    public static string SettingsBreakFrom => Get("SettingsBreakFrom");
    public static string SettingsBreakTip => Get("SettingsBreakTip");
    public static string SettingsBreakOf => Get("SettingsBreakOf");
    public static string SettingsMinutesLower => Get("SettingsMinutesLower");
    public static string SettingsExportHeading => Get("SettingsExportHeading");
    public static string SettingsExportHint => Get("SettingsExportHint");
    public static string SettingsEmployee => Get("SettingsEmployee");
    public static string SettingsEmployeeTip => Get("SettingsEmployeeTip");
    public static string SettingsSeparator => Get("SettingsSeparator");
    /// <summary>
    /// Only the visible names of the separator and decimal choices live here; the characters
    /// actually used are not part of these rows.
    /// </summary>
    public static string SettingsSepSemicolon => Get("SettingsSepSemicolon");
    public static string SettingsSepComma => Get("SettingsSepComma");
    public static string SettingsSepTab => Get("SettingsSepTab");
    public static string SettingsDecimal => Get("SettingsDecimal");
    public static string SettingsDecComma => Get("SettingsDecComma");
    public static string SettingsDecPoint => Get("SettingsDecPoint");
    public static string SettingsDate => Get("SettingsDate");
    public static string SettingsHeaderRow => Get("SettingsHeaderRow");
    public static string SettingsColumnsHint => Get("SettingsColumnsHint");
    public static string SettingsManagedNote => Get("SettingsManagedNote");
    public static string SettingsPickListTitle => Get("SettingsPickListTitle");
    public static string SettingsListFile => Get("SettingsListFile");
    public static string SettingsAllFiles => Get("SettingsAllFiles");
    public static string SettingsPickFolderTitle => Get("SettingsPickFolderTitle");
    /// <summary>
    /// Field names, each a plain lookup.
    /// </summary>
    public static string FieldProjectNumber => Get("FieldProjectNumber");
    public static string FieldProjectName => Get("FieldProjectName");
    public static string FieldHours => Get("FieldHours");
    public static string FieldMinutes => Get("FieldMinutes");
    public static string FieldDuration => Get("FieldDuration");
    /// <summary>
    /// Enrollment dialog labels.
    /// </summary>
    public static string EnrollTitle => Get("EnrollTitle");
    public static string EnrollHeading => Get("EnrollHeading");
    public static string EnrollHint => Get("EnrollHint");
    public static string EnrollAddress => Get("EnrollAddress");
    public static string EnrollCode => Get("EnrollCode");
    public static string EnrollButton => Get("EnrollButton");
    public static string EnrollBusy => Get("EnrollBusy");
    public static string EnrollDone => Get("EnrollDone");
    /// <summary>
    /// Outcome messages. Each one is its own key, and the caller maps a result to one of them.
    /// </summary>
    public static string EnrollUnknownCode => Get("EnrollUnknownCode");
    public static string EnrollTooMany => Get("EnrollTooMany");
    public static string EnrollNoSeats => Get("EnrollNoSeats");
    public static string EnrollCommandDone => Get("EnrollCommandDone");
    public static string EnrollStillRunning => Get("EnrollStillRunning");
    public static string EnrollUnreachable => Get("EnrollUnreachable");
    public static string EnrollFailed => Get("EnrollFailed");
    /// <summary>
    /// PickOne is plain and PickMany fills a count into {0}.
    /// </summary>
    public static string PickTitle => Get("PickTitle");
    public static string PickAuto => Get("PickAuto");
    public static string PickOne => Get("PickOne");
    public static string PickMany(object arg0) => Format("PickMany", arg0);
    public static string PickHint => Get("PickHint");
    public static string PickAssign => Get("PickAssign");
    /// <summary>
    /// Support dialog texts.
    /// </summary>
    public static string SupportTitle => Get("SupportTitle");
    public static string SupportHeading => Get("SupportHeading");
    public static string SupportIntro => Get("SupportIntro");
    public static string SupportBullet1 => Get("SupportBullet1");
    public static string SupportBullet2 => Get("SupportBullet2");
    public static string SupportNotShared => Get("SupportNotShared");
    public static string SupportReadCode => Get("SupportReadCode");
    public static string SupportShare => Get("SupportShare");
    /// <summary>
    /// SupportExpiry fills one value; a date or time passed here is written out by CurrentCulture.
    /// </summary>
    public static string SupportExpiry(object arg0) => Format("SupportExpiry", arg0);
    public static string SupportScreenHeading => Get("SupportScreenHeading");
    public static string SupportScreenText => Get("SupportScreenText");
    public static string SupportScreenHint => Get("SupportScreenHint");
    public static string SupportOpenQuickAssist => Get("SupportOpenQuickAssist");
    public static string SupportQuickAssistFailed => Get("SupportQuickAssistFailed");
    public static string SupportQuickAssistOpened => Get("SupportQuickAssistOpened");
    /// <summary>
    /// Texts with a Mac suffix are separate rows; the choice of platform is made by the caller.
    /// </summary>
    public static string SupportScreenTextMac => Get("SupportScreenTextMac");
    public static string SupportScreenHintMac => Get("SupportScreenHintMac");
    public static string SupportImSharing => Get("SupportImSharing");
    public static string SupportReported => Get("SupportReported");
    public static string SupportReportFailed => Get("SupportReportFailed");
    /// <summary>
    /// Portal texts. PortalTitleTenant fills one value, and the rest are plain.
    /// </summary>
    public static string PortalTitle => Get("PortalTitle");
    public static string PortalTitleTenant(object arg0) => Format("PortalTitleTenant", arg0);
    public static string PortalNoWebView => Get("PortalNoWebView");
    public static string PortalCannotShow => Get("PortalCannotShow");
    public static string PortalNotEnrolled => Get("PortalNotEnrolled");
    public static string PortalNotAdmin => Get("PortalNotAdmin");
    public static string PortalRevoked => Get("PortalRevoked");
    public static string PortalUnknown => Get("PortalUnknown");
    /// <summary>
    /// More rows returned raw, without string.Format, like the ones near the top of the class.
    /// </summary>
    public static string FormatMonthYear => Get("FormatMonthYear");
    public static string FormatWeekdayShort => Get("FormatWeekdayShort");
    public static string FormatWeekdayDayMonthLong => Get("FormatWeekdayDayMonthLong");
    public static string DayWeekStrip => Get("DayWeekStrip");
    public static string DayApproveWeek => Get("DayApproveWeek");
    public static string DayTileUnassigned => Get("DayTileUnassigned");
    /// <summary>
    /// DayTileMeasured takes two values; DayTileMeasuredNone is the plain row for the case with
    /// none.
    /// </summary>
    public static string DayTileMeasured(object arg0, object arg1) => Format("DayTileMeasured", arg0, arg1);
    public static string DayTileMeasuredNone => Get("DayTileMeasuredNone");
    public static string DayTimelineHint => Get("DayTimelineHint");
    /// <summary>
    /// DayGapsTitle fills one value into {0}.
    /// </summary>
    public static string DayGapsTitle(object arg0) => Format("DayGapsTitle", arg0);
    public static string DayGapsNote => Get("DayGapsNote");
    public static string DayGapInternal => Get("DayGapInternal");
    public static string DayGapSkip => Get("DayGapSkip");
    public static string DayGapOther => Get("DayGapOther");
    public static string DayGapSuggestTip => Get("DayGapSuggestTip");
    public static string DayGapSkipTip => Get("DayGapSkipTip");
    public static string DayRowsTitle => Get("DayRowsTitle");
    public static string DayRowsOne => Get("DayRowsOne");
    /// <summary>
    /// DayRowsOne is plain and DayRowsMany fills a count; the caller chooses between them.
    /// </summary>
    public static string DayRowsMany(object arg0) => Format("DayRowsMany", arg0);
    public static string DaySearchPlaceholder => Get("DaySearchPlaceholder");
    public static string DayColDescription => Get("DayColDescription");
    /// <summary>
    /// DaySource texts come in pairs. The longer form takes two values, and the App form takes one,
    /// for when only a program name is available.
    /// </summary>
    public static string DaySourceFound(object arg0, object arg1) => Format("DaySourceFound", arg0, arg1);
    public static string DaySourceFoundApp(object arg0) => Format("DaySourceFoundApp", arg0);
    public static string DaySourceManual(object arg0, object arg1) => Format("DaySourceManual", arg0, arg1);
    public static string DaySourceManualApp(object arg0) => Format("DaySourceManualApp", arg0);
    public static string DaySourceInternal(object arg0, object arg1) => Format("DaySourceInternal", arg0, arg1);
    public static string DaySourceInternalApp(object arg0) => Format("DaySourceInternalApp", arg0);
    public static string DaySourceMore(object arg0) => Format("DaySourceMore", arg0);
    public static string DaySourceDevelopment(object arg0, object arg1) => Format("DaySourceDevelopment", arg0, arg1);
    public static string DaySourceDevelopmentApp(object arg0) => Format("DaySourceDevelopmentApp", arg0);
    public static string DescriptionTestedWith(object arg0) => Format("DescriptionTestedWith", arg0);
    public static string DayHighlightTip => Get("DayHighlightTip");
    public static string DayExtraWorkLong => Get("DayExtraWorkLong");
    public static string DayPrivacyOne => Get("DayPrivacyOne");
    /// <summary>
    /// DayPrivacyOne is plain and DayPrivacyMany fills a count into {0}.
    /// </summary>
    public static string DayPrivacyMany(object arg0) => Format("DayPrivacyMany", arg0);
    /// <summary>
    /// Approval texts with one value, or two for DayApprovedOnAt. Dates and numbers are formatted
    /// by CurrentCulture.
    /// </summary>
    public static string DayApproveHours(object arg0) => Format("DayApproveHours", arg0);
    public static string DayApprovedAt(object arg0) => Format("DayApprovedAt", arg0);
    public static string DayApprovedOnAt(object arg0, object arg1) => Format("DayApprovedOnAt", arg0, arg1);
    public static string DayApprovedHours(object arg0) => Format("DayApprovedHours", arg0);
    public static string DayNextOpen(object arg0) => Format("DayNextOpen", arg0);
    /// <summary>
    /// Period view texts. PeriodNotBooked fills one value, and the ApproveHours rows fill one or
    /// two.
    /// </summary>
    public static string PeriodBackToDay => Get("PeriodBackToDay");
    public static string PeriodTileWaiting => Get("PeriodTileWaiting");
    public static string PeriodTileTotal => Get("PeriodTileTotal");
    public static string PeriodColSplit => Get("PeriodColSplit");
    public static string PeriodNotBooked(object arg0) => Format("PeriodNotBooked", arg0);
    public static string PeriodApproveOneHours(object arg0) => Format("PeriodApproveOneHours", arg0);
    public static string PeriodApproveManyHours(object arg0, object arg1) => Format("PeriodApproveManyHours", arg0, arg1);
    public static string PeriodPickDays => Get("PeriodPickDays");
    public static string PeriodWarning => Get("PeriodWarning");
    /// <summary>
    /// PeriodWarningLoose fills {0}; PeriodWarning is the plain form.
    /// </summary>
    public static string PeriodWarningLoose(object arg0) => Format("PeriodWarningLoose", arg0);
    /// <summary>
    /// Tray texts. TrayNowSince and TrayPausedUntil each fill one value.
    /// </summary>
    public static string TrayMeasuring => Get("TrayMeasuring");
    public static string TrayNotMeasuring => Get("TrayNotMeasuring");
    public static string TrayNowSince(object arg0) => Format("TrayNowSince", arg0);
    public static string TrayIdle => Get("TrayIdle");
    public static string TrayPausedUntil(object arg0) => Format("TrayPausedUntil", arg0);
    public static string TrayPausedTomorrow => Get("TrayPausedTomorrow");
    public static string TrayPausedNote => Get("TrayPausedNote");
    public static string TrayPausedTomorrowNote => Get("TrayPausedTomorrowNote");
    public static string TrayToday(object arg0) => Format("TrayToday", arg0);
    public static string TrayProjectsOne => Get("TrayProjectsOne");
    /// <summary>
    /// TrayProjectsOne is plain and TrayProjectsMany fills a count; the same split holds for the
    /// waiting texts below.
    /// </summary>
    public static string TrayProjectsMany(object arg0) => Format("TrayProjectsMany", arg0);
    public static string TrayStillUnassigned(object arg0) => Format("TrayStillUnassigned", arg0);
    /// <summary>
    /// Labels for the pause choices. The durations themselves are not stored here.
    /// </summary>
    public static string PauseMinutes15 => Get("PauseMinutes15");
    public static string PauseHour => Get("PauseHour");
    public static string PauseTomorrow => Get("PauseTomorrow");
    public static string TrayResume => Get("TrayResume");
    public static string TrayWaitingOne => Get("TrayWaitingOne");
    public static string TrayWaitingMany(object arg0) => Format("TrayWaitingMany", arg0);
    /// <summary>
    /// TrayWaitingRange fills {0} and {1}, for example the first and last date of a range.
    /// </summary>
    public static string TrayWaitingRange(object arg0, object arg1) => Format("TrayWaitingRange", arg0, arg1);
    public static string TrayOpenDay => Get("TrayOpenDay");
    public static string TrayPortal => Get("TrayPortal");
    public static string TrayHelp => Get("TrayHelp");
    public static string TrayMore => Get("TrayMore");
    public static string TrayMoreTip => Get("TrayMoreTip");
    public static string TrayPauseSection => Get("TrayPauseSection");
    /// <summary>
    /// MenuNow fills one value and StatusPausedUntil fills two.
    /// </summary>
    public static string MenuNow(object arg0) => Format("MenuNow", arg0);
    public static string StatusPausedUntil(object arg0, object arg1) => Format("StatusPausedUntil", arg0, arg1);
    /// <summary>
    /// Texts for an empty day, plain rows chosen by the caller.
    /// </summary>
    public static string DayEmptyAllOpen => Get("DayEmptyAllOpen");
    public static string DayEmptyNothingBooked => Get("DayEmptyNothingBooked");
    public static string DaySelectAll => Get("DaySelectAll");
    public static string DaySelectAllTip => Get("DaySelectAllTip");
    public static string DaySelectRow => Get("DaySelectRow");
    public static string DaySelectRowTip => Get("DaySelectRowTip");
    public static string DaySelectedOne => Get("DaySelectedOne");
    /// <summary>
    /// DaySelectedMany and DaySelectedWithoutProject each fill a count into {0}; DaySelectedOne is
    /// the plain form.
    /// </summary>
    public static string DaySelectedMany(object arg0) => Format("DaySelectedMany", arg0);
    public static string DaySelectedWithoutProject(object arg0) => Format("DaySelectedWithoutProject", arg0);
    public static string DayBulkActivityName => Get("DayBulkActivityName");
    public static string DayBulkApply => Get("DayBulkApply");
    public static string DayBulkApplyTip => Get("DayBulkApplyTip");
    public static string DayClearSelection => Get("DayClearSelection");
    /// <summary>
    /// DayBulkDoneOne takes one value and DayBulkDoneMany two.
    /// </summary>
    public static string DayBulkDoneOne(object arg0) => Format("DayBulkDoneOne", arg0);
    public static string DayBulkDoneMany(object arg0, object arg1) => Format("DayBulkDoneMany", arg0, arg1);
    /// <summary>
    /// Labels for the development settings tab, all plain.
    /// </summary>
    public static string SettingsTabDevelopment => Get("SettingsTabDevelopment");
    public static string SettingsDevHeading => Get("SettingsDevHeading");
    public static string SettingsDevHint => Get("SettingsDevHint");
    public static string SettingsDevName => Get("SettingsDevName");
    public static string SettingsDevProject => Get("SettingsDevProject");
    public static string SettingsDevFolders => Get("SettingsDevFolders");
    public static string SettingsDevAddFolder => Get("SettingsDevAddFolder");
    public static string SettingsDevTitleWords => Get("SettingsDevTitleWords");
    public static string SettingsDevApps => Get("SettingsDevApps");
    public static string SettingsDevTestProjects => Get("SettingsDevTestProjects");
    public static string SettingsDevListHint => Get("SettingsDevListHint");
    public static string SettingsDevShowTested => Get("SettingsDevShowTested");
    public static string SettingsDevEmpty => Get("SettingsDevEmpty");
    public static string DayDevThis => Get("DayDevThis");
    /// <summary>
    /// DayDevBack fills one value into {0}.
    /// </summary>
    public static string DayDevBack(object arg0) => Format("DayDevBack", arg0);
    public static string DayPossibleTest => Get("DayPossibleTest");
    public static string DayPossibleTestTip(object arg0) => Format("DayPossibleTestTip", arg0);
    /// <summary>
    /// DayDevRemember fills {0} and {1}; DayDevRememberYes and DayDevRememberNo are the plain
    /// answers.
    /// </summary>
    public static string DayDevRemember(object arg0, object arg1) => Format("DayDevRemember", arg0, arg1);
    public static string DayDevProgram(object arg0) => Format("DayDevProgram", arg0);
    public static string DayDevRememberYes => Get("DayDevRememberYes");
    public static string DayDevRememberNo => Get("DayDevRememberNo");
    public static string DayDevRemembered(object arg0) => Format("DayDevRemembered", arg0);
    public static string DayDevNoRules => Get("DayDevNoRules");
    public static string StatusNotEnrolled => Get("StatusNotEnrolled");
    /// <summary>
    /// Validation messages for rejected input, plain rows.
    /// </summary>
    public static string DayDurationInvalid => Get("DayDurationInvalid");
    public static string SettingsInvalidWhole => Get("SettingsInvalidWhole");
    public static string SettingsInvalidHours => Get("SettingsInvalidHours");
    public static string SettingsInvalidTime => Get("SettingsInvalidTime");
    /// <summary>
    /// StatusOffline fills one value; SupportLicenseInvalid and the rows after it are mostly plain.
    /// </summary>
    public static string StatusOffline(object arg0) => Format("StatusOffline", arg0);
    public static string SupportLicenseInvalid => Get("SupportLicenseInvalid");
    public static string DayGapsNoteInternal => Get("DayGapsNoteInternal");
    /// <summary>
    /// PausedTomorrowAt fills one value into {0}.
    /// </summary>
    public static string PausedTomorrowAt(object arg0) => Format("PausedTomorrowAt", arg0);
    public static string PeriodOldDraftsOne => Get("PeriodOldDraftsOne");
    public static string PeriodOldDraftsMany(object arg0) => Format("PeriodOldDraftsMany", arg0);
    /// <summary>
    /// DayWbso fills one value, DayWbsoDoubt two, and DayWbsoYes and DayWbsoNo are plain.
    /// </summary>
    public static string DayWbso(object arg0) => Format("DayWbso", arg0);
    public static string DayWbsoDoubt(object arg0, object arg1) => Format("DayWbsoDoubt", arg0, arg1);
    public static string DayWbsoYes => Get("DayWbsoYes");
    public static string DayWbsoNo => Get("DayWbsoNo");
    public static string DayWbsoTip(object arg0) => Format("DayWbsoTip", arg0);
    /// <summary>
    /// WbsoLateOne is plain and WbsoLateMany fills a count. WbsoSoonOne fills one value and
    /// WbsoSoonMany two.
    /// </summary>
    public static string WbsoTitle => Get("WbsoTitle");
    public static string WbsoLateOne => Get("WbsoLateOne");
    public static string WbsoLateMany(object arg0) => Format("WbsoLateMany", arg0);
    public static string WbsoSoonOne(object arg0) => Format("WbsoSoonOne", arg0);
    public static string WbsoSoonMany(object arg0, object arg1) => Format("WbsoSoonMany", arg0, arg1);
    public static string WbsoStripLate => Get("WbsoStripLate");
    public static string DayWbsoDeadline(object arg0) => Format("DayWbsoDeadline", arg0);
    /// <summary>
    /// DaySourceLearned takes two values and MeasureLearned takes one.
    /// </summary>
    public static string DaySourceLearned(object arg0, object arg1) => Format("DaySourceLearned", arg0, arg1);
    public static string MeasureLearned(object arg0) => Format("MeasureLearned", arg0);
    public static string SettingsLearnFromChoices => Get("SettingsLearnFromChoices");
    public static string SettingsUseBrowser => Get("SettingsUseBrowser");
    public static string SettingsUseBrowserNote => Get("SettingsUseBrowserNote");
    /// <summary>
    /// Meeting texts. DayMeetingsTitle fills one value into {0}.
    /// </summary>
    public static string MeetingPrivate => Get("MeetingPrivate");
    public static string DayMeetingsTitle(object arg0) => Format("DayMeetingsTitle", arg0);
    public static string DayMeetingsNote => Get("DayMeetingsNote");
    public static string DayMeetingAccept => Get("DayMeetingAccept");
    public static string DayMeetingAcceptTip => Get("DayMeetingAcceptTip");
    public static string DayMeetingSkip => Get("DayMeetingSkip");
    public static string DayMeetingSkipTip => Get("DayMeetingSkipTip");
    public static string DayMeetingAway => Get("DayMeetingAway");
    public static string SettingsUseCalendar => Get("SettingsUseCalendar");
    public static string SettingsUseCalendarNote => Get("SettingsUseCalendarNote");
    /// <summary>
    /// Sign-in outcome messages. Each result has its own key, chosen by the caller.
    /// </summary>
    public static string CalendarSignInDone => Get("CalendarSignInDone");
    public static string CalendarSignInRefused => Get("CalendarSignInRefused");
    public static string CalendarSignInIgnored => Get("CalendarSignInIgnored");
    public static string CalendarSignInExpired => Get("CalendarSignInExpired");
    public static string CalendarSignInTimeout => Get("CalendarSignInTimeout");
    public static string CalendarSignInFailed => Get("CalendarSignInFailed");
    /// <summary>
    /// SettingsCalendarLink and SettingsCalendarLinked each fill one value into {0}.
    /// </summary>
    public static string SettingsCalendarLink(object arg0) => Format("SettingsCalendarLink", arg0);
    public static string SettingsCalendarLinked(object arg0) => Format("SettingsCalendarLinked", arg0);
    public static string SettingsCalendarUnlink => Get("SettingsCalendarUnlink");
    public static string SettingsCalendarWaiting => Get("SettingsCalendarWaiting");
    /// <summary>
    /// Mail suggestion texts. MailSuggestionFrom fills two values, and MailSuggestionTitle and
    /// MailSuggestionDone fill one each.
    /// </summary>
    public static string MailSuggestionTitle(object arg0) => Format("MailSuggestionTitle", arg0);
    public static string MailSuggestionFrom(object arg0, object arg1) => Format("MailSuggestionFrom", arg0, arg1);
    public static string MailSuggestionDescription => Get("MailSuggestionDescription");
    public static string MailSuggestionFromDay => Get("MailSuggestionFromDay");
    public static string MailSuggestionProject => Get("MailSuggestionProject");
    public static string MailSuggestionAccept => Get("MailSuggestionAccept");
    public static string MailSuggestionPropose => Get("MailSuggestionPropose");
    public static string MailSuggestionFixedPrice => Get("MailSuggestionFixedPrice");
    public static string MailSuggestionLater => Get("MailSuggestionLater");
    public static string MailSuggestionNote => Get("MailSuggestionNote");
    public static string MailSuggestionEmpty => Get("MailSuggestionEmpty");
    public static string MailSuggestionDone(object arg0) => Format("MailSuggestionDone", arg0);
    public static string MailSuggestionProposed => Get("MailSuggestionProposed");
    /// <summary>
    /// MailNoticeText and MailNoticeMore each fill one value.
    /// </summary>
    public static string MailNoticeTitle => Get("MailNoticeTitle");
    public static string MailNoticeText(object arg0) => Format("MailNoticeText", arg0);
    public static string MailNoticeMore(object arg0) => Format("MailNoticeMore", arg0);
    public static string SettingsExtraWorkMail => Get("SettingsExtraWorkMail");
    /// <summary>
    /// Labels for the mail source form, all plain.
    /// </summary>
    public static string MailSourceIntro => Get("MailSourceIntro");
    public static string MailSourceOutlook => Get("MailSourceOutlook");
    public static string MailSourceOutlookName => Get("MailSourceOutlookName");
    public static string MailSourceImap => Get("MailSourceImap");
    public static string MailSourceAddress => Get("MailSourceAddress");
    public static string MailSourceServer => Get("MailSourceServer");
    public static string MailSourcePort => Get("MailSourcePort");
    public static string MailSourceUser => Get("MailSourceUser");
    public static string MailSourcePassword => Get("MailSourcePassword");
    public static string MailSourcePasswordNote => Get("MailSourcePasswordNote");
    public static string MailSourceAppPassword => Get("MailSourceAppPassword");
    public static string MailSourceMicrosoft => Get("MailSourceMicrosoft");
    public static string MailSourceTest => Get("MailSourceTest");
    public static string MailSourceTesting => Get("MailSourceTesting");
    /// <summary>
    /// MailSourceTestOk fills one value into {0}.
    /// </summary>
    public static string MailSourceTestOk(object arg0) => Format("MailSourceTestOk", arg0);
    public static string MailSourceMissing => Get("MailSourceMissing");
    public static string MailSourceOn => Get("MailSourceOn");
    public static string MailSourceOff => Get("MailSourceOff");
    /// <summary>
    /// Connection error texts. ImapErrorOther fills one value, for a detail that matches none of
    /// the fixed rows.
    /// </summary>
    public static string ImapErrorLogin => Get("ImapErrorLogin");
    public static string ImapErrorSecure => Get("ImapErrorSecure");
    public static string ImapErrorServer => Get("ImapErrorServer");
    public static string ImapErrorOther(object arg0) => Format("ImapErrorOther", arg0);
    public static string SettingsExtraWorkMailButton => Get("SettingsExtraWorkMailButton");
    /// <summary>
    /// SettingsExtraWorkMailOn fills one value into {0}; the Off form is plain.
    /// </summary>
    public static string SettingsExtraWorkMailOn(object arg0) => Format("SettingsExtraWorkMailOn", arg0);
    public static string SettingsExtraWorkMailOff => Get("SettingsExtraWorkMailOff");
}
