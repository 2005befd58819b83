/*
 * Reads calendar events for a time window from Microsoft Graph or Google Calendar, turns them into
 * CalendarEvent values, and returns null instead of throwing for the failures it expects.
 * ReadAsync takes the stored refresh token, trades it through auth for an access token, stores any
 * rotated refresh token, then hands off to the paging reader for the kind. Every page comes
 * through GetAsync, which attaches the bearer token and turns 401 or 403 into a sign-in-expired
 * CloudCalendarException. ReadGraph and ReadGoogle map single JSON items and drop canceled,
 * declined or unparseable events. Read is a blocking wrapper over ReadAsync.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace Agent.Core;

/// <summary>
/// Reads a cloud agenda via the matching cloud API (Graph or Google) with
/// the OAuth 2.0 refresh token of sign-in with <see cref="CloudCalendarAuth"/>.
/// Same contract as <see cref="ICalendarSource.Read"/>: null when the read
/// fails (or the sign-in has lapsed). The refresh token lives in
/// <see cref="CloudCalendarLinks"/>; every refresh that returns a new one
/// saves it.
/// </summary>
public sealed class CloudCalendar(
    CloudCalendarKind kind, CloudCalendarLinks links, CloudCalendarAuth auth,
    HttpClient http, FileLog? log = null) : ICalendarSource
{
    private readonly CloudCalendarKind kind = kind;
    private readonly CloudCalendarLinks links = links;
    private readonly CloudCalendarAuth auth = auth;
    private readonly HttpClient http = http;
    private readonly FileLog? log = log;

    /// <summary>
    /// Base addresses; the readers append the resource path and query string.
    /// </summary>
    public const string GraphUrl = "https://graph.microsoft.com/v1.0";
    public const string GoogleUrl = "https://www.googleapis.com/calendar/v3";
    /// <summary>Safety cap on the paging of a read.</summary>
    private const int MaxPages = 20;

    /// <summary>
    /// Blocks the calling thread until the whole multi-page read finishes, with no way to cancel
    /// it.
    /// </summary>
    public IReadOnlyList<CalendarEvent>? Read(DateTimeOffset from, DateTimeOffset to) =>
        ReadAsync(from, to, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>Reads the agenda between <paramref name="from"/> and
    /// <paramref name="to"/>; null on any failure.</summary>
    public async Task<IReadOnlyList<CalendarEvent>?> ReadAsync(
        DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        // Without a stored refresh token there is no sign-in to use, so the read ends as null
        // before any network call.
        var refresh = links.Refresh(kind);
        if (refresh == null)
            return null;
        try
        {
            var (access, newRefresh) = await auth.RefreshAsync(kind, refresh, ct);
            // Only a non-empty token that differs from the stored one is saved, so a refresh that
            // returns no new token, or the same one, leaves the store untouched.
            if (newRefresh is { Length: > 0 } && newRefresh != refresh)
                links.Save(kind, newRefresh);
            // Any kind other than Microsoft is read through Google.
            return kind == CloudCalendarKind.Microsoft
                ? await GraphAsync(access, from, to, ct)
                : await GoogleAsync(access, from, to, ct);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or CloudCalendarException
            or JsonException or TaskCanceledException
            or InvalidOperationException or KeyNotFoundException)
        {
            // Only the listed exception types become a logged null; any other type propagates to
            // the caller.
            log?.Error($"Agenda {kind} niet gelezen", ex);
            return null;
        }
    }

    // Graph calendarView, times requested in UTC, 100 per page.
    private async Task<List<CalendarEvent>> GraphAsync(
        string access, DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        // Both bounds go out as UTC with a literal Z and are escaped because the colons sit inside
        // a query value.
        var url = $"{GraphUrl}/me/calendarView?startDateTime="
            + Uri.EscapeDataString(from.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))
            + "&endDateTime=" + Uri.EscapeDataString(to.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))
            + "&$select=id,subject,start,end,isAllDay,showAs,sensitivity,isCancelled,location,responseStatus"
            + "&$top=100";
        var result = new List<CalendarEvent>();
        // Follows nextLink until Graph stops returning one or 20 pages have been read; events from
        // the pages read so far are returned either way.
        for (var page = 0; page < MaxPages && url != null; page++)
        {
            // The Prefer header asks Graph to give the event times in UTC, which ReadGraph relies
            // on when it parses them.
            using var doc = await GetAsync(url, access, ct,
                ("Prefer", "outlook.timezone=\"UTC\""));
            if (doc.RootElement.TryGetProperty("value", out var items))
                foreach (var item in items.EnumerateArray())
                    if (ReadGraph(item) is { } e)
                        result.Add(e);
            // The nextLink is a complete URL that already carries the query, so it replaces the
            // URL as it is.
            url = doc.RootElement.TryGetProperty("@odata.nextLink", out var next)
                ? next.GetString() : null;
        }
        return result;
    }

    /// <summary>Translates one Graph event (in the requested UTC zone):
    /// null when it is not busy (canceled, or declined by the own
    /// sign-in account).</summary>
    public static CalendarEvent? ReadGraph(JsonElement item)
    {
        if (Bool(item, "isCancelled"))
            return null;
        // Only the signed-in account's own response counts; an event declined by others stays.
        if (item.TryGetProperty("responseStatus", out var rs)
            && Text(rs, "response") == "declined")
            return null;
        if (!item.TryGetProperty("start", out var s) || !item.TryGetProperty("end", out var e))
            return null;
        // Graph's dateTime carries no offset, so AssumeUniversal reads it as UTC, matching the
        // Prefer header; in a UTC+2 zone a 10:00 value becomes 12:00 local. A missing or bad value
        // drops the event.
        if (!DateTime.TryParse(Text(s, "dateTime"), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var ds)
            || !DateTime.TryParse(Text(e, "dateTime"), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var de))
            return null;
        // An event without a location, or without a displayName in it, gets an empty string.
        var location = item.TryGetProperty("location", out var l)
            ? Text(l, "displayName") ?? "" : "";
        var sensitivity = Text(item, "sensitivity");
        // The sixth argument flags private, personal or confidential sensitivity; the last flags
        // showAs "free", so the time is not treated as busy.
        return new CalendarEvent(Text(item, "id") ?? "",
            new DateTimeOffset(ds, TimeSpan.Zero).ToLocalTime(),
            new DateTimeOffset(de, TimeSpan.Zero).ToLocalTime(),
            Text(item, "subject") ?? "", location,
            sensitivity is "private" or "personal" or "confidential",
            Bool(item, "isAllDay"), Text(item, "showAs") == "free");
    }

    // Google events.list with singleEvents (recurring events exploded,
    // all-day events as date) and 250 per page (max).
    private async Task<List<CalendarEvent>> GoogleAsync(
        string access, DateTimeOffset from, DateTimeOffset to, CancellationToken ct)
    {
        // singleEvents expands recurring series into single instances, which orderBy=startTime
        // requires.
        var url = $"{GoogleUrl}/calendars/primary/events?singleEvents=true&orderBy=startTime&maxResults=250"
            + "&timeMin=" + Uri.EscapeDataString(from.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))
            + "&timeMax=" + Uri.EscapeDataString(to.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
        var result = new List<CalendarEvent>();
        string? page = null;
        for (var i = 0; i < MaxPages; i++)
        {
            // The first request has no pageToken; later ones add the token from the previous page.
            var target = page == null ? url : url + "&pageToken=" + Uri.EscapeDataString(page);
            using var doc = await GetAsync(target, access, ct);
            if (doc.RootElement.TryGetProperty("items", out var items))
                foreach (var item in items.EnumerateArray())
                    if (ReadGoogle(item) is { } ev)
                        result.Add(ev);
            // A page without nextPageToken is the last one; the loop also stops after 20 pages.
            page = doc.RootElement.TryGetProperty("nextPageToken", out var p) ? p.GetString() : null;
            if (page == null)
                break;
        }
        return result;
    }

    /// <summary>Translates one Google event: null when it is not busy (canceled,
    /// or declined by the own sign-in account).</summary>
    public static CalendarEvent? ReadGoogle(JsonElement item)
    {
        if (Text(item, "status") == "cancelled")
            return null;
        // Drops the event when an attendee flagged self has declined; attendees without the flag
        // are ignored.
        if (item.TryGetProperty("attendees", out var attendees) && attendees.ValueKind == JsonValueKind.Array
            && attendees.EnumerateArray().Any(a => Bool(a, "self") && Text(a, "responseStatus") == "declined"))
            return null;
        if (!item.TryGetProperty("start", out var s) || !item.TryGetProperty("end", out var e))
            return null;
        // Google gives timed events a dateTime and all-day events only a date, so a missing
        // dateTime marks the event all-day.
        var isAllDay = Text(s, "dateTime") == null;
        DateTimeOffset ds, de;
        if (isAllDay)
        {
            if (!DateOnly.TryParse(Text(s, "date"), CultureInfo.InvariantCulture, out var d0)
                || !DateOnly.TryParse(Text(e, "date"), CultureInfo.InvariantCulture, out var d1))
                return null;
            // The date becomes a DateTime of unspecified kind, which DateTimeOffset reads as local
            // midnight, so an all-day event spans local midnight to local midnight; Google's end
            // date is the day after the last day.
            ds = new DateTimeOffset(d0.ToDateTime(TimeOnly.MinValue));
            de = new DateTimeOffset(d1.ToDateTime(TimeOnly.MinValue));
        }
        else
        {
            // Google dateTime values carry their own offset, so no style flags are needed;
            // ToLocalTime below converts them.
            if (!DateTimeOffset.TryParse(Text(s, "dateTime"), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out ds)
                || !DateTimeOffset.TryParse(Text(e, "dateTime"), CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out de))
                return null;
        }
        var visibility = Text(item, "visibility");
        // Transparency "transparent" marks time that does not block, matching Graph's showAs
        // "free".
        return new CalendarEvent(Text(item, "id") ?? "", ds.ToLocalTime(), de.ToLocalTime(),
            Text(item, "summary") ?? "", Text(item, "location") ?? "",
            visibility is "private" or "confidential",
            isAllDay, Text(item, "transparency") == "transparent");
    }

    private async Task<JsonDocument> GetAsync(
        string url, string access, CancellationToken ct,
        params (string name, string value)[] headers)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Every request carries the access token from ReadAsync as a Bearer header.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
        foreach (var (name, value) in headers)
            request.Headers.TryAddWithoutValidation(name, value);
        using var response = await http.SendAsync(request, ct);
        // 401 and 403 are reported as a lapsed sign-in, with a message text, before the generic
        // status check.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new CloudCalendarException(Strings.CalendarSignInExpired);
        // Any other non-success status throws HttpRequestException, which ReadAsync turns into
        // null.
        response.EnsureSuccessStatusCode();
        return await JsonDocument.ParseAsync(
            await response.Content.ReadAsStreamAsync(ct), cancellationToken: ct);
    }

    /// <summary>
    /// Returns null when the element is not an object, the property is missing, or its value is not
    /// a JSON string, so a number or null reads as absent.
    /// </summary>
    private static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var e)
            && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    /// <summary>
    /// Only a JSON true counts; false, a missing property, a string "true" or a non-object element
    /// all give false.
    /// </summary>
    private static bool Bool(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(name, out var e)
            && e.ValueKind == JsonValueKind.True;
}
