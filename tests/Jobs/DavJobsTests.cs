using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Dapper;
using DevGroup.CardDav;
using Microsoft.Extensions.DependencyInjection;
using Storage.Server.Dal;
using Storage.Server.Dal.Addresses.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Tests.Dal;
using Storage.Server.Tests.Host;
using Xunit;

namespace Storage.Server.Tests.Jobs;

/// <summary>
/// Jobs 4 and 5 through the DAV protocols: an iCalendar event put through CalDAV and a vCard put through CardDAV by a
/// signed-in user, through the project's calendar and address book services on PostgreSQL.
/// </summary>
public class DavJobsTests : IClassFixture<HostFactory>
{
    private static readonly XNamespace D = "DAV:";
    private static readonly XNamespace C = "urn:ietf:params:xml:ns:caldav";
    private static readonly XNamespace Card = "urn:ietf:params:xml:ns:carddav";
    private static readonly (string, string)[] Depth1 = { ("Depth", "1") };
    private readonly HostFactory _factory;

    public DavJobsTests(HostFactory factory) => _factory = factory;

    /// <summary>
    /// Job 4: a calendar made by MKCALENDAR for a user who has a main calendar is listed in the calendar home beside
    /// it; an event PUT into it comes back whole by calendar-multiget and is listed by the calendar's GET.
    /// </summary>
    [Fact]
    public async Task CalDavEventPutIsReadBack()
    {
        var client = new SignedInClient(_factory);
        using var http = _factory.CreateClient();
        var main = (string)Newtonsoft.Json.Linq.JArray.Parse((await client.SendAsync(HttpMethod.Get, "/api/v1/Calendars")).Body).Single()["uid"];

        var calendarId = Guid.NewGuid().ToString();
        var made = await SendAsync(http, client, "MKCALENDAR", "/api/v1/caldav/" + calendarId, null,
            "<c:mkcalendar xmlns:d=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:caldav\"><d:set><d:prop><d:displayname>Team " + client.Name +
            "</d:displayname></d:prop></d:set></c:mkcalendar>", "application/xml");
        Assert.True(made.Status == 201, made.Status + " " + made.Body);
        var home = await SendAsync(http, client, "PROPFIND", "/api/v1/caldav/calendars/", Depth1,
            "<d:propfind xmlns:d=\"DAV:\"><d:prop><d:resourcetype/><d:displayname/></d:prop></d:propfind>", "application/xml");
        Assert.True(home.Status == 207, home.Status + " " + home.Body);
        var calendars = XDocument.Parse(home.Body).Descendants(D + "response").Where(r => r.Descendants(C + "calendar").Any()).ToList();
        Assert.Equal(2, calendars.Count);
        Assert.Contains(calendars, r => r.Element(D + "href")!.Value == "/api/v1/caldav/" + main + "/");
        var calendar = calendars.Single(r => r.Element(D + "href")!.Value == "/api/v1/caldav/" + calendarId + "/");
        Assert.Equal("Team " + client.Name, calendar.Descendants(D + "displayname").Single().Value);

        var uid = Guid.NewGuid().ToString();
        var summary = "Planning " + client.Name;
        var ics = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//tests//EN\r\nBEGIN:VEVENT\r\nUID:" + uid +
                  "\r\nDTSTAMP:20260105T080000Z\r\nDTSTART:20260105T090000Z\r\nDTEND:20260105T100000Z\r\nSUMMARY:" + summary +
                  "\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";
        var eventHref = "/api/v1/caldav/" + calendarId + "/" + uid + ".ics";
        var put = await SendAsync(http, client, "PUT", eventHref, null, ics, "text/calendar");
        Assert.True(put.Status == 201, put.Status + " " + put.Body);
        Assert.Equal(eventHref, put.Location);

        var report = await SendAsync(http, client, "REPORT", "/api/v1/caldav/calendars/" + calendarId, Depth1,
            "<c:calendar-multiget xmlns:d=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:caldav\"><d:prop><d:getetag/><c:calendar-data/></d:prop>" +
            "<d:href>" + eventHref + "</d:href></c:calendar-multiget>", "application/xml");
        Assert.True(report.Status == 207, report.Status + " " + report.Body);
        var data = XDocument.Parse(report.Body).Descendants(C + "calendar-data").Single().Value;
        Assert.Contains("UID:" + uid, data);
        Assert.Contains("SUMMARY:" + summary, data);
        Assert.Contains("DTSTART:20260105T090000Z", data);
        Assert.Contains("DTEND:20260105T100000Z", data);

        var all = await SendAsync(http, client, "GET", "/api/v1/caldav/" + calendarId, null, null, null);
        Assert.True(all.Status == 200, all.Status + " " + all.Body);
        Assert.Contains("UID:" + uid, all.Body);
    }

