using System.Globalization;
using System.Net;
using Xunit;

namespace Agent.Core.Tests;

public class CalendarTests
{
    static readonly DateOnly Day = new(2025, 3, 12);
    static readonly DateTimeOffset Nine = TestStore.At(Day, 9);

    [Fact]
    public void ReadsMicrosoftPagesAndMapsPrivateAllDayAndFreeEvents()
    {
        using var temp = new TestStore();
        // The first page links to a second one through skiptoken; events come back in page order.
        var (calendar, links) = Cloud(temp, CloudCalendarKind.Microsoft, url => url.Contains("skiptoken")
            ? $$"""{"value":[{{Graph("allday", Nine.AddHours(-9), Nine.AddHours(15), ",\"isAllDay\":true")}},{{Graph("free", Nine.AddHours(3), Nine.AddHours(4), ",\"showAs\":\"free\"")}},{{Graph("declined", Nine, Nine.AddHours(1), ",\"responseStatus\":{\"response\":\"declined\"}")}}]}"""
            : $$"""{"value":[{{Graph("meeting", Nine, Nine.AddHours(1))}},{{Graph("private", Nine.AddHours(1), Nine.AddHours(2), ",\"sensitivity\":\"private\"")}},{{Graph("cancelled", Nine, Nine.AddHours(1), ",\"isCancelled\":true")}}],"@odata.nextLink":"{{CloudCalendar.GraphUrl}}/me/calendarView?$skiptoken=2"}""");

        var events = calendar.Read(Nine.AddHours(-9), Nine.AddHours(15))!;

        // The cancelled event on page one and the declined one on page two are left out.
        Assert.Equal(["meeting", "private", "allday", "free"], events.Select(e => e.Id));
        // Each tuple is (Private, AllDay, Free).
        Assert.Equal([(false, false, false), (true, false, false), (false, true, false), (false, false, true)], events.Select(e => (e.Private, e.AllDay, e.Free)));
        Assert.Equal((Nine, Nine.AddHours(1)), (events[0].Start, events[0].End));
        // The service handed out a new refresh token with the access token; the next read needs it.
        Assert.Equal("refresh-2", links.Refresh(CloudCalendarKind.Microsoft));
    }

    [Fact]
    public void ReadsGooglePagesAndMapsPrivateAllDayAndFreeEvents()
    {
        using var temp = new TestStore();
        // Google pages by pageToken, and its all-day event carries a date instead of a dateTime.
        var (calendar, _) = Cloud(temp, CloudCalendarKind.Google, url => url.Contains("pageToken=2")
            ? $$"""{"items":[{"id":"allday","summary":"Beurs","start":{"date":"{{Day:yyyy-MM-dd}}"},"end":{"date":"{{Day.AddDays(1):yyyy-MM-dd}}"} },{{Google("free", Nine.AddHours(3), ",\"transparency\":\"transparent\"")}},{{Google("declined", Nine, ",\"attendees\":[{\"self\":true,\"responseStatus\":\"declined\"}]")}}]}"""
            : $$"""{"items":[{{Google("meeting", Nine)}},{{Google("private", Nine.AddHours(1), ",\"visibility\":\"private\"")}},{{Google("cancelled", Nine, ",\"status\":\"cancelled\"")}}],"nextPageToken":"2"}""");

        var events = calendar.Read(Nine.AddHours(-9), Nine.AddHours(15))!;

        Assert.Equal(["meeting", "private", "allday", "free"], events.Select(e => e.Id));
        Assert.Equal([(false, false, false), (true, false, false), (false, true, false), (false, false, true)], events.Select(e => (e.Private, e.AllDay, e.Free)));
        Assert.Equal((Nine, Nine.AddHours(1)), (events[0].Start, events[0].End));
        // A Google all-day event covers the local day: its end date is exclusive.
        Assert.Equal((Nine.AddHours(-9), Nine.AddHours(15)), (events[2].Start, events[2].End));
    }

    [Fact]
    public void AsksForTheRangeInUtcWhateverTheCulture()
    {
        using var temp = new TestStore();
        var asked = new List<string>();
        var (calendar, _) = Cloud(temp, CloudCalendarKind.Google, url => { asked.Add(url); return """{"items":[]}"""; });
        var culture = CultureInfo.CurrentCulture;
        // A Buddhist-era year and another time separator must not reach the query.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH") { DateTimeFormat = { TimeSeparator = "." } };
        try { Assert.NotNull(calendar.Read(Nine, Nine.AddHours(1))); }
        finally { CultureInfo.CurrentCulture = culture; }

        // The token requests never reach the answer, so the single request recorded is the
        // calendar query.
        Assert.Contains("timeMin=" + Uri.EscapeDataString($"{Nine.UtcDateTime:yyyy'-'MM'-'dd'T'HH':'mm':'ss'Z'}"), Assert.Single(asked));
    }

