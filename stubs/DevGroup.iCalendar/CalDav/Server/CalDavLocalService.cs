// Stand-in for DevGroup.iCalendar (not served by any registry): the CalDAV protocol handler (RFC 4791, RFC 4918, RFC 6578)
// that the application's CalDavController calls; all data goes through the application's ICalDavRepository.
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DevGroup.iCalendar.CalDav.Server.Core.Tables;
using DevGroup.iCalendar.CalDav.Server.Interfaces;
using DevGroup.iCalendar.CalDav.Server.Models;
using DevGroup.iCalendar.CalDav.Server.Services.Security;
using DevGroup.iCalendar.CalDav.Server.V2;
using DevGroup.iCalendar.CalDav.Server.WebDav.Interfaces;
using DevGroup.iCalendar.Components;
using DevGroup.iCalendar.Enums;
using DevGroup.iCalendar.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace DevGroup.iCalendar.CalDav.Server;

/// <summary>
/// Answers OPTIONS, PROPFIND, REPORT (calendar-multiget, calendar-query, sync-collection), PUT, DELETE,
/// MKCALENDAR and GET for the signed-in user. Calendars are "{prefix}/{calendarId}/", objects
/// "{prefix}/{calendarId}/{uid}.ics"; ETags come from the objects' last change.
/// </summary>
public class CalDavLocalService : ICalDavLocalService
{
    private const string SyncTokenPrefix = "http://calendarserver.org/ns/sync/";
    private static readonly XNamespace D = DavNamespaces.Dav;
    private static readonly XNamespace C = DavNamespaces.CalDav;
    private static readonly XNamespace CS = DavNamespaces.CalendarServer;
    private static readonly XNamespace A = DavNamespaces.AppleIcal;

    private readonly ICalDavRepository _repository;
    private readonly ICalDavSettings _settings;
    private readonly ILogger _logger;