    /// <summary>
    /// Job 4: the calendar's GET exports an event PUT into a calendar made by MKCALENDAR whole, as REPORT answers it.
    /// </summary>
    [Fact]
    public async Task CalDavCalendarExportHasWholeEvents()
    {
        var client = new SignedInClient(_factory);
        using var http = _factory.CreateClient();
        await client.SendAsync(HttpMethod.Get, "/api/v1/Calendars");
        var calendar = "/api/v1/caldav/" + Guid.NewGuid();
        Assert.Equal(201, (await SendAsync(http, client, "MKCALENDAR", calendar, null, null, null)).Status);
        var put = await SendAsync(http, client, "PUT", calendar + "/apples.ics", null, "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//tests//EN\r\n" +
            "BEGIN:VEVENT\r\nUID:apples\r\nDTSTART:20260105T090000Z\r\nDTEND:20260105T100000Z\r\nSUMMARY:Pick apples\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n",
            "text/calendar");
        Assert.True(put.Status == 201, put.Status + " " + put.Body);

        var export = await SendAsync(http, client, "GET", calendar, null, null, null);
        Assert.True(export.Status == 200, export.Status + " " + export.Body);
        foreach (var line in new[] { "UID:apples", "SUMMARY:Pick apples", "DTSTART:20260105T090000Z", "DTEND:20260105T100000Z" })
        {
            Assert.Contains(line, export.Body);
        }
    }

    /// <summary>
    /// Job 4: the occurrences of a monthly event on the second Tuesday at 09:00 are listed at 09:00 on the second
    /// Tuesdays, not at midnight.
    /// </summary>
    [Fact]
    public async Task MonthlyWeekdayOccurrencesKeepTheirTimeOfDay()
    {
        var client = new SignedInClient(_factory);
        var starts = await PutAndListAsync(client, "RRULE:FREQ=MONTHLY;COUNT=3;BYDAY=2TU", "20260113T090000Z", "2026-01-01T00:00:00Z");
        Assert.Equal(new[] { new DateTime(2026, 1, 13, 9, 0, 0), new DateTime(2026, 2, 10, 9, 0, 0), new DateTime(2026, 3, 10, 9, 0, 0) }, starts);
    }

    /// <summary>
    /// Job 4: a monthly event on day 15 whose first meeting is on the 10th is listed on the 15th of the later months.
    /// </summary>
    [Fact]
    public async Task MonthlyDayOccurrencesFallOnTheRulesDay()
    {
        var client = new SignedInClient(_factory);
        var starts = await PutAndListAsync(client, "RRULE:FREQ=MONTHLY;COUNT=3;BYMONTHDAY=15", "20260110T090000Z", "2026-02-01T00:00:00Z");
        Assert.Equal(new[] { new DateTime(2026, 2, 15, 9, 0, 0), new DateTime(2026, 3, 15, 9, 0, 0) }, starts);
    }

    /// <summary>
    /// Job 4: a yearly event on the second Tuesday of November at 09:00 is listed at 09:00 on the second Tuesdays of
    /// November, not at midnight.
    /// </summary>
    [Fact]
    public async Task YearlyWeekdayOccurrencesFallOnTheRulesWeek()
    {
        var client = new SignedInClient(_factory);
        var starts = await PutAndListAsync(client, "RRULE:FREQ=YEARLY;COUNT=3;BYMONTH=11;BYDAY=2TU", "20241112T090000Z", "2024-01-01T00:00:00Z");
        Assert.Equal(new[] { new DateTime(2024, 11, 12, 9, 0, 0), new DateTime(2025, 11, 11, 9, 0, 0) }, starts);
    }