    [Fact]
    public void RefreshedEventsBecomeSuggestionsAndAnAcceptedOneBooksItsFreeMinutes()
    {
        using var temp = new TestStore();
        // Every calendar request gets the same two events.
        var (cloud, _) = Cloud(temp, CloudCalendarKind.Microsoft, _ =>
            $$"""{"value":[{{Graph("meeting", Nine, Nine.AddHours(1))}},{{Graph("allday", Nine.AddHours(-9), Nine.AddHours(15), ",\"isAllDay\":true")}}]}""");
        var worked = new Segment(Nine.AddMinutes(30), Nine.AddMinutes(45), "excel", "Begroting");
        temp.Store.Save([worked]);
        var matcher = new ProjectMatcher(NumberPattern.FromExamples(["P1001"]), [new Project("P1001", "Bakker")]);

        Assert.Equal(2, CalendarRefresh.Run(new CombinedCalendar(cloud), temp.Store, Day));
        var suggestion = Assert.Single(CalendarRefresh.For(temp.Store, Day, [worked], matcher));
        // The worked quarter from 9:30 to 9:45 is taken out of the hour-long meeting, leaving 45
        // minutes; P1001 comes from the subject.
        Assert.Equal(("meeting", 45, "P1001"), (suggestion.Event.Id, suggestion.Minutes, suggestion.Project?.Number));

        MeetingSuggester.Accept(temp.Store, suggestion, suggestion.Project!.Number);
        var booked = temp.Store.Between(Nine, Nine.AddHours(1)).Where(s => s.ProjectNumber == "P1001");
        // The worked segment has no project, so only the accepted minutes are counted here.
        Assert.Equal(45, booked.Sum(s => s.Duration.TotalMinutes));
    }

    [Fact]
    public void AnExpiredSignInReadsNothingAndKeepsTheStoredDay()
    {
        using var temp = new TestStore();
        string? answer = $$"""{"value":[{{Graph("meeting", Nine, Nine.AddHours(1))}}]}""";
        var (cloud, _) = Cloud(temp, CloudCalendarKind.Microsoft, _ => answer);
        Assert.Equal(1, CalendarRefresh.Run(cloud, temp.Store, Day));

        // The service now refuses the access token.
        answer = null;
        // Null tells a failed read apart from an empty day, which would be 0.
        Assert.Null(CalendarRefresh.Run(cloud, temp.Store, Day));
        Assert.Equal("meeting", Assert.Single(temp.Store.CalendarBetween(Nine, Nine.AddHours(1))).Id);
    }

    /// <summary>A cloud calendar signed in with refresh token "refresh-1", whose requests reach the test's answers.</summary>
    static (CloudCalendar, CloudCalendarLinks) Cloud(TestStore temp, CloudCalendarKind kind, Func<string, string?> answer)
    {
        // The pass-through protector keeps the stored refresh token readable.
        var links = new CloudCalendarLinks(Path.Combine(temp.Folder, CloudCalendarLinks.FileName), new Plain());
        links.Save(kind, "refresh-1");
        // One client carries both the token and the calendar requests, so the provider sees all of
        // them.
        var http = new HttpClient(new Provider(answer));
        return (new CloudCalendar(kind, links, new CloudCalendarAuth(http), http), links);
    }

    /// <summary>
    /// Graph times are written in UTC with seven fractional digits and the zone named separately.
    /// </summary>
    static string Graph(string id, DateTimeOffset start, DateTimeOffset end, string extra = "") =>
        $$"""{"id":"{{id}}","subject":"P1001 overleg","start":{"dateTime":"{{start.UtcDateTime:yyyy-MM-ddTHH:mm:ss.fffffff}}","timeZone":"UTC"},"end":{"dateTime":"{{end.UtcDateTime:yyyy-MM-ddTHH:mm:ss.fffffff}}","timeZone":"UTC"}{{extra}}}""";

    /// <summary>
    /// A Google test event always lasts one hour and carries its offset in the time.
    /// </summary>
    static string Google(string id, DateTimeOffset start, string extra = "") =>
        $$"""{"id":"{{id}}","summary":"P1001 overleg","start":{"dateTime":"{{start:yyyy-MM-ddTHH:mm:sszzz}}"},"end":{"dateTime":"{{start.AddHours(1):yyyy-MM-ddTHH:mm:sszzz}}"}{{extra}}}""";

    /// <summary>
    /// The token endpoints hand out access token "access-1" and refresh token "refresh-2"; a calendar
    /// request with that access token gets the test's answer, any other request or a null answer 401.
    /// </summary>
    sealed class Provider(Func<string, string?> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var url = request.RequestUri!.ToString();
            // Token endpoints answer whatever authorization the request carries.
            var body = url is CloudCalendarAuth.MicrosoftToken or CloudCalendarAuth.GoogleToken
                ? """{"access_token":"access-1","refresh_token":"refresh-2"}"""
                : request.Headers.Authorization?.ToString() == "Bearer access-1" ? answer(url) : null;
            return Task.FromResult(body is null
                ? new HttpResponseMessage(HttpStatusCode.Unauthorized)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
        }
    }

    sealed class Plain : IProtector
    {
        /// <summary>
        /// Data passes through unchanged both ways.
        /// </summary>
        public byte[] Protect(byte[] data) => data;
        public byte[] Unprotect(byte[] data) => data;
    }
}
