/*
 * Maps scan source labels to a certainty rank, and serves the scan's interface text from embedded
 * resources. ScanSources holds the fixed source strings that candidates carry, and Rank orders
 * them so that a lower number means a surer source. ScanText looks up each key in the current UI
 * culture on every access and falls back to the key itself. Its Format variants insert arguments
 * under the current culture. Keys lists one culture's own resource keys, sorted ordinally.
 */
using System.Globalization;
using System.Resources;
namespace Agent.Core.DossierScan;

/// <summary>
/// De bron van een kandidaat, als tekst.
/// </summary>
public static class ScanSources
{
    /// <summary>Een map op een lokale schijf.</summary>
    public const string Folder = "map";
    /// <summary>Een map op het netwerk.</summary>
    public const string NetworkFolder = "netwerkmap";

    /// <summary>
    /// In Rank, the four cloud-sync sources share rank 1 with local and network folders, below only
    /// List at 0.
    /// </summary>
    public const string OneDrive = "OneDrive";
    public const string SharePoint = "SharePoint";
    public const string Dropbox = "Dropbox";
    public const string GoogleDrive = "Google Drive";

    /// <summary>
    /// Rank gives Dms 2 and Outlook 3; Recent is not named there, so it falls to the default of 4
    /// like any unrecognised string.
    /// </summary>
    public const string Outlook = "Outlook";
    public const string Dms = "DMS";
    public const string Recent = "recent bestand";

    /// <summary>Een lijst met dossiernummers.</summary>
    public const string List = "lijst";

    /// <summary>De rang van een bron: hoe lager, hoe zekerder.</summary>
    public static int Rank(string source) => source switch
    {
        List => 0,
        Folder or NetworkFolder or SharePoint or OneDrive or Dropbox or GoogleDrive => 1,
        Dms => 2,
        Outlook => 3,
        _ => 4,
    };
}

/// <summary>
/// De teksten van de scan, uit de resources van de huidige cultuur.
/// </summary>
public static class ScanText
{
    /// <summary>
    /// The base name and assembly must match the embedded resource. Keys asks this manager with
    /// tryParents set to false, so a culture without its own resource set throws
    /// MissingManifestResourceException instead of using the neutral set.
    /// </summary>
    private static readonly ResourceManager Resources =
        new ResourceManager("Agent.Core.DossierScan.ScanText", typeof(ScanText).Assembly);

    /// <summary>
    /// A missing entry returns the key itself, so Get("Title") with no resource yields "Title"
    /// rather than null.
    /// </summary>
    public static string Get(string key) => Resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    /// <summary>
    /// The text comes from CurrentUICulture, but numbers and dates in args are formatted with
    /// CurrentCulture, and the two can differ. When the key fallback applies, the returned key has
    /// no placeholders, so the args are dropped.
    /// </summary>
    public static string Format(string key, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, Get(key), args);

    /// <summary>De sleutels in de resources van <paramref name="culture"/>, gesorteerd.</summary>
    public static IReadOnlyList<string> Keys(CultureInfo culture)
        => [.. (Resources.GetResourceSet(culture, true, false) ?? throw new MissingManifestResourceException(culture.Name))
            .Cast<System.Collections.DictionaryEntry>().Select(e => (string)e.Key).Order(StringComparer.Ordinal)];

    /// <summary>
    /// Each property reads the resource on every access instead of caching it, so a change to
    /// CurrentUICulture affects the next read.
    /// </summary>
    public static string Title => Get("Title");
    public static string StartHeading => Get("StartHeading");
    public static string StartIntro => Get("StartIntro");
    public static string StartSent => Get("StartSent");
    public static string Consent => Get("Consent");
    public static string CodeLabel => Get("CodeLabel");
    public static string More => Get("More");
    public static string ServiceLabel => Get("ServiceLabel");
    public static string Next => Get("Next");
    public static string Back => Get("Back");
    public static string NoConnection(object arg0) => Format("NoConnection", arg0);
    public static string CodeFor(object arg0) => Format("CodeFor", arg0);

    public static string Checking => Get("Checking");
    public static string CodeUnknown => Get("CodeUnknown");

    public static string SourcesHeading => Get("SourcesHeading");
    public static string SourcesIntro => Get("SourcesIntro");
    /// <summary>
    /// What arg0 and arg1 stand for is set only by the {0} and {1} placeholders in each resource
    /// text.
    /// </summary>
    public static string DriveLocal(object arg0, object arg1) => Format("DriveLocal", arg0, arg1);
    public static string DriveNetwork(object arg0, object arg1) => Format("DriveNetwork", arg0, arg1);
    public static string CloudFolder(object arg0, object arg1) => Format("CloudFolder", arg0, arg1);
    public static string OutlookRunning => Get("OutlookRunning");
    public static string OutlookNotRunning => Get("OutlookNotRunning");
    public static string DmsFound(object arg0, object arg1) => Format("DmsFound", arg0, arg1);
    public static string DmsNone => Get("DmsNone");
    /// <summary>
    /// This resource text is separate from the ScanSources.Recent constant; changing one does not
    /// change the other.
    /// </summary>
    public static string Recent => Get("Recent");
    public static string AddFolder => Get("AddFolder");
    public static string AddFolderHint => Get("AddFolderHint");
    public static string AddList => Get("AddList");

    public static string Search => Get("Search");
    public static string SearchAgain => Get("SearchAgain");
    public static string Stop => Get("Stop");
    /// <summary>
    /// The three arguments fill the placeholders {0}, {1} and {2} in order; a resource text that
    /// uses a higher index makes string.Format throw FormatException.
    /// </summary>
    public static string Progress(object arg0, object arg1, object arg2) => Format("Progress", arg0, arg1, arg2);
    public static string Stopped => Get("Stopped");

    public static string ListsHeading => Get("ListsHeading");
    public static string ListsIntro => Get("ListsIntro");

    public static string PatternHeading => Get("PatternHeading");
    public static string PatternFromCompany(object arg0) => Format("PatternFromCompany", arg0);
    public static string PatternChoose => Get("PatternChoose");
    public static string PatternShape(object arg0, object arg1, object arg2) => Format("PatternShape", arg0, arg1, arg2);
    public static string PatternNone => Get("PatternNone");
    public static string PatternOwn => Get("PatternOwn");

    public static string ResultHeading(object arg0) => Format("ResultHeading", arg0);
    public static string ResultIntro => Get("ResultIntro");
    public static string ColNumber => Get("ColNumber");
    public static string ColName => Get("ColName");
    public static string ColSource => Get("ColSource");
    public static string ColFoundIn => Get("ColFoundIn");
    public static string Filter => Get("Filter");
    public static string SelectedCount(object arg0, object arg1) => Format("SelectedCount", arg0, arg1);

    public static string Send => Get("Send");
    public static string SaveFile => Get("SaveFile");
    public static string Sending => Get("Sending");
    public static string Sent(object arg0, object arg1) => Format("Sent", arg0, arg1);
    public static string SendFailed(object arg0) => Format("SendFailed", arg0);
    public static string Saved(object arg0) => Format("Saved", arg0);
    public static string NothingSelected => Get("NothingSelected");
    public static string ListUnreadable(object arg0, object arg1) => Format("ListUnreadable", arg0, arg1);
    public static string ListFilter => Get("ListFilter");
    public static string FileFilter => Get("FileFilter");
    public static string ChosenList(object arg0) => Format("ChosenList", arg0);
}
