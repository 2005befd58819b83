using System.Globalization;
using Agent.Core;

namespace Agent.Windows;

/// <summary>
/// ICalendarSource voor Windows: de agenda uit de draaiende Outlook-desktopclient
/// via COM (late binding met dynamic).
///
/// Alleen LEZEN: een afspraak aanmaken of wijzigen is niet in scope. Als de agenda
/// niet beschikbaar is (geen Outlook, mislukte COM-call, onverwacht type) geeft
/// Read null terug in plaats van een exception door te geven.
/// </summary>
internal sealed class OutlookCalendar : ICalendarSource
{
    private const int FolderCalendar = 9; // olFolderCalendar
    private const int SensitivityPrivate = 2; // olPrivate
    private const int BusyFree = 0; // olFree
    private const int MeetingCanceled = 5; // olMeetingCanceled
    private const int MeetingReceivedAndCanceled = 7; // olMeetingReceivedAndCanceled
    private const int ResponseDeclined = 4; // olResponseDeclined
    /// <summary>
    /// Caps the loop even if the restricted view keeps returning items, as expanded recurrences
    /// can.
    /// </summary>
    private const int MaxItems = 2000;

    public IReadOnlyList<CalendarEvent>? Read(DateTimeOffset from, DateTimeOffset to)
    {
        try
        {
            return ReadRunning(from, to);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException or InvalidCastException
            or System.Runtime.InteropServices.InvalidComObjectException
            or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
            or System.Reflection.TargetInvocationException)
        {
            // Only COM and late-binding failures turn into null; any other exception still reaches
            // the caller.
            return null;
        }
    }

    /// <summary>Korte status voor het DIAG-blok.</summary>
    public static string Diagnose()
    {
        try
        {
            var today = new DateTimeOffset(DateTime.Today);
            // The range runs from local midnight today to midnight tomorrow.
            return $"Agenda (Outlook): {ReadRunning(today, today.AddDays(1)).Count} afspraken vandaag";
        }
        catch (Exception ex)
        {
            // HResult is shown as 8 hex digits, e.g. 0x800401E3.
            return $"Agenda (Outlook): niet beschikbaar ({ex.GetType().Name} 0x{ex.HResult:X8})";
        }
    }

    // Alleen de standaardagenda van Outlook (MAPI-store).
    private static List<CalendarEvent> ReadRunning(DateTimeOffset from, DateTimeOffset to)
    {
        dynamic? app = null;
        dynamic? ns = null;
        dynamic? folder = null;
        dynamic? items = null;
        dynamic? view = null;

        try
        {
            app = DocumentProbe.Running("Outlook.Application");

            ns = app.GetNamespace("MAPI");
            folder = ns.GetDefaultFolder(FolderCalendar);
            items = folder.Items;

            // Herhalingen uitvouwen en op start sorteren, daarna alleen afspraken
            // die het bereik overlappen.
            items.IncludeRecurrences = true;
            // Sorting on Start, with recurrences expanded, is what makes the early break in the
            // loop valid.
            items.Sort("[Start]");
            // Restrict verwacht datums in de notatie van de huidige cultuur.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // The "g" format drops seconds, so the filter is only coarse; the loop checks `to` and
            // `from` again on the exact times.
            var filter = $"[Start] < '{to.LocalDateTime.ToString("g", culture)}' " +
                         $"AND [End] > '{from.LocalDateTime.ToString("g", culture)}'";
            view = items.Restrict(filter);

            var events = new List<CalendarEvent>();
            dynamic? item = view.GetFirst();
            // Stops at the end of the view (GetNext returns null) or after MaxItems items,
            // whichever comes first.
            for (var i = 0; item is not null && i < MaxItems; i++)
            {
                try
                {
                    var evt = ToEvent(item);
                    if (evt is not null)
                    {
                        // The break only holds because the view is sorted on Start: the first item
                        // at or after `to` means no later item can overlap.
                        if (evt.Start >= to)
                        {
                            break;
                        }
                        if (evt.End > from)
                        {
                            events.Add(evt);
                        }
                    }
                }
                finally
                {
                    // Each item is released even when ToEvent throws, so no COM reference is held
                    // for a failed item.
                    DocumentProbe.Release(item);
                }

                // At the cap no further item is fetched, so none is left unreleased.
                item = i + 1 < MaxItems ? view.GetNext() : null;
            }
            return events;
        }
        finally
        {
            // Released in reverse order of acquisition; a null entry stays null if the matching
            // step was never reached.
            DocumentProbe.Release(view, items, folder, ns, app);
        }
    }

    private static CalendarEvent? ToEvent(dynamic item)
    {
        // Alleen afspraken (Class 26 = olAppointment).
        if ((int)item.Class != 26)
        {
            return null;
        }

        // Uitgezonderd: geannuleerde afspraken en afspraken die je zelf weigerde.
        var meetingStatus = (int)item.MeetingStatus;
        // Both the organizer-side and the received cancellation status are dropped.
        if (meetingStatus == MeetingCanceled || meetingStatus == MeetingReceivedAndCanceled)
        {
            return null;
        }
        if ((int)item.ResponseStatus == ResponseDeclined)
        {
            return null;
        }

        var startLocal = new DateTimeOffset((DateTime)item.Start);
        var endLocal = new DateTimeOffset((DateTime)item.End);

        // GlobalAppointmentID als id; zonder die waarde de EntryID.
        var persistedId = item.GlobalAppointmentID as string;
        // An empty GlobalAppointmentID counts as missing, the same as null.
        var id = (persistedId is { Length: > 0 } ? persistedId : (string)item.EntryID)!;

        var isPrivate = (int)item.Sensitivity == SensitivityPrivate;

        return new CalendarEvent(
            id, startLocal, endLocal,
            (string)item.Subject ?? "",
            (string)item.Location ?? "",
            isPrivate,
            (bool)item.AllDayEvent,
            (int)item.BusyStatus == BusyFree);
    }
}
