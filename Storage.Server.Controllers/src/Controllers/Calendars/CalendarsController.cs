/*
 * Exposes the signed-in user's calendars over HTTP: listing, sidebar visibility, deletion,
 * clearing, saving, activation, event retrieval, time zones and view period. Every action acts on
 * behalf of CurrentUser from the base controller and hands the work to injected repository and
 * service objects. Visibility endpoints check their input before calling the visibility service.
 * The settings view reuses the list produced for the settings screen and reshapes each entry
 * through MapToSettingsModel.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Models.Calendars;
using Storage.Server.Dal;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Events.Entities;
using Storage.Server.Dal.Calendars.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;

namespace Storage.Server.Controllers.Controllers.Calendars;

[ApiController]
[Route("api/v1/[controller]")]
[Authorize]
public sealed class CalendarsController(
	ICalendarRepository calendarRepository,
	IAccessRightsService accessRightsService,
	IEventService eventService,
	ICalendarService calendarService,
	ICalendarListVisibilityService calendarListVisibilityService,
	ISessionProvider sessionProvider) : BaseController
{
	private readonly ICalendarRepository _calendarRepository = calendarRepository;
	private readonly IAccessRightsService _accessRightsService = accessRightsService;
	private readonly IEventService _eventService = eventService;
	private readonly ICalendarService _calendarService = calendarService;
	private readonly ICalendarListVisibilityService _calendarListVisibilityService = calendarListVisibilityService;
	private readonly ISessionProvider _sessionProvider = sessionProvider;

	[HttpGet]
	public IEnumerable<CalendarModel> Items()
	{
		var calendars = _calendarListVisibilityService.GetConnectedCalendarsForSidebar(CurrentUser);

		// Sorts by the tuple (Type, Name), so calendars are grouped by type first and then ordered
		// by name within each type.
		return calendars.OrderBy(x => (x.Type, x.Name));
	}


	[HttpGet("connected")]
	public IActionResult GetConnectedCalendars([FromQuery] bool? onlyVisibleInList)
	{
		var calendars = _calendarListVisibilityService.GetConnectedCalendarsForSettings(CurrentUser);

		// Only an explicit true filters; a missing or false parameter returns every connected
		// calendar, hidden ones included.
		if (onlyVisibleInList == true)
		{
			calendars = [.. calendars.Where(x => !x.IsHiddenInList)];
		}

		return Ok(calendars);
	}

	[HttpGet("connected/settings")]
	public IActionResult GetConnectedCalendarsSettings()
	{
		var calendars = _calendarListVisibilityService.GetConnectedCalendarsForSettings(CurrentUser);
		var settings = calendars
			.Select(MapToSettingsModel)
			.ToList();

		return Ok(settings);
	}

	[HttpPatch("connected/{calendarId:long}/list-visibility")]
	public IActionResult UpdateCalendarListVisibility(
		long calendarId,
		[FromBody] UpdateCalendarListVisibilityRequest request)
	{
		// Zero and negative ids are rejected before the service is called, and the ApiException
		// carries an IncorrectValue status.
		if (calendarId <= 0)
		{
			throw new ApiException(ApiStatusCode.IncorrectValue, "Calendar id must be filled.");
		}

		if (request == null)
		{
			throw new ApiException(ApiStatusCode.IncorrectValue, "Request body must be filled.");
		}

		_calendarListVisibilityService.UpdateCalendarListVisibility(CurrentUser, calendarId, request.IsHiddenInList);
		return NoContent();
	}

	[HttpPatch("connected/list-visibility")]
	public IActionResult BulkUpdateCalendarListVisibility([FromBody] BulkUpdateCalendarListVisibilityRequest request)
	{
		if (request == null)
		{
			throw new ApiException(ApiStatusCode.IncorrectValue, "Request body must be filled.");
		}

		// A missing or empty item list is a no-op that still answers 204, and the service is not
		// called.
		if (request.Items == null || request.Items.Count == 0)
		{
			return NoContent();
		}

		// Every item is checked before any update is built, so one null item or non-positive id
		// rejects the whole batch and nothing is written.
		foreach (var item in request.Items)
		{
			if (item == null)
			{
				throw new ApiException(ApiStatusCode.IncorrectValue, "Item must be filled.");
			}

			if (item.CalendarId <= 0)
			{
				throw new ApiException(ApiStatusCode.IncorrectValue, "Calendar id must be filled.");
			}
		}

		var updates = request.Items
			.Select(item => new CalendarListVisibilityItem
			{
				CalendarId = item.CalendarId,
				IsHiddenInList = item.IsHiddenInList,
			})
			.ToList();

		_calendarListVisibilityService.BulkUpdateCalendarListVisibility(CurrentUser, updates);
		return NoContent();
	}

	[HttpDelete]
	public IActionResult Delete(int id)
	{
		// The id comes from the query string and the response is always true; any failure has to
		// surface from the service.
		_calendarService.DeleteCalendar(id, CurrentUser);
		return Ok(true);
	}

	[HttpGet("Clear")]
	public IActionResult Clear(int id)
	{
		var calendars = _calendarService.GetAvailableCalendars(CurrentUser);
		// Only calendars the user has available can be cleared, so an id the user cannot see gives
		// the same 404 as one that does not exist.
		if (calendars.ContainsKey(id))
		{
			var calendar = calendars[id];
			_calendarService.Clear(calendar, CurrentUser);
			return Ok(true);
		}

		return NotFound($"Calendar {id} for user not found");
	}

	[HttpPost("Save")]
	public IActionResult Save([FromBody] Calendar calendar)
	{
		if (calendar == null)
		{
			return BadRequest();
		}

		// The using declaration disposes the session when the method returns, after Save has
		// finished with it.
		using var session = _sessionProvider.Get();
		calendar = _calendarService.Save(calendar, CurrentUser, session);

		return Ok(calendar);
	}

	[HttpPost("Activate")]
	public IActionResult Activate([FromBody] CalendarRequestData request)
	{
		ArgumentNullException.ThrowIfNull(request, nameof(request));

		if (!request.Ids.FastAny())
		{
			return BadRequest();
		}

		// Without a status the calendars are enabled, but a caller can send another status and
		// change them to that one instead.
		var status = request.Status ?? CalendarStatus.Enabled;
		_calendarRepository.UpdateStatus(request.Ids.ToList(), CurrentUser, status);

		return Ok();
	}

	[HttpPost("Events")]
	public IEnumerable<EventDataModel> Events([FromBody] CalendarRequestData request)
	{
		ArgumentNullException.ThrowIfNull(request, nameof(request));
		var calendarIds = new List<long>();
		// With no ids, events come from every calendar available to the user. With ids, each one
		// is checked for read rights and any id without them is dropped without an error.
		if (!request.Ids.FastAny())
		{
			calendarIds = _calendarService.GetAvailableCalendars(CurrentUser).Keys.ToList();
		}
		else
		{
			foreach (var calendarId in request.Ids)
			{
				if (_accessRightsService.HasRights(calendarId, CurrentIdentity.User, EntityTypes.Calendar, AccessType.Read))
				{
					calendarIds.Add(calendarId);
				}
			}
		}

		return _eventService.Get(new GetEventRequest
		{
			CalendarIds = calendarIds,
			User = CurrentIdentity.User,
			StartDate = request.StartDate,
			EndDate = request.EndDate
		});
	}

	[HttpGet("Timezones")]
	public IActionResult GetTimezones()
	{
		return Ok(_calendarService.GetTimeZones());
	}

	[HttpPut("View")]
	public IActionResult UpdateViewPeriod(CalendarViewPeriod viewPeriod)
	{
		// The view period is applied to all of the user's calendars at once, not to one calendar.
		_calendarService.UpdateAllCalendarsViewPeriod(CurrentUser, viewPeriod);

		return Ok();
	}

	private static ConnectedCalendarSettingsModel MapToSettingsModel(CalendarModel calendar)
	{
		// Provider and AccountEmail are always null here, and CanHideFromList is always true
		// whatever the calendar.
		return new ConnectedCalendarSettingsModel
		{
			Id = calendar.Id,
			Title = calendar.Name,
			Provider = null,
			AccountEmail = null,
			Color = calendar.Color,
			IsHiddenInList = calendar.IsHiddenInList,
			CanHideFromList = true
		};
	}

}
