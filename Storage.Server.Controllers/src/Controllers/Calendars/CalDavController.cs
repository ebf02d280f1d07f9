/*
 * Serves CalDAV requests both under the api/v1/[controller] prefix and at the site root, which is
 * why several actions repeat the same verb on overlapping routes. Each action follows one pattern.
 * It builds a DavUserInfo from CurrentUser, asks ICalDavLocalService.CheckNeedAuthentication
 * whether the request must be refused, and returns that result if it is non-null. Otherwise the
 * action hands the request to the local service or the calendar service. GetWellKnown is the
 * exception: it builds its XML discovery document itself, using the WebDAV base URL read from
 * message settings.
 */
using Microsoft.AspNetCore.Mvc;
using System.Globalization;
using System.Net;
using System.Xml.Linq;
using DevGroup.iCalendar.CalDav.Server.Interfaces;
using Storage.Server.Common;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Models.WebDav;
using Storage.Server.Services.Impl.Events;

namespace Storage.Server.Controllers.Controllers.Calendars;

/// <summary>
/// CalDav сервер
/// </summary>
[ApiController]
[Route ("api/v1/[controller]")]
[Route ("")]
public class CalDavController : BaseController
{
	/// <summary>
	/// Produces nearly every protocol response here, including the authentication refusal, OPTIONS,
	/// PROPFIND, REPORT, PUT, DELETE and MKCALENDAR results.
	/// </summary>
	private readonly ICalDavLocalService _calDavLocalService;
	private readonly IDavCalendarService _calendarService;
	/// <summary>
	/// Read only in GetWellKnown, to get the base URL used in the discovery document's XML
	/// namespaces.
	/// </summary>
	private readonly IMessageSettingsService _messageSettingsService;

	/// <summary>
	/// CalDav сервер
	/// </summary>
	public CalDavController (ICalDavLocalService calDavLocalService, IDavCalendarService calendarService, IMessageSettingsService messageSettingsService)
	{
		_calDavLocalService = calDavLocalService;
		_calendarService = calendarService;
		_messageSettingsService = messageSettingsService;
	}

	/// <summary>
	/// HEAD
	/// </summary>
	[HttpHead]
	[Route ("{*path}")]
	[Route ("")]
	[ApiExplorerSettings (IgnoreApi = true)]
	public ActionResult Head ()
	{
		// HEAD answers with the same OptionsData result as OPTIONS, so both verbs report the same
		// capabilities.
		var user = DavUserInfo.Create (CurrentUser);

		// A non-null result from CheckNeedAuthentication means the request is refused, and the `is
		// { }` pattern both tests and captures it. A null result lets processing continue.
		if (_calDavLocalService.CheckNeedAuthentication (user) is { } permissionDenied)
		{
			return permissionDenied;
		}

		return _calDavLocalService.OptionsData (Request, user);
	}

	/// <summary>
	/// Проверка работы сервера
	/// </summary>
	[HttpOptions]
	[Route ("{*path}")]
	[Route ("")]
	[ApiExplorerSettings (IgnoreApi = true)]
	public ActionResult<string> Options ()
	{
		var user = DavUserInfo.Create (CurrentUser);

		if (_calDavLocalService.CheckNeedAuthentication (user) is { } permissionDenied)
		{
			return permissionDenied;
		}

		return _calDavLocalService.OptionsData (Request, user);
	}

	/// <summary>
	/// Проверка данных по определенному пользователю
	/// </summary>
	/// <param name="id">Id пользователя</param>
	[AcceptVerbs ("PROPFIND")]
	[Route ("events")]
	[Route ("events/{id}")]
	[ApiExplorerSettings (IgnoreApi = true)]
	[Route ("{id}")]
	public IActionResult PropFind ([FromRoute] string id = null)
	{
		var user = DavUserInfo.Create (CurrentUser);

		if (_calDavLocalService.CheckNeedAuthentication (user) is { } permissionDenied)
		{
			return permissionDenied;
		}

		// id is null when the request arrives on the plain "events" route, and PropFindData
		// receives it as is.
		var properties = _calDavLocalService.PropFindData (id, Request, user);
		return properties;
	}