    public CalDavLocalService(ICalDavRepository repository, ICalDavSettings settings, ILoggerFactory loggerFactory)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _logger = loggerFactory?.CreateLogger<CalDavLocalService>() ?? throw new ArgumentNullException(nameof(loggerFactory));
    }

    /// <inheritdoc />
    public bool DisallowMakeCalendar { get; set; }

    /// <inheritdoc />
    public ActionResult CheckNeedAuthentication(IUserInfo user) =>
        user == null ? DavAuthenticationChallenge.Create() : null;

    /// <inheritdoc />
    public ActionResult OptionsData(HttpRequest request, IUserInfo user) => new DavActionResult
    {
        Status = HttpStatusCode.OK,
        Headers =
        {
            ["Allow"] = "OPTIONS, GET, HEAD, PUT, DELETE, PROPFIND, PROPPATCH, REPORT, MKCALENDAR",
            ["MS-Author-Via"] = "DAV",
        },
    };

    /// <inheritdoc />
    public ActionResult PropFindData(string id, HttpRequest request, IUserInfo user)
    {
        var paths = Paths(request);
        var requested = ReadPropFind(request, out var badRequest);
        if (badRequest != null)
        {
            return badRequest;
        }

        var multiStatus = new DavMultiStatus();
        if (string.IsNullOrEmpty(id))
        {
            AddResource(multiStatus, new PrincipalResource(this, paths, user, request.Path.Value ?? paths.Principal(user.Id)), requested);
            return multiStatus.ToResult();
        }

        var calendar = _repository.GetCalendarById(id, user);
        if (calendar == null)
        {
            return DavActionResult.FromStatus(HttpStatusCode.NotFound);
        }

        var objects = _repository.GetObjects(calendar, user).ToList();
        var table = new EtagTable(objects);
        AddResource(multiStatus, new CalendarResource(this, paths, user, calendar, table), requested);
        if (Depth(request) > 0)
        {
            foreach (var uid in table.Uids)
            {
                AddResource(multiStatus, new ObjectResource(paths.Object(calendar.ID, uid), table.GetEtag(uid), table.GetChange(uid), null), requested);
            }
        }

        return multiStatus.ToResult();
    }

    /// <inheritdoc />
    public ActionResult PropFindDataCalendars(HttpRequest request, IUserInfo user)
    {
        var paths = Paths(request);
        var requested = ReadPropFind(request, out var badRequest);
        if (badRequest != null)
        {
            return badRequest;
        }

        var multiStatus = new DavMultiStatus();
        var path = request.Path.Value;
        AddResource(multiStatus, new HomeResource(this, paths, user, string.IsNullOrEmpty(path) ? paths.Home : path), requested);
        if (Depth(request) > 0)
        {
            foreach (var calendar in _repository.GetCalendars(user).ToList())
            {
                var table = new EtagTable(_repository.GetObjects(calendar, user).ToList());
                AddResource(multiStatus, new CalendarResource(this, paths, user, calendar, table), requested);
            }
        }

        return multiStatus.ToResult();
    }

    /// <inheritdoc />
    public ActionResult ReportData(string id, HttpRequest request, IUserInfo user)
    {
        var paths = Paths(request);
        XDocument document;
        try
        {
            document = ReadXml(request);
        }
        catch (XmlException ex)
        {
            return new DavActionResult { Status = HttpStatusCode.BadRequest, Content = "Malformed XML body: " + ex.Message };
        }

        var root = document?.Root;
        if (root == null)
        {
            return new DavActionResult { Status = HttpStatusCode.BadRequest, Content = "REPORT needs a body" };
        }

        var requested = RequestedProperties(root.Element(D + "prop"));
        if (root.Name == C + "calendar-multiget")
        {
            return CalendarMultiGet(id, root, requested, paths, user);
        }

        if (root.Name == C + "calendar-query")
        {
            return CalendarQuery(id, root, requested, paths, user);
        }

        if (root.Name == D + "sync-collection")
        {
            return SyncCollection(id, root, requested, paths, user);
        }

        return DavActionResult.Error(HttpStatusCode.Forbidden, D + "supported-report", "Report " + root.Name + " is not supported");
    }

    /// <inheritdoc />
    public ActionResult DeleteData(string calendarId, string objectUid, IUserInfo user)
    {
        var calendar = _repository.GetCalendarById(calendarId, user);
        if (calendar == null)
        {
            return DavActionResult.FromStatus(HttpStatusCode.NotFound);
        }

        if (!calendar.HasWriteAccess)
        {
            return DavActionResult.Error(HttpStatusCode.Forbidden, D + "need-privileges");
        }

        var uid = CalDavPaths.ToUid(objectUid);
        if (_repository.GetObjectByUid(calendar.ID, uid, user).Count == 0)
        {
            return DavActionResult.FromStatus(HttpStatusCode.NotFound);
        }

        _repository.DeleteObject(calendar.ID, uid, user);
        return DavActionResult.FromStatus(HttpStatusCode.NoContent);
    }

    /// <inheritdoc />
    public ActionResult PutData(string calendarId, string objectUid, HttpRequest request, IUserInfo user)
    {
        var calendar = _repository.GetCalendarById(calendarId, user);
        if (calendar == null)
        {
            return DavActionResult.FromStatus(HttpStatusCode.NotFound);
        }

        if (!calendar.HasWriteAccess)
        {
            return DavActionResult.Error(HttpStatusCode.Forbidden, D + "need-privileges");
        }

        var body = ReadBody(request);
        List<CalendarDav> parsed;
        try
        {
            parsed = Serializer.Deserialize(body);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogWarning(ex, "CalDAV PUT {CalendarId}/{ObjectUid}: body is not valid iCalendar", calendarId, objectUid);
            return DavActionResult.Error(HttpStatusCode.BadRequest, C + "valid-calendar-data", ex.Message);
        }

        var events = parsed.SelectMany(x => x.Events).Where(x => x != null).ToList();
        if (events.Count == 0)
        {
            return DavActionResult.Error(HttpStatusCode.Forbidden, C + "supported-calendar-component", "Only VEVENT objects are stored");
        }

        var uid = CalDavPaths.ToUid(objectUid);
        foreach (var item in events.Where(x => string.IsNullOrEmpty(x.UID)))
        {
            item.UID = uid;
        }

        if (events.Select(x => x.UID).Distinct(StringComparer.Ordinal).Count() > 1)
        {
            return DavActionResult.Error(HttpStatusCode.Forbidden, C + "valid-calendar-object-resource", "All components of a resource must share one UID");
        }

        var existed = _repository.GetObjectByUid(calendar.ID, events[0].UID, user).Count > 0;
        var ifNoneMatch = request.Headers["If-None-Match"].ToString();
        if (existed && ifNoneMatch.Trim() == "*")
        {
            return DavActionResult.FromStatus(HttpStatusCode.PreconditionFailed);
        }

        if (!existed && !string.IsNullOrWhiteSpace(request.Headers["If-Match"].ToString()))
        {
            return DavActionResult.FromStatus(HttpStatusCode.PreconditionFailed);
        }

        var calendarDav = new CalendarDav
        {
            Method = parsed[0].Method,
            Version = parsed[0].Version,
            ProdID = parsed[0].ProdID,
            Events = events,
        };

        try
        {
            var mark = _repository.SaveEvent(calendar.ID, calendarDav, user);
            _logger.LogInformation("CalDAV PUT {CalendarId}/{Uid} stored, mark {Mark}", calendar.ID, events[0].UID, mark);
        }
        catch (NotSupportedException ex)
        {
            return DavActionResult.Error(HttpStatusCode.Forbidden, C + "supported-calendar-component", ex.Message);
        }

        var result = DavActionResult.FromStatus(existed ? HttpStatusCode.NoContent : HttpStatusCode.Created);
        result.Headers["Location"] = Paths(request).Object(calendar.ID, events[0].UID);
        return result;
    }

    /// <inheritdoc />
    public ActionResult MakeCalendar(string id, HttpRequest request, IUserInfo user)
    {
        if (DisallowMakeCalendar)
        {
            return DavActionResult.FromStatus(HttpStatusCode.NotImplemented);
        }

        if (string.IsNullOrWhiteSpace(id))
        {
            return DavActionResult.FromStatus(HttpStatusCode.BadRequest);
        }

        if (_repository.GetCalendarById(id, user) != null)
        {
            return DavActionResult.Error(HttpStatusCode.MethodNotAllowed, D + "resource-must-be-null");
        }

        string name = null;
        try
        {
            name = ReadXml(request)?.Descendants(D + "displayname").Select(x => x.Value).FirstOrDefault();
        }
        catch (XmlException ex)
        {
            return new DavActionResult { Status = HttpStatusCode.BadRequest, Content = "Malformed XML body: " + ex.Message };
        }

        var calendar = _repository.CreateCalendar(id, string.IsNullOrWhiteSpace(name) ? id : name, user);
        var result = DavActionResult.FromStatus(HttpStatusCode.Created);
        result.Headers["Location"] = Paths(request).Calendar(calendar?.ID ?? id);
        return result;
    }

    /// <inheritdoc />
    public ActionResult Get(string id, string uid, HttpResponse response, IUserInfo user)
    {
        var calendar = string.IsNullOrEmpty(id) ? null : _repository.GetCalendarById(id, user);
        if (calendar == null)
        {
            return DavActionResult.FromStatus(HttpStatusCode.NotFound);
        }

        if (string.IsNullOrEmpty(uid))
        {
            var all = _repository.GetObjectsByFilter(calendar, null, user).OfType<EventDav>().ToList();
            var export = new CalendarDav { Method = Method.PUBLISH, Events = all };
            return new DavActionResult { Content = new CalendarSerializer().SerializeToString(export), ContentType = "text/calendar; charset=utf-8" };
        }

        var objectUid = CalDavPaths.ToUid(uid);
        var events = _repository.GetObjectByUid(calendar.ID, objectUid, user).OfType<EventDav>().ToList();
        if (events.Count == 0)
        {
            return DavActionResult.FromStatus(HttpStatusCode.NotFound);
        }

        var text = new CalendarSerializer().SerializeToString(new CalendarDav { Events = events });
        var table = new EtagTable(_repository.GetObjects(calendar, user).ToList());
        var result = new DavActionResult { Content = text, ContentType = "text/calendar; charset=utf-8" };
        result.Headers["ETag"] = table.GetEtag(objectUid) ?? EtagTable.ContentEtag(text);
        return result;
    }

    private ActionResult CalendarMultiGet(string id, XElement root, List<XName> requested, CalDavPaths paths, IUserInfo user)
    {
        var multiStatus = new DavMultiStatus();
        var tables = new Dictionary<string, (ICalendarInfo Calendar, EtagTable Table)>(StringComparer.Ordinal);
        foreach (var href in root.Elements(D + "href").Select(x => x.Value.Trim()).Where(x => x.Length > 0).Distinct())
        {
            if (!CalDavPaths.TryParseObjectHref(href, out var calendarId, out var uid))
            {
                multiStatus.AddStatus(href, HttpStatusCode.NotFound);
                continue;
            }

            if (!tables.TryGetValue(calendarId, out var entry))
            {
                var calendar = _repository.GetCalendarById(calendarId, user) ?? (string.IsNullOrEmpty(id) ? null : _repository.GetCalendarById(id, user));
                entry = (calendar, calendar == null ? null : new EtagTable(_repository.GetObjects(calendar, user).ToList()));
                tables[calendarId] = entry;
            }

            if (entry.Calendar == null)
            {
                multiStatus.AddStatus(href, HttpStatusCode.NotFound);
                continue;
            }

            var events = _repository.GetObjectByUid(entry.Calendar.ID, uid, user).OfType<EventDav>().ToList();
            if (events.Count == 0)
            {
                multiStatus.AddStatus(href, HttpStatusCode.NotFound);
                continue;
            }

            AddResource(multiStatus, ObjectResource.FromEvents(href, events, entry.Table), requested);
        }

        return multiStatus.ToResult();
    }

    private ActionResult CalendarQuery(string id, XElement root, List<XName> requested, CalDavPaths paths, IUserInfo user)
    {
        var calendar = string.IsNullOrEmpty(id) ? null : _repository.GetCalendarById(id, user);
        if (calendar == null)
        {
            return DavActionResult.FromStatus(HttpStatusCode.NotFound);
        }

        var filter = DevGroup.iCalendar.FilterDav.FilterDav.Parse(root.Element(C + "filter"));
        var table = new EtagTable(_repository.GetObjects(calendar, user).ToList());
        var multiStatus = new DavMultiStatus();
        foreach (var group in _repository.GetObjectsByFilter(calendar, filter, user).OfType<EventDav>()
                     .Where(x => !string.IsNullOrEmpty(x.UID)).GroupBy(x => x.UID, StringComparer.Ordinal))
        {
            AddResource(multiStatus, ObjectResource.FromEvents(paths.Object(calendar.ID, group.Key), group.ToList(), table), requested);
        }

        return multiStatus.ToResult();
    }

    private ActionResult SyncCollection(string id, XElement root, List<XName> requested, CalDavPaths paths, IUserInfo user)
    {
        var calendar = string.IsNullOrEmpty(id) ? null : _repository.GetCalendarById(id, user);
        if (calendar == null)
        {
            return DavActionResult.FromStatus(HttpStatusCode.NotFound);
        }

        var now = DateTime.UtcNow.Ticks;
        var tokenText = root.Element(D + "sync-token")?.Value?.Trim();
        long? since = null;
        if (!string.IsNullOrEmpty(tokenText))
        {
            if (!tokenText.StartsWith(SyncTokenPrefix, StringComparison.Ordinal)
                || !long.TryParse(tokenText[SyncTokenPrefix.Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks))
            {
                return DavActionResult.Error(HttpStatusCode.Forbidden, D + "valid-sync-token");
            }

            since = ticks;
        }

        var objects = _repository.GetObjects(calendar, user).ToList();
        var table = new EtagTable(objects);
        var multiStatus = new DavMultiStatus { SyncToken = SyncTokenPrefix + now.ToString(CultureInfo.InvariantCulture) };
        var needsData = requested.Contains(C + "calendar-data");
        foreach (var uid in table.Uids)
        {
            var change = table.GetChange(uid);
            if (since.HasValue && change.HasValue && change.Value.Ticks <= since.Value)
            {
                continue;
            }

            var href = paths.Object(calendar.ID, uid);
            if (needsData)
            {
                var events = _repository.GetObjectByUid(calendar.ID, uid, user).OfType<EventDav>().ToList();
                AddResource(multiStatus, ObjectResource.FromEvents(href, events, table), requested);
            }
            else
            {
                AddResource(multiStatus, new ObjectResource(href, table.GetEtag(uid), change, null), requested);
            }
        }

        if (since.HasValue)
        {
            foreach (var deleted in _repository.GetDeletedObjects(calendar, since.Value, user) ?? new List<EventDeleted>())
            {
                if (!string.IsNullOrEmpty(deleted.Uid) && !table.Contains(deleted.Uid))
                {
                    multiStatus.AddStatus(paths.Object(calendar.ID, deleted.Uid), HttpStatusCode.NotFound);
                }
            }
        }

        return multiStatus.ToResult();
    }

    private static void AddResource(DavMultiStatus multiStatus, IDavResource resource, List<XName> requested)
    {
        if (requested == null)
        {
            multiStatus.AddResponse(resource.Href, resource.DefaultProperties.Select(resource.GetProperty).Where(x => x != null), Enumerable.Empty<XName>());
            return;
        }

        var found = new List<XElement>();
        var missing = new List<XName>();
        foreach (var name in requested)
        {
            var value = resource.GetProperty(name);
            if (value != null)
            {
                found.Add(value);
            }
            else
            {
                missing.Add(name);
            }
        }

        multiStatus.AddResponse(resource.Href, found, missing);
    }

    private CalDavPaths Paths(HttpRequest request) => new(request, _settings.RoutePrefix);

    /// <summary>Depth header: 0, 1 or infinity (taken as 1); PROPFIND without it means infinity.</summary>
    private static int Depth(HttpRequest request)
    {
        var value = request.Headers["Depth"].ToString().Trim();
        return value == "0" ? 0 : 1;
    }

    /// <summary>Requested property names, or null for allprop / an empty body.</summary>
    private static List<XName> ReadPropFind(HttpRequest request, out ActionResult badRequest)
    {
        badRequest = null;
        try
        {
            var root = ReadXml(request)?.Root;
            if (root == null || root.Element(D + "allprop") != null || root.Element(D + "propname") != null)
            {
                return null;
            }

            return RequestedProperties(root.Element(D + "prop"));
        }
        catch (XmlException ex)
        {
            badRequest = new DavActionResult { Status = HttpStatusCode.BadRequest, Content = "Malformed XML body: " + ex.Message };
            return null;
        }
    }

    private static List<XName> RequestedProperties(XElement prop) =>
        prop?.Elements().Select(x => x.Name).Distinct().ToList();

    private static XDocument ReadXml(HttpRequest request)
    {
        var body = ReadBody(request);
        return string.IsNullOrWhiteSpace(body) ? null : XDocument.Parse(body);
    }

    /// <summary>Reads the request body as UTF-8 text (the controller actions are synchronous).</summary>
    private static string ReadBody(HttpRequest request)
    {
        if (request?.Body == null)
        {
            return string.Empty;
        }

        if (request.Body.CanSeek)
        {
            request.Body.Position = 0;
        }

        using var reader = new StreamReader(request.Body, Encoding.UTF8, true, 4096, leaveOpen: true);
        return reader.ReadToEndAsync().GetAwaiter().GetResult();
    }

    private XElement HrefProperty(XName name, string href) => new(name, new XElement(D + "href", href));

    private XElement PrivilegeSet(bool write)
    {
        var set = new XElement(D + "current-user-privilege-set",
            new XElement(D + "privilege", new XElement(D + "read")),
            new XElement(D + "privilege", new XElement(C + "read-free-busy")));
        if (write)
        {
            set.Add(new XElement(D + "privilege", new XElement(D + "write")),
                new XElement(D + "privilege", new XElement(D + "write-content")),
                new XElement(D + "privilege", new XElement(D + "write-properties")),
                new XElement(D + "privilege", new XElement(D + "bind")),
                new XElement(D + "privilege", new XElement(D + "unbind")));
        }

        return set;
    }

    /// <summary>Properties the principal, the home and the calendars share (discovery).</summary>
    private XElement CommonProperty(XName name, CalDavPaths paths, IUserInfo user)
    {
        if (name == D + "current-user-principal" || name == D + "principal-URL" || name == D + "owner")
        {
            return HrefProperty(name, paths.Principal(user.Id));
        }

        if (name == C + "calendar-home-set")
        {
            return HrefProperty(name, paths.Home);
        }

        if (name == C + "calendar-user-address-set")
        {
            return string.IsNullOrEmpty(user.Email) ? null : HrefProperty(name, "mailto:" + user.Email);
        }

        if (name == CS + "email-address-set")
        {
            return string.IsNullOrEmpty(user.Email) ? null : new XElement(name, new XElement(CS + "email-address", user.Email));
        }

        return null;
    }

    private sealed class PrincipalResource : IDavResource
    {
        private readonly CalDavLocalService _service;
        private readonly CalDavPaths _paths;
        private readonly IUserInfo _user;

        public PrincipalResource(CalDavLocalService service, CalDavPaths paths, IUserInfo user, string href)
        {
            _service = service;
            _paths = paths;
            _user = user;
            Href = href;
        }

        public string Href { get; }

        public IEnumerable<XName> DefaultProperties => new[]
        {
            D + "resourcetype", D + "displayname", D + "current-user-principal", D + "principal-URL", C + "calendar-home-set",
            C + "calendar-user-address-set",
        };

        public XElement GetProperty(XName name)
        {
            if (name == D + "resourcetype")
            {
                return new XElement(name, new XElement(D + "collection"), new XElement(D + "principal"));
            }

            if (name == D + "displayname")
            {
                return new XElement(name, _user.Name ?? _user.Login ?? _user.Id);
            }

            if (name == D + "current-user-privilege-set")
            {
                return _service.PrivilegeSet(false);
            }

            return _service.CommonProperty(name, _paths, _user);
        }
    }

    private sealed class HomeResource : IDavResource
    {
        private readonly CalDavLocalService _service;
        private readonly CalDavPaths _paths;
        private readonly IUserInfo _user;

        public HomeResource(CalDavLocalService service, CalDavPaths paths, IUserInfo user, string href)
        {
            _service = service;
            _paths = paths;
            _user = user;
            Href = href;
        }

        public string Href { get; }

        public IEnumerable<XName> DefaultProperties => new[]
        {
            D + "resourcetype", D + "displayname", D + "current-user-principal", C + "calendar-home-set", D + "current-user-privilege-set",
        };

        public XElement GetProperty(XName name)
        {
            if (name == D + "resourcetype")
            {
                return new XElement(name, new XElement(D + "collection"));
            }

            if (name == D + "displayname")
            {
                return new XElement(name, "Calendars");
            }

            if (name == D + "current-user-privilege-set")
            {
                return _service.PrivilegeSet(false);
            }

            return _service.CommonProperty(name, _paths, _user);
        }
    }

    private sealed class CalendarResource : IDavResource
    {
        private readonly CalDavLocalService _service;
        private readonly CalDavPaths _paths;
        private readonly IUserInfo _user;
        private readonly ICalendarInfo _calendar;
        private readonly EtagTable _table;

        public CalendarResource(CalDavLocalService service, CalDavPaths paths, IUserInfo user, ICalendarInfo calendar, EtagTable table)
        {
            _service = service;
            _paths = paths;
            _user = user;
            _calendar = calendar;
            _table = table;
            Href = paths.Calendar(calendar.ID);
        }

        public string Href { get; }

        public IEnumerable<XName> DefaultProperties => new[]
        {
            D + "resourcetype", D + "displayname", C + "calendar-description", CS + "getctag", D + "sync-token",
            C + "supported-calendar-component-set", D + "current-user-privilege-set", A + "calendar-color", D + "owner",
        };

        public XElement GetProperty(XName name)
        {
            if (name == D + "resourcetype")
            {
                return new XElement(name, new XElement(D + "collection"), new XElement(C + "calendar"));
            }

            if (name == D + "displayname")
            {
                return new XElement(name, _calendar.Name ?? _calendar.ID);
            }

            if (name == C + "calendar-description")
            {
                return string.IsNullOrEmpty(_calendar.Description) ? null : new XElement(name, _calendar.Description);
            }

            if (name == CS + "getctag" || name == D + "getetag")
            {
                return new XElement(name, _table.CollectionTag());
            }

            if (name == D + "sync-token")
            {
                return new XElement(name, SyncTokenPrefix + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture));
            }

            if (name == D + "getlastmodified")
            {
                return new XElement(name, _calendar.LastModified.ToUniversalTime().ToString("R", CultureInfo.InvariantCulture));
            }

            if (name == C + "supported-calendar-component-set")
            {
                return new XElement(name, new XElement(C + "comp", new XAttribute("name", "VEVENT")));
            }

            if (name == C + "supported-calendar-data")
            {
                return new XElement(name, new XElement(C + "calendar-data", new XAttribute("content-type", "text/calendar"), new XAttribute("version", "2.0")));
            }

            if (name == D + "supported-report-set")
            {
                return new XElement(name,
                    new[] { C + "calendar-multiget", C + "calendar-query", D + "sync-collection" }
                        .Select(r => new XElement(D + "supported-report", new XElement(D + "report", new XElement(r)))));
            }

            if (name == D + "current-user-privilege-set")
            {
                return _service.PrivilegeSet(_calendar.HasWriteAccess);
            }

            if (name == A + "calendar-color")
            {
                return string.IsNullOrEmpty(_calendar.Color) ? null : new XElement(name, _calendar.Color);
            }

            return _service.CommonProperty(name, _paths, _user);
        }
    }

    private sealed class ObjectResource : IDavResource
    {
        private readonly string _etag;
        private readonly DateTime? _changed;
        private readonly string _data;

        public ObjectResource(string href, string etag, DateTime? changed, string data)
        {
            Href = href;
            _etag = etag;
            _changed = changed;
            _data = data;
        }

        /// <summary>The events of one UID as a resource with their iCalendar text.</summary>
        public static ObjectResource FromEvents(string href, List<EventDav> events, EtagTable table)
        {
            var ordered = events.OrderBy(x => x.RecurrenceId.HasValue).ThenBy(x => x.RecurrenceId).ToList();
            var data = new CalendarSerializer().SerializeToString(new CalendarDav { Events = ordered });
            var uid = ordered[0].UID;
            var changed = table?.GetChange(uid) ?? ordered.Max(x => x.LastModified);
            var etag = table?.GetEtag(uid) ?? EtagTable.ContentEtag(data);
            return new ObjectResource(href, etag, changed, data);
        }

        public string Href { get; }

        public IEnumerable<XName> DefaultProperties => new[] { D + "getetag", D + "getcontenttype", D + "resourcetype", D + "getlastmodified" };

        public XElement GetProperty(XName name)
        {
            if (name == D + "getetag")
            {
                return _etag == null ? null : new XElement(name, _etag);
            }

            if (name == D + "getcontenttype")
            {
                return new XElement(name, "text/calendar; charset=utf-8; component=vevent");
            }

            if (name == D + "resourcetype")
            {
                return new XElement(name);
            }

            if (name == D + "getlastmodified")
            {
                return _changed.HasValue && _changed.Value > DateTime.MinValue
                    ? new XElement(name, DateTime.SpecifyKind(_changed.Value, DateTimeKind.Utc).ToString("R", CultureInfo.InvariantCulture))
                    : null;
            }

            if (name == C + "calendar-data")
            {
                return _data == null ? null : new XElement(name, _data);
            }

            return null;
        }
    }
}