    /// <summary>
    /// Job 4: a daily series of ten put through CalDAV without an organizer, moved in the web from its 4th day on with
    /// the viewer's reply (Events/AddException, status 6), is split: the series keeps three days, the new one seven.
    /// </summary>
    [Fact]
    public async Task SeriesWithoutOrganizerMovedFromADayIsSplit()
    {
        var client = new SignedInClient(_factory);
        using var http = _factory.CreateClient();
        var main = Newtonsoft.Json.Linq.JArray.Parse((await client.SendAsync(HttpMethod.Get, "/api/v1/Calendars")).Body).Single();
        var uid = Guid.NewGuid().ToString();
        Assert.Equal(201, (await SendAsync(http, client, "PUT", "/api/v1/caldav/" + main["uid"] + "/" + uid + ".ics", null,
            "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//tests//EN\r\nBEGIN:VEVENT\r\nUID:" + uid + "\r\nDTSTART:20310401T100000Z\r\n" +
            "DTEND:20310401T110000Z\r\nRRULE:FREQ=DAILY;COUNT=10\r\nSUMMARY:Course\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n", "text/calendar")).Status);
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        var id = connection.ExecuteScalar<long>(@"SELECT ""Id"" FROM public.""EventDetails"" WHERE ""Uid"" = :uid", new { uid });

        var moved = await client.SendAsync(HttpMethod.Post, "/api/v1/Events/AddException", "{\"eventId\":" + id +
            ",\"startDate\":\"2031-04-04T10:00:00Z\",\"toDate\":\"2031-04-04T12:00:00Z\",\"status\":6,\"event\":{\"name\":\"Course\",\"calendarId\":" +
            main["id"] + ",\"startDate\":\"2031-04-04T12:00:00Z\",\"endDate\":\"2031-04-04T13:00:00Z\",\"type\":1,\"recurring\":{\"interval\":1,\"count\":10}," +
            "\"participantInfo\":{\"attendingType\":1}}}");
        Assert.True(moved.Status == 200, moved.Status + " " + moved.Body);
        Assert.Equal(new[] { 3, 7 }, connection.Query<int>(@"SELECT r.""Count"" FROM public.""EventRecurring"" r JOIN public.""EventDetails"" e
            ON e.""RecurringId"" = r.""Id"" WHERE e.""CalendarId"" = :calendarId ORDER BY e.""Id""", new { calendarId = (long)main["id"] }));
    }

    /// <summary>
    /// PUTs a one-hour event with the given rule into the user's main calendar through CalDAV and lists its
    /// occurrences from <paramref name="from"/> to April 2026 through the events list, as UTC starts.
    /// </summary>
    private async Task<List<DateTime>> PutAndListAsync(SignedInClient client, string rule, string start, string from)
    {
        using var http = _factory.CreateClient();
        var main = Newtonsoft.Json.Linq.JArray.Parse((await client.SendAsync(HttpMethod.Get, "/api/v1/Calendars")).Body).Single();
        var uid = Guid.NewGuid().ToString();
        var put = await SendAsync(http, client, "PUT", "/api/v1/caldav/" + main["uid"] + "/" + uid + ".ics", null,
            "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//tests//EN\r\nBEGIN:VEVENT\r\nUID:" + uid + "\r\nDTSTART:" + start +
            "\r\nDTEND:" + start.Replace("T09", "T10") + "\r\n" + rule + "\r\nSUMMARY:Review\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n", "text/calendar");
        Assert.True(put.Status == 201, put.Status + " " + put.Body);

        var list = SignedInClient.Parse(await client.SendAsync(HttpMethod.Post, "/api/v1/Events",
            "{\"startDate\":\"" + from + "\",\"endDate\":\"2026-04-01T00:00:00Z\",\"calendarIds\":[" + (long)main["id"] + "]}"));
        return list.Select(x => ((DateTime)x["startDate"]!).ToUniversalTime()).ToList();
    }

    /// <summary>
    /// Job 5: a vCard PUT into the user's personal book is stored as a link of that book to a contact made from the card,
    /// read back through the address book service; PROPFIND lists it, addressbook-multiget and addressbook-query
    /// answer it, and GET answers the card.
    /// </summary>
    [Fact]
    public async Task CardDavCardIsStoredInThePersonalBook()
    {
        var client = new SignedInClient(_factory);
        using var http = _factory.CreateClient();
        var home = await SendAsync(http, client, "PROPFIND", "/api/v1/carddav/addressbooks", new[] { ("Depth", "0") }, null, null);
        Assert.True(home.Status == 207, home.Status + " " + home.Body);

        using var scope = _factory.Services.CreateScope();
        var services = scope.ServiceProvider;
        var principal = services.GetRequiredService<ICardDavPrincipalProvider>().GetPricipal(client.UserId.ToString());
        var book = services.GetRequiredService<IAddressBookProvider>().GetAddressBooks(principal)
            .OfType<UserAddressBook>().Single(b => b.OwnerId == client.UserId && b.Type == UserAddressBookType.Private);

        var email = "anna-" + client.Name + "@example.test";
        var bookHref = "/api/v1/carddav/addressbooks/" + book.Id;
        var put = await SendAsync(http, client, "PUT", bookHref + "/new-card.vcf", null,
            "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Anna Ivanova\r\nN:Ivanova;Anna;;;\r\nEMAIL;TYPE=INTERNET:" + email +
            "\r\nTEL;TYPE=CELL:+79000000000\r\nORG:Example;Sales\r\nTITLE:Manager\r\nEND:VCARD\r\n", "text/vcard");
        Assert.True(put.Status == 201, put.Status + " " + put.Body);
        var uid = put.Location![(bookHref.Length + 1)..^".vcf".Length];

        var user = ((Storage.Server.Services.CardDav.CardDavPrincipal)principal).User;
        var link = services.GetRequiredService<IAddressBookService>().GetLinkById(long.Parse(uid), user);
        Assert.Equal(book.Id, link.AddressBookId);
        Assert.Equal(email, link.Email);
        Assert.Equal("Ivanova", link.Surname);
        Assert.Equal("Example", link.Company);
        Assert.Equal("Sales", link.Department);
        Assert.Equal("Manager", link.Position);

        var listed = await SendAsync(http, client, "PROPFIND", bookHref, Depth1, null, null);
        Assert.Contains("<d:href>" + put.Location + "</d:href>", listed.Body);
        var multiget = await SendAsync(http, client, "REPORT", bookHref, Depth1,
            "<c:addressbook-multiget xmlns:d=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:carddav\"><d:prop><c:address-data/></d:prop>" +
            "<d:href>" + put.Location + "</d:href></c:addressbook-multiget>", "application/xml");
        Assert.Contains("EMAIL:" + email, XDocument.Parse(multiget.Body).Descendants(Card + "address-data").Single().Value);
        var query = await SendAsync(http, client, "REPORT", bookHref, Depth1,
            "<c:addressbook-query xmlns:d=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:carddav\"><d:prop><d:getetag/></d:prop><c:filter>" +
            "<c:prop-filter name=\"EMAIL\"><c:text-match match-type=\"equals\">" + email + "</c:text-match></c:prop-filter></c:filter></c:addressbook-query>",
            "application/xml");
        Assert.Equal(put.Location, XDocument.Parse(query.Body).Descendants(D + "href").Single().Value);
        var card = await SendAsync(http, client, "GET", put.Location, null, null, null);
        Assert.True(card.Status == 200, card.Status + " " + card.Body);
        Assert.Contains("EMAIL:" + email, card.Body);
    }

    /// <summary>
    /// Job 5: an address put by CardDAV into one user's personal book counts as contained for him, and not for another
    /// user who names that book beside his own (the address book check of a mail filter).
    /// </summary>
    [Fact]
    public async Task AnotherUsersBookDoesNotCountForAContainedAddress()
    {
        var owner = new SignedInClient(_factory);
        var other = new SignedInClient(_factory);
        using var http = _factory.CreateClient();
        using var scope = _factory.Services.CreateScope();
        var services = scope.ServiceProvider;
        UserAddressBook PersonalBook(ICardDavPrincipal principal, long userId) => services.GetRequiredService<IAddressBookProvider>()
            .GetAddressBooks(principal).OfType<UserAddressBook>().Single(b => b.OwnerId == userId && b.Type == UserAddressBookType.Private);
        var principals = services.GetRequiredService<ICardDavPrincipalProvider>();
        var ownerPrincipal = principals.GetPricipal(owner.UserId.ToString());
        var otherPrincipal = principals.GetPricipal(other.UserId.ToString());
        var ids = new List<long> { PersonalBook(ownerPrincipal, owner.UserId).Id, PersonalBook(otherPrincipal, other.UserId).Id };

        var email = "boris-" + owner.Name + "@example.test";
        var put = await SendAsync(http, owner, "PUT", "/api/v1/carddav/addressbooks/" + ids[0] + "/boris.vcf", null,
            "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Boris\r\nN:;Boris;;;\r\nEMAIL;TYPE=INTERNET:" + email + "\r\nEND:VCARD\r\n", "text/vcard");
        Assert.True(put.Status == 201, put.Status + " " + put.Body);

        var books = services.GetRequiredService<IAddressBookService>();
        Assert.Equal(ids[0], Assert.Single(books.GetContainsContactInAdBooks(ids, email,
            ((Storage.Server.Services.CardDav.CardDavPrincipal)ownerPrincipal).User)).AddressBookId);
        Assert.Empty(books.GetContainsContactInAdBooks(ids, email, ((Storage.Server.Services.CardDav.CardDavPrincipal)otherPrincipal).User));
    }

    private static async Task<(int Status, string Body, string? Location)> SendAsync(HttpClient http, SignedInClient client, string method,
        string url, (string, string)[]? headers, string? body, string? contentType)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), url);
        request.Headers.TryAddWithoutValidation("Authorization", client.Token);
        foreach (var (name, value) in headers ?? Array.Empty<(string, string)>())
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }

        if (body != null)
        {
            request.Content = new StringContent(body, Encoding.UTF8);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType!) { CharSet = "utf-8" };
        }

        using var response = await http.SendAsync(request);
        return ((int)response.StatusCode, await response.Content.ReadAsStringAsync(), response.Headers.Location?.OriginalString);
    }
}