	/// <summary>
	/// Проверка свойств по определенному пользователю
	/// </summary>
	/// <param name="id">Id пользователя</param>
	[AcceptVerbs ("PROPPATCH")]
	[Route ("events/{id}")]
	[ApiExplorerSettings (IgnoreApi = true)]
	[Route ("{id}")]
	public IActionResult Proppatch ([FromRoute] string id = null)
	{
		var user = DavUserInfo.Create (CurrentUser);

		if (_calDavLocalService.CheckNeedAuthentication (user) is { } permissionDenied)
		{
			return permissionDenied;
		}

		// Responds with the same PropFindData result that PropFind builds for this id and request.
		var properties = _calDavLocalService.PropFindData (id, Request, user);
		return properties;
	}

	/// <summary>
	/// Получение информации по текущему пользователю
	/// </summary>
	[ApiExplorerSettings (IgnoreApi = true)]
	[AcceptVerbs ("PROPFIND")]
	[Route ("principals/{id}")]
	[Route ("principals")]
	public IActionResult UserPrincipals ()
	{
		_ = CurrentUser;
		var user = DavUserInfo.Create (CurrentUser);

		if (_calDavLocalService.CheckNeedAuthentication (user) is { } permissionDenied)
		{
			return permissionDenied;
		}

		// Principal lookups are not tied to a route id, so an empty id is passed even when the
		// "principals/{id}" route matched.
		var properties = _calDavLocalService.PropFindData (string.Empty, Request, user);
		return properties;
	}

	/// <summary>
	/// Точка входа для проверки работы сервера
	/// </summary>
	/// <returns></returns>
	[ApiExplorerSettings (IgnoreApi = true)]
	[AcceptVerbs ("PROPFIND")]
	[Route (".well-known")]
	public IActionResult WellKnown ()
	{
		return GetWellKnown ();
	}

	/// <summary>
	/// Получение информации по текущему пользователю
	/// </summary>
	[ApiExplorerSettings (IgnoreApi = true)]
	[AcceptVerbs ("PROPFIND")]
	[Route ("calendar/dav/{username}/user/")]
	public IActionResult UserInfo ([FromQuery] string username)
	{
		// Returns the same discovery document as WellKnown. The username value is not passed on
		// and does not change the response.
		return GetWellKnown ();
	}

	/// <summary>
	/// Shared by WellKnown, UserInfo and an id-less GET. It still runs the authentication check
	/// before building any XML.
	/// </summary>
	IActionResult GetWellKnown ()
	{
		// ReSharper disable once UnusedVariable
		var user = CurrentUser;
		var webDavUser = DavUserInfo.Create (CurrentUser);

		if (_calDavLocalService.CheckNeedAuthentication (webDavUser) is { } permissionDenied)
		{
			return permissionDenied;
		}

		// If the setting holds "{url}", the default namespace becomes "{url}/ns/" and the cs
		// prefix becomes "{url}/".
		var webDavUrl = _messageSettingsService.GetDefault (MessageKeys.WebDavUrl, MessageKeys.WebDavUrlDefault);
		// The string must parse as well-formed XML. A base URL containing characters such as an
		// unescaped ampersand or a quote makes Parse throw instead of returning a response. The
		// embedded XML comments are kept as comment nodes in the document.
		var document = XDocument.Parse (
			$@"<?xml version=""1.0"" encoding=""UTF-8""?>" +
			$@"<caldav xmlns=""{webDavUrl}/ns/"">  " +
			$@"<response xmlns:cs=""{webDavUrl}/""/> " +
			@" <displayname>Example CalDAV Server</displayname> " +
			@" <productname>CalDAV Example Server</productname> " +
			@" <!-- Commonly used URIs --> " +
			@" <principaluri>/api/v1/caldav/principals/</principaluri>  " +
			@"<resourcetype/> " +
			@"<calendarobject/>  " +
			@"<collection/> " +
			@" <multidayevent/>    <!-- Optional URIs --> " +
			@" <calendarwellknown>/api/v1/caldav/calendars/</calendarwellknown>  " +
			@" <!-- <aclwellknown>/api/v1/webdav/.well-known/acl/</aclwellknown -->  " +
			@"<timezone>Europe/Moscow</timezone>  " +
			@"</caldav>"
		);

		// Sent as 207 Multi-Status with a text/xml content type, the status a PROPFIND client
		// expects.
		var result = new CalDavResult
		{
			Content = document,
			Status = HttpStatusCode.MultiStatus,
			ContentType = "text/xml"
		};

		return result;
	}

