/*
 * Exposes calendar event endpoints under api/v1/Events, available only to authorized callers.
 * Actions check their inputs, return 400 when a check fails, and otherwise pass the request and
 * CurrentUser from BaseController to the event service, the counter proposal service, the
 * repositories or the notification dispatcher. Several actions open a session context from
 * ISessionProvider in a using block, so it is disposed once the call returns or throws. All-day
 * events are handled in two directions: Save stores them as midnight to the next midnight, while
 * GetEvent, GetEventList and Search turn the stored end back into an inclusive end one second
 * before midnight through ValidateIsAllDay.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Models.Events;
using Storage.Server.Dal;
using Storage.Server.Dal.Events;
using Storage.Server.Services;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Impl.Events;
using Storage.Server.Services.Impl.Mappings;

namespace Storage.Server.Controllers.Controllers.Calendars;

/// <summary> EventController </summary>
[Authorize]
[Route("api/v1/[controller]")]
public class EventsController : BaseController
{
    private readonly IEventService _eventService;

    private readonly ICalendarEventNotificationDispatcher _notificationDispatcher;

    private readonly IEventCounterProposalService _eventCounterProposalService;

    /// <summary>
    /// Each call to Get yields a session context that the calling action owns and disposes through
    /// its using block.
    /// </summary>
    private readonly ISessionProvider _sessionProvider;

    private readonly IEventCounterProposalRepository _eventCounterProposalRepository;

    private readonly IEventRepository _eventRepository;

    /// <summary>
    /// Used only when building the counter proposal view, to sanitize text that came from stored
    /// comments and event fields.
    /// </summary>
    private readonly IXssProtectionService _xssProtectionService;

    public EventsController(
        IEventService eventService,
        IEventCounterProposalService eventCounterProposalService,
        ISessionProvider sessionProvider,
        IEventCounterProposalRepository eventCounterProposalRepository,
        IEventRepository eventRepository,
        ICalendarEventNotificationDispatcher notificationDispatcher, 
        IXssProtectionService xssProtectionService)
    {
        _eventService = eventService;
        _eventCounterProposalService = eventCounterProposalService;
        _sessionProvider = sessionProvider;
        _eventCounterProposalRepository = eventCounterProposalRepository;
        _eventRepository = eventRepository;
        _notificationDispatcher = notificationDispatcher;
        _xssProtectionService = xssProtectionService;
    }

    /// <summary> Save </summary>
    [HttpPost]
    [Route("Save")]
    public IActionResult Save([FromBody] EventDataModel request)
    {
        if (request == null)
        {
            return BadRequest("Request is null");
        }

        // Only StartDate is required here; a missing EndDate is filled in below for all-day events
        // and otherwise passed on unchanged.
        if (request.StartDate == null)
        {
            return BadRequest("Start date is null");
        }

        // All-day events are saved with an exclusive end at the next midnight. For example, a
        // start at 10:30 on day D with no end becomes D 00:00 to D+1 00:00, and an end on day D+2
        // becomes D+3 00:00. Because StartDate is truncated first, a missing EndDate falls back to
        // the already truncated start.
        if (request.IsAllDay.HasValue && request.IsAllDay.Value)
        {
            request.StartDate = request.StartDate.Value.Date;
            request.EndDate = (request.EndDate ?? request.StartDate).Value.Date.AddDays(1);
        }

        // Mapping happens after the all-day adjustment, so the detail carries the normalized
        // dates.
        var evt = request.ToEventDetail();

        var result = _eventService.Save(new SaveEventDetailRequest
        {
            EventData = evt,
            SaveType = request.SaveType,
            CurrentUser = CurrentUser,
            AttendingType = request.ParticipantInfo?.AttendingType,
            Notifications = request.Notifications,
        });

        return Ok(result.MapDetails());
    }

    /// <summary> Create new exception </summary>
    [HttpPost]
    [Route("AddException")]
    public IActionResult AddException([FromBody] EventExceptionModel request)
    {
        // A null body throws here instead of returning a 400 response, unlike Save.
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        if (request.EventId <= 0)
        {
            return BadRequest("Event ID can not be less or equal zero");
        }

        if (request.StartDate == null)
        {
            return BadRequest("StartDate can not be null");
        }

        var result = _eventService.AddException(request, CurrentUser);

        // When the service returns null, an empty EventException is sent instead, so the response
        // body is always an object.
        return Ok(result != null 
            ? result
            : new EventException());
    }

    /// <summary> Get event </summary>
    [HttpGet]
    [Route("")]
    public EventDataModel GetEvent([FromQuery] long id, [FromQuery] DateTime? date = null)
    {
        // Only the first matching event is used. The optional date goes through a ToUniversalTime
        // extension written for nullable DateTime. If nothing matches, null is returned, which
        // ASP.NET Core sends by default as 204 No Content.
        var data = _eventService.Get(new GetEventRequest
        { 
            EventId = id, 
            User = CurrentUser, 
            StartDate = date.ToUniversalTime() 
        })
           .FirstOrDefault();

        if (data != null)
        {
            ValidateIsAllDay(data);
        }
        
        return data;

    }

    /// <summary> Is busy </summary>
    [HttpGet]
    [Route("IsBusy")]
    public IActionResult IsBusy(long contactId, DateTime startDate, DateTime endDate, long? excludeEventId = null)
    {
        // Wraps the single contact into the POST model, so both IsBusy routes share the null check
        // and the user assignment below.
        return IsBusy(new IsBusyRequest
        {
            ContactIds = [contactId],
            EndDate = endDate,
            StartDate = startDate,
            ExcludeEventId = excludeEventId
        });
    }

    /// <summary> Is busy </summary>
    [HttpPost]
    [Route("IsBusy")]
    public IActionResult IsBusy([FromBody] IsBusyRequest request)
    {
        if (request == null)
        {
            return BadRequest();
        }

        // Any User value sent in the body is replaced with the authenticated user before the check
        // runs.
        request.User = CurrentUser;

        var result = _eventService.CheckIsBusy(request);
        return Ok(result);

    }

    /// <summary> Change Calendar </summary>
    [HttpPut]
    [Route("ChangeCalendar")]
    public IActionResult ChangeCalendar([FromQuery] long id, [FromQuery] long calendarId)
    {
        // The service takes the calendar id first and the event id second, which is the reverse of
        // the query parameter order, so the two must not be swapped.
        _eventService.ChangeCalendar(calendarId, id, CurrentUser);
        return Ok(true);
    }

    /// <summary> Change Owner </summary>
    [HttpPut]
    [Route("ChangeOwner")]
    public IActionResult ChangeOwner([FromQuery] long id, [FromQuery] long userId)
    {
        // The argument order is reversed here as well: the new owner's user id comes first, then
        // the event id.
        _eventService.ChangeOwner(userId, id, CurrentUser);
        return Ok(true);
    }

    /// <summary> Delete </summary>
    [HttpDelete]
    [Route("")]
    public bool Delete([FromQuery] long id)
    {
        // Returns true as soon as the service call completes without throwing, and the session is
        // disposed afterwards.
        using (var sessionContext = _sessionProvider.Get())
        {
            _eventService.Delete(id, CurrentUser, sessionContext);
            return true;
        }
    }

    /// <summary> Cancel </summary>
    [HttpPost]
    [Route("Cancel")]
    public IActionResult Cancel([FromBody] CancelEventRequestData request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        if (request == null || request.EventId <= 0)
        {
            return BadRequest($"EventId can not be less or equal zero");
        }
        

        using (var sessionContext = _sessionProvider.Get())
        {
            // A missing RecurrenceId stays null, and a given one is converted to UTC before it is
            // passed on.
            _eventService.Cancel(
                request.EventId, 
                request.RecurrenceId?.ToUniversalTime(), 
                CurrentUser, sessionContext);
            return Ok();
        }
    }

    /// <summary> Restore </summary>
    [HttpPost]
    [Route("Restore")]
    public IActionResult Restore([FromBody] RestoreEventRequestData request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        if (request == null || request.DetailId <= 0)
        {
            return BadRequest($"DetailId can not be less or equal zero");
        }

        using (var sessionContext = _sessionProvider.Get())
        {
            // NewStartDate is optional and is converted to UTC only when present. The final
            // argument is always true from this endpoint.
            var result = _eventService
                .Restore(request.DetailId, request.NewStartDate?.ToUniversalTime(), 
                    CurrentUser, sessionContext, true);
            return Ok(result);
        }
    }

    /// <summary> Resend invitations </summary>
    [HttpPost]
    [Route("{eventId}/resend-invitations")]
    public IActionResult ResendInvitations([FromRoute] long eventId, [FromQuery] long? contactId = null)
    {
        if (eventId <= 0)
        {
            return BadRequest("EventId must be greater than zero");
        }

        using (var sessionContext = _sessionProvider.Get())
        {
            // When contactId is omitted, null is passed to the service.
            _eventService.ResendInvitations(eventId, contactId, CurrentUser, sessionContext);
            return Ok();
        }
    }

    [HttpPost]
    [Route("reminders")]
    public IActionResult SendReminder([FromBody] SendEventReminderRequest request)
    {
        using (var sessionContext = _sessionProvider.Get())
        {
            // The body is passed to the dispatcher without any validation in this action.
            _notificationDispatcher.SendReminder(request, CurrentUser, sessionContext);
            return Ok();
        }
    }

    [HttpGet]
    [Route("counter-proposal")]
    public IActionResult GetCounterProposalByMessage([FromQuery] long messageId)
    {
        using (var sessionContext = _sessionProvider.Get())
        {
            // A missing proposal, a missing event and too little access all return the same 404,
            // so the response does not show which of the three applied.
            var counter = _eventCounterProposalRepository.GetByMessage(messageId, sessionContext);
            if (counter == null)
            {
                return NotFound();
            }

            var @event = _eventRepository.GetEvent(counter.EventId, sessionContext);
            if (@event == null)
            {
                return NotFound();
            }

            // Access is judged by the actor session built for this user and event. Any level below
            // Read is treated as not found.
            if (_eventService.CreateEventActorSession(CurrentUser, @event, sessionContext).InteractiveEventAccessType < Storage.Server.Contracts.AccessType.Read)
            {
                return NotFound();
            }

            // Free-text fields are sanitized before they are returned. The original end is the
            // start plus DurationInSeconds; for example, 5400 seconds gives an end 90 minutes
            // after the start. Proposed dates are returned as stored.
            var viewModel = new EventCounterProposalViewModel
            {
                EventId = @event.Id,
                Id = counter.Id,
                MessageId = counter.MessageId,
                Comment = _xssProtectionService.Sanitize(counter.Comment),
                GuestContactId = counter.GuestContactId,
                Name = _xssProtectionService.Sanitize(@event.Name),
                Description = _xssProtectionService.Sanitize(@event.Description),
                OriginalStartDate = @event.StartDate,
                OriginalEndDate = @event.StartDate.AddSeconds(@event.DurationInSeconds),
                ProposedStartDate = counter.ProposedStartDate,
                ProposedEndDate = counter.ProposedEndDate,
            };
            return Ok(viewModel);
        }
    }

    [HttpPut]
    [Route("counter-proposal/accept")]
    public IActionResult AcceptCounterProposal([FromQuery] long eventId, [FromQuery] long contactId)
    {
        if (eventId <= 0)
        {
            return BadRequest("EventId must be greater than zero");
        }

        if (contactId <= 0)
        {
            return BadRequest("ContactId must be greater than zero");
        }

        // Both ids must be positive before the service is called, and the same checks apply in
        // DeclineCounterProposal.
        _eventCounterProposalService.AcceptCounterProposal(eventId, contactId, CurrentUser);
        return Ok();
    }

    [HttpPut]
    [Route("counter-proposal/create")]
    public IActionResult CreateCounterProposal([FromQuery] long eventId, [FromBody] CounterInvitationRequest request)
    {
        if (eventId <= 0)
        {
            return BadRequest("EventId must be greater than zero");
        }

        // The body is passed on without a null check; only the event id is validated here.
        _eventCounterProposalService.CreateOrUpdateCounterProposal(CurrentUser, eventId, request);
        return Ok();
    }

    [HttpPut]
    [Route("counter-proposal/decline")]
    public IActionResult DeclineCounterProposal([FromQuery] long eventId, [FromQuery] long contactId)
    {
        if (eventId <= 0)
        {
            return BadRequest("EventId must be greater than zero");
        }

        if (contactId <= 0)
        {
            return BadRequest("ContactId must be greater than zero");
        }

        _eventCounterProposalService.DeclineCounterProposal(eventId, contactId, CurrentUser);
        return Ok();
    }

    /// <summary> Get list </summary>
    [HttpPost]
    [Route("")]
    public IActionResult GetEventList([FromBody] GetEventRequestData request)
    {
        if (request == null)
        {
            return BadRequest("Null or empty request");
        }
        
        // Copies the paging, filter and order fields as they are, and sets User from the
        // authenticated user rather than from the request.
        var dto = new GetEventRequest
        {
            StartDate = request.StartDate,
            EndDate = request.EndDate,
            User = CurrentUser,
            CalendarIds = request.CalendarIds,
            Query = request.Query,
            Offset = request.Offset,
            Count = request.Count,
            Order = request.Order
        };

        var result = _eventService.Get(dto);

        // Each returned model is changed in place before serialization, so list results get the
        // same all-day end adjustment as GetEvent, plus the attendance default.
        foreach (var eventDataModel in result)
        {
            ValidateIsAllDay(eventDataModel);
            CheckAttendingIfParticipantsIsEmpty(eventDataModel);
        }

        return Ok(result);

    }

    [HttpPost]
    [Route("Search")]
    public IActionResult Search([FromBody] SearchEventsRequestData request)
    {
        if (request == null)
        {
            return BadRequest("Null or empty request");
        }

        // Offset must be non-negative when given.
        if (request.Offset < 0)
        {
            return BadRequest("Offset can not be less than zero");
        }

        // This relational pattern rejects zero and negative counts. A null value never matches a
        // relational pattern, so it passes this check.
        if (request.Count is <= 0)
        {
            return BadRequest("Count can not be less or equal zero");
        }

        // A null CalendarIds list is allowed, but when one is given, every id in it must be
        // positive.
        if (request.CalendarIds != null && request.CalendarIds.Any(x => x <= 0))
        {
            return BadRequest("CalendarIds must contain only positive identifiers");
        }

        var result = _eventService.Search(new SearchEventsRequest
        {
            User = CurrentUser,
            CalendarScope = request.CalendarScope,
            CalendarIds = request.CalendarIds,
            PeriodPreset = request.PeriodPreset,
            TimeZoneId = request.TimeZoneId,
            DateFrom = request.DateFrom,
            DateTo = request.DateTo,
            Text = request.Text,
            ParticipantQuery = request.ParticipantQuery,
            LocationQuery = request.LocationQuery,
            ExcludeText = request.ExcludeText,
            Offset = request.Offset,
            Count = request.Count,
            Order = request.Order
        });

        foreach (var eventDataModel in result)
        {
            ValidateIsAllDay(eventDataModel);
            CheckAttendingIfParticipantsIsEmpty(eventDataModel);
        }

        return Ok(result);
    }

    [HttpGet]
    [Route("Materials")]
    public IActionResult GetMaterials(long id)
    {
        var result = _eventService.GetMaterials(new GetEventRequest
        {
            User = CurrentUser,
            EventId = id
        });
        return Ok(result);
    }

    [HttpPost]
    [Route("AddMaterial")]
    public IActionResult AddMaterial([FromBody]AddEventMaterialRequestData request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        // Returns 400 unless EventId is set and FastAny reports that DocumentIds has items.
        if (!request.EventId.HasValue || !request.DocumentIds.FastAny())
        {
            return BadRequest();
        }

        // Each document is added with its own service call. Nothing in this loop undoes earlier
        // additions if a later call throws.
        foreach (var documentId in request.DocumentIds)
        {
            _eventService
                .AddMaterial(new AddEventMaterialModelRequest
                {
                    EventId = request.EventId.Value,
                    User = CurrentUser,
                    DocumentId = documentId
                });
        }

        return Ok();
    }

    [HttpPost]
    [Route("DeleteMaterial")]
    public IActionResult DeleteMaterial([FromBody] AddEventMaterialRequestData request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        if (!request.EventId.HasValue || !request.DocumentIds.FastAny())
        {
            return BadRequest();
        }

        // Removal reuses the add request types and has the same rules: one service call per
        // document, with no rollback here.
        foreach (var documentId in request.DocumentIds)
        {
            _eventService
                .RemoveMaterial(new AddEventMaterialModelRequest
                {
                    EventId = request.EventId.Value,
                    User = CurrentUser,
                    DocumentId = documentId
                });
        }

        return Ok();
    }

    [HttpGet]
    [Route("Categories")]
    public IEnumerable<EventCategoryDataModel> GetCategories()
    {
        var result = _eventService.GetCategories(new GetEventRequest
        {
            User = CurrentUser
        });
        return result;
    }

    [HttpPost]
    [Route("Categories")]
    public IActionResult CreateCategory([FromBody] EventCategoryDataModel request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        // UserId always comes from the authenticated user, whatever the body contains. The other
        // fields are copied from the request.
        var model = new EventCategory
        {
            Color = request.Color,
            IconId = request.IconId,
            Id = request.Id,
            Name = request.Name,
            Order = request.Order,
            UserId = CurrentUser.Id
        };
        
        var result = _eventService.SaveCategory(model);
        return Ok(result);
    }

    [HttpDelete]
    [Route("Categories")]
    public IActionResult DeleteCategory(long id)
    {
        _eventService.DeleteCategory(id, CurrentUser);
        return Ok();
    }

    [HttpPut]
    [Route("DefaultCategories")]
    public IActionResult CreateDefaultCategories()
    {
        // CopyPattern is the call that creates the default category set for the current user.
        _eventService.CopyPattern(CurrentUser);
        return Ok();
    }

    /// <summary>
    /// Reverses the exclusive end that Save stores for all-day events. A stored range of D 00:00 to
    /// D+1 00:00 becomes D 00:00 to D 23:59:59. With no end, the start is truncated and the end is
    /// set to 23:59:59 on the same day. Events that are not all-day, or that have no start, are
    /// left unchanged.
    /// </summary>
    private static void ValidateIsAllDay(EventDataModel model)
    {
        if (model == null)
        {
            return;
        }

        if (model.IsAllDay.HasValue && model.IsAllDay.Value)
        {
            if (model.StartDate.HasValue)
            {
                var startDate = model.StartDate.Value.Date;
                model.StartDate = startDate;
                if (model.EndDate.HasValue)
                {
                    // Truncating before subtracting a second means any time part on the stored end
                    // is dropped, and the result is always 23:59:59 on the previous day.
                    model.EndDate = model.EndDate.Value.Date.AddSeconds(-1);
                }
                else
                {
                    model.EndDate = startDate.Add(new TimeSpan(23, 59, 59));
                }
            }
        }
    }

    /// <summary>
    /// Used only by the list and search paths. For an event without participants, it makes sure
    /// ParticipantInfo exists and that its attending type ends up as Required, since the condition
    /// covers every value other than Required.
    /// </summary>
    private static void CheckAttendingIfParticipantsIsEmpty(EventDataModel model)
    {
        if (!model.HasParticipant)
        {
            model.ParticipantInfo ??= new ShortParticipantModel();
            if (model.ParticipantInfo.AttendingType is null or not AttendingType.Required)
            {
                model.ParticipantInfo.AttendingType = AttendingType.Required;
            }
        }
    }
}
