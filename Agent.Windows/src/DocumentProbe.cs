using System.Runtime.InteropServices;
using Agent.Core;

namespace Agent.Windows;

/// <summary>
/// Leest wat er open staat in Word, Excel, PowerPoint, Outlook en Verkenner.
///
/// Wat dit leest, is altijd een verwijzing naar het werkstuk, nooit de inhoud.
/// Bij Word, Excel en PowerPoint is dat een pad; bij e-mail een onderwerp; bij
/// Verkenner het pad van de map. Niets van wat in het document staat, gaat hieruit.
///
/// Een programma dat niet antwoordt, wordt een halve minuut niet opnieuw
/// geprobeerd.
/// </summary>
internal sealed class DocumentProbe
{
    private readonly Func<AgentSettings> _settings;

    private readonly Func<string, string?>? _web;

    // OlObjectClass van het actieve Outlook-venster.
    private const int OutlookExplorer = 34;
    private const int OutlookInspector = 35;

    // Een programma dat niet antwoordt, niet elke keer opnieuw vragen.
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromSeconds(30);
    private readonly Dictionary<string, DateTimeOffset> _failedAt = new();

    private (string Title, string Document, string Window) _cached;

    public DocumentProbe(Func<AgentSettings> settings, Func<string, string?>? web = null)
    {
        _settings = settings;
        _web = web;
    }

    /// <summary>
    /// Het werkstuk achter het venster vooraan, of null. Paden alleen met
    /// <see cref="AgentSettings.UseDocumentPaths"/>, onderwerpen alleen met
    /// <see cref="AgentSettings.UseMailSubjects"/>; Chrome en Edge via de extensie.
    /// </summary>
    public string? Read(string app, nint window, string? title, DateTimeOffset now)
    {
        if (app is "chrome" or "msedge")
            return _web?.Invoke(app);

        var settings = _settings();
        Func<string?>? read = app switch
        {
            "winword" when settings.UseDocumentPaths => () => OfficePath("Word.Application", a => ((dynamic)a!).ActiveDocument),
            "excel" when settings.UseDocumentPaths => () => OfficePath("Excel.Application", a => ((dynamic)a!).ActiveWorkbook),
            "powerpnt" when settings.UseDocumentPaths => () => OfficePath("PowerPoint.Application", a => ((dynamic)a!).ActivePresentation),
            "explorer" when settings.UseDocumentPaths => () => ExplorerFolder(window, title),
            "outlook" when settings.UseMailSubjects => OutlookSubject,
            _ => null,
        };
        if (read is null)
            return null;

        // The same window with the same title shows the same document, so COM is asked only when
        // one of them changes. Outlook keeps its title while another mail is selected, so it is
        // asked every time.
        var windowKey = $"{app} {window}";
        if (app != "outlook" && _cached.Window == windowKey && _cached.Title == (title ?? ""))
            return _cached.Document.Length == 0 ? null : _cached.Document;
        if (_failedAt.TryGetValue(app, out var failed) && now - failed < RetryAfterFailure)
            return null;

        try
        {
            var document = read();
            _cached = (title ?? "", document ?? "", windowKey);
            return document;
        }
        catch (Exception)
        {
            // Late binding fails in many ways (COM, binder, cast); each means the same: not now.
            _failedAt[app] = now;
            return null;
        }
    }

    /// <summary>
    /// Een regel per programma: of er iets open is, of waarom het niet te lezen is.
    /// </summary>
    public static IEnumerable<string> Diagnose()
    {
        yield return Describe("Word", () => OfficePath("Word.Application", a => ((dynamic)a!).ActiveDocument));
        yield return Describe("Excel", () => OfficePath("Excel.Application", a => ((dynamic)a!).ActiveWorkbook));
        yield return Describe("PowerPoint", () => OfficePath("PowerPoint.Application", a => ((dynamic)a!).ActivePresentation));
        yield return Describe("Outlook", OutlookSubject);
        yield return Describe("Verkenner", () => ExplorerFolder(0, null));
    }

    private static string Describe(string name, Func<string?> read)
    {
        try
        {
            var value = read();
            // Only the length of the value goes into the line, so the diagnostic never carries a
            // path or mail subject.
            return $"{name}: {(value is null ? "niets open" : $"gevonden ({value.Length} tekens)")}";
        }
        catch (Exception ex)
        {
            // The exception type and HRESULT in hex are all that is reported, for example "Word:
            // niet beschikbaar (COMException 0x800401E3)".
            return $"{name}: niet beschikbaar ({ex.GetType().Name} 0x{ex.HResult:X8})";
        }
    }