	/// <summary>
	/// Проверка событий календаря
	/// </summary>
	[AcceptVerbs ("PROPFIND")]
	[Route ("calendars")]
	[Route ("calendars/{user}")]
	[ApiExplorerSettings (IgnoreApi = true)]
	public IActionResult PropFindCalendars ()
	{
		// ReSharper disable once UnusedVariable
		var user = CurrentUser;
		var webDavUser = DavUserInfo.Create (CurrentUser);

		if (_calDavLocalService.CheckNeedAuthentication (webDavUser) is { } permissionDenied)
		{
			return permissionDenied;
		}

		// The {user} route value is not read; the calendar list is built from the request and the
		// authenticated user only.
		var properties = _calDavLocalService.PropFindDataCalendars (Request, webDavUser);
		return properties;
	}

	/// <summary>
	/// Проверка событий календаря
	/// </summary>
	/// <param name="id">Id пользователя</param>
	[Route ("")]
	[Route ("{id}")]
	[Route ("events/{id}")]
	[HttpGet]
	public IActionResult PropGet ([FromRoute] string id = null)
	{
		// A GET with no id, at the root or at the bare prefix, returns the discovery document
		// rather than calendar items. That path still checks authentication inside GetWellKnown.
		if (string.IsNullOrEmpty (id))
		{
			return GetWellKnown ();
		}

		var webDavUser = DavUserInfo.Create (CurrentUser);

		if (_calDavLocalService.CheckNeedAuthentication (webDavUser) is { } permissionDenied)
		{
			return permissionDenied;
		}

		// Items are looked up by the route id for the current user and serialized by Ok.
		var events = _calendarService.GetCalendarItems (id, webDavUser);
		return Ok (events);
	}

	/// <summary>
	/// Проверка событий календаря
	/// </summary>
	[AcceptVerbs ("PROPFIND")]
	[Route ("")]
	[ApiExplorerSettings (IgnoreApi = true)]
	public IActionResult PropFind2 ()
	{
		var webDavUser = DavUserInfo.Create (CurrentUser);

		if (_calDavLocalService.CheckNeedAuthentication (webDavUser) is { } permissionDenied)
		{
			return permissionDenied;
		}

		// Handles a PROPFIND on the empty route with the same calendar listing as
		// PropFindCalendars.
		var properties = _calDavLocalService.PropFindDataCalendars (Request, webDavUser);
		return properties;
	}

	/// <summary>
	/// Проверка событий календаря
	/// </summary>
	/// <param name="id">Id события</param>
	[AcceptVerbs ("REPORT")]
	[ApiExplorerSettings (IgnoreApi = true)]
	[Route ("{id}")]
	[Route ("calendars/{id}")]
	[Route ("events")]
	[Route ("events/{id}")]
	public async Task<ActionResult<string>> Report ([FromRoute] string id)
	{
		var webDavUser = DavUserInfo.Create (CurrentUser);

		if (_calDavLocalService.CheckNeedAuthentication (webDavUser) is { } permissionDenied)
		{
			return permissionDenied;
		}

		// id is null when the plain "events" route matched.
		var properties = _calDavLocalService.ReportData (id, Request, webDavUser);
		return properties;
	}

	/// <summary>
	/// Удаление события
	/// </summary>
	/// <param name="calendarUid">Id события</param>
	/// <param name="objectUid">Outlook id события</param>
	[HttpDelete]
	[Route ("{calendarUid}/{objectUid}")]
	public async Task<IActionResult> Delete ([FromRoute] string calendarUid, [FromRoute] string objectUid)
	{
		var webDavUser = DavUserInfo.Create (CurrentUser);

		if (_calDavLocalService.CheckNeedAuthentication (webDavUser) is { } permissionDenied)
		{
			return permissionDenied;
		}

		// Strips every ".ics" occurrence from the object id: "abc.ics" becomes "abc", and
		// "a.icsb.ics" becomes "ab".
		var result = _calDavLocalService.DeleteData (calendarUid, objectUid.Replace (".ics", ""), webDavUser);
		return result;
	}

	/// <summary>
	/// Добавление события
	/// </summary>
	/// <param name="calendarUid">Id события</param>
	/// <param name="objectUid">Outlook id события</param>
	[HttpPut]
	[Consumes ("text/calendar")]
	[Route ("{calendarUid}/{objectUid}")]
	[ApiExplorerSettings (IgnoreApi = true)]
	public IActionResult Put ([FromRoute] string calendarUid, [FromRoute] string objectUid)
	{
		var webDavUser = DavUserInfo.Create (CurrentUser);

		if (_calDavLocalService.CheckNeedAuthentication (webDavUser) is { } permissionDenied)
		{
			return permissionDenied;
		}

		// Unlike Delete, this passes objectUid exactly as received, so any ".ics" suffix is kept.
		var result = _calDavLocalService.PutData (calendarUid, objectUid, Request, webDavUser);
		return result;
	}

	/// <summary>
	/// Создание календаря
	/// </summary>
	/// <param name="id">Id календаря</param>
	/// <param name="uid">Outlook id календаря</param>
	[AcceptVerbs ("MKCALENDAR")]
	[Route ("{id}/{uid}")]
	[Route ("events/{id}/{uid}")]
	[Route ("events/{id}")]
	[Route ("{id}")]
	[ApiExplorerSettings (IgnoreApi = true)]
	public async Task<IActionResult> MkCalendar (string id, string uid = null)
	{
		var webDavUser = DavUserInfo.Create (CurrentUser);

		if (_calDavLocalService.CheckNeedAuthentication (webDavUser) is { } permissionDenied)
		{
			return permissionDenied;
		}

		// Checked after authentication, so an unauthenticated client gets the refusal result
		// rather than 501.
		if (_calDavLocalService.DisallowMakeCalendar)
		{
			return NotImplemented ();
		}

		// Only id is passed; the uid route value does not reach MakeCalendar.
		var result = _calDavLocalService.MakeCalendar (id, Request, webDavUser);
		return result;
	}

	/// <summary>
	/// Dispatches on the HTTP method name. Upper-casing with the invariant culture lets lower-case
	/// or mixed-case verbs match the cases below.
	/// </summary>
	ActionResult Index (string id, string uid)
	{
		// ReSharper disable once UnusedVariable
		var user = CurrentUser;
		var webDavUser = DavUserInfo.Create (CurrentUser);

		if (_calDavLocalService.CheckNeedAuthentication (webDavUser) is { } permissionDenied)
		{
			return permissionDenied;
		}

		switch (Request.Method.ToUpper (CultureInfo.InvariantCulture))
		{
			case "OPTIONS":
				return _calDavLocalService.OptionsData (Request, webDavUser);

			case "PROPFIND":
				return _calDavLocalService.PropFindData (id, Request, webDavUser);

			case "REPORT":
				return _calDavLocalService.ReportData (id, Request, webDavUser);

			case "DELETE":
				// The same id is used both as the calendar id and as the object id.
				return _calDavLocalService.DeleteData (id, id, webDavUser);

			case "PUT":
				return _calDavLocalService.PutData (id, uid, Request, webDavUser);

			case "MKCALENDAR":
				if (_calDavLocalService.DisallowMakeCalendar)
				{
					return NotImplemented ();
				}

				return _calDavLocalService.MakeCalendar (id, Request, webDavUser);

			case "GET":
				// Receives the Response object, so the service can write to the HTTP response
				// directly.
				return _calDavLocalService.Get (id, uid, Response, webDavUser);

			default:
				return NotImplemented ();
		}
	}

	/// <summary>
	/// Returns a bare 501 Not Implemented CalDavResult with no content. It is reached when making
	/// calendars is disallowed and for unknown verbs in Index.
	/// </summary>
	[ApiExplorerSettings (IgnoreApi = true)]
	ActionResult NotImplemented () => new CalDavResult { Status = HttpStatusCode.NotImplemented };
}