    // De koppeling met Word, Excel en PowerPoint loopt via COM en late binding:
    // het lopende programma opzoeken, het actieve document vragen, het pad lezen.
    private static string? OfficePath(string progId, Func<object?, object?> activeDocument)
    {
        object? app = null, doc = null;
        try
        {
            app = Running(progId);
            doc = activeDocument(app);
            // FullName gives the full path including the file name, not just the name.
            return doc is null ? null : (string)((dynamic)doc).FullName;
        }
        finally { Release(doc, app); }
    }

    // Outlook: het onderwerp van het bericht dat open staat, of van het eerste
    // geselecteerde bericht. Niet de afzender, niet de tekst.
    private static string? OutlookSubject()
    {
        object? app = null, window = null, sel = null, item = null;
        try
        {
            app = Running("Outlook.Application");
            window = ((dynamic)app!).ActiveWindow();
            // ActiveWindow is null when Outlook has no window open.
            if (window is null) return null;

            var kind = (int)((dynamic)window).Class;
            if (kind == OutlookExplorer)
            {
                sel = ((dynamic)window).Selection;
                // Outlook collections are 1-based, so index 1 is the first selected item.
                if ((int)((dynamic)sel!).Count > 0)
                    item = ((dynamic)sel)[1];
            }
            else if (kind == OutlookInspector)
            {
                item = ((dynamic)window).CurrentItem;
            }

            if (item is null) return null;
            var subject = (string?)((dynamic)item).Subject;
            // A blank subject counts as nothing open.
            return string.IsNullOrWhiteSpace(subject) ? null : "E-mail: " + subject;
        }
        finally { Release(item, sel, window, app); }
    }

    // Verkenner: het pad van de map in het opgegeven venster waarvan de naam in de
    // titel voorkomt; zonder treffer het pad van het eerste venster.
    private static string? ExplorerFolder(nint window, string? title)
    {
        object? shell = null, windows = null;
        try
        {
            // Passing true makes a missing ProgID throw rather than return null.
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", true)!);
            windows = ((dynamic)shell!).Windows();
            string? first = null;
            var count = (int)((dynamic)windows!).Count;
            for (var i = 0; i < count; i++)
            {
                object? w = null, document = null, folder = null, self = null;
                try
                {
                    // Shell windows are indexed from 0, unlike Outlook collections.
                    w = ((dynamic)windows).Item(i);
                    if (w is null) continue;

                    // A window handle of 0 means any window; otherwise only the window with that
                    // HWND counts.
                    if (window != 0 && (long)((dynamic)w).HWND != window) continue;

                    document = ((dynamic)w).Document;
                    folder = ((dynamic)document!).Folder;
                    self = ((dynamic)folder!).Self;
                    var path = (string?)((dynamic)self!).Path;
                    var name = (string?)((dynamic)w).LocationName;

                    // Without a title the first readable window wins; with one, a window whose
                    // location name appears in the title is preferred.
                    if (title is null || title.Contains(name!, StringComparison.OrdinalIgnoreCase))
                        return path;

                    // This remembers the first readable path as the fallback when no title
                    // matches.
                    first ??= path;
                }
                finally { Release(self, folder, document, w); }
            }
            return first;
        }
        finally { Release(windows, shell); }
    }

    internal static object? Running(string progId)
    {
        CLSIDFromProgID(progId, out var clsid);
        // With PreserveSig false, a failing HRESULT becomes an exception, so a program that is not
        // running throws here instead of returning null; Describe turns that into a line.
        GetActiveObject(ref clsid, 0, out var instance);
        return instance;
    }

    internal static void Release(params object?[] objects)
    {
        foreach (var o in objects)
            if (o is not null && Marshal.IsComObject(o)) Marshal.ReleaseComObject(o);
    }

    [DllImport("ole32.dll", PreserveSig = false)]
    private static extern void CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string progId, out Guid classId);

    // Het lopende exemplaar, geen nieuw.
    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(ref Guid classId, nint reserved, [MarshalAs(UnmanagedType.IUnknown)] out object instance);
}
