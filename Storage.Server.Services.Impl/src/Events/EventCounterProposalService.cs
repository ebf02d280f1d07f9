/*
 * Handles counter proposals, which are a guest's alternative start and end times for an event.
 * Internal participants submit them through CreateOrUpdateCounterProposal, which checks access and
 * organizer rules, upserts the proposal and emails it. Proposals that arrive by email come in
 * through ReceiveCounter. An editor then accepts a proposal, which moves the event to the proposed
 * time and clears the event's proposals, or declines it, which only changes its status. The
 * API-facing methods open their own session from the provider, while the Receive methods run
 * inside the caller's session context.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Events;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;

namespace Storage.Server.Services.Impl.Events;

public sealed class EventCounterProposalService : IEventCounterProposalService
{
    private readonly IEventRepository _eventRepository;
    private readonly IEventService _eventService;
    private readonly IEventCounterProposalRepository _eventCounterProposalRepository;
    private readonly IEmailNotifyService _emailNotifyService;
    private readonly ISessionProvider _sessionProvider;
    private readonly IEventEmailInviteRepository _eventEmailInviteRepository;

    public EventCounterProposalService(IEventRepository eventRepository,
                                       IEventService eventService,
                                       IEventCounterProposalRepository eventCounterProposalRepository,
                                       IEmailNotifyService emailNotifyService,
                                       ISessionProvider sessionProvider,
                                       IEventEmailInviteRepository eventEmailInviteRepository)
    {
        _eventRepository = eventRepository;
        _eventService = eventService;
        _eventCounterProposalRepository = eventCounterProposalRepository;
        _emailNotifyService = emailNotifyService;
        _sessionProvider = sessionProvider;
        _eventEmailInviteRepository = eventEmailInviteRepository;
    }

    public void CreateOrUpdateCounterProposal(User interactiveUser, long interactiveEventId, CounterInvitationRequest request)
    {
        ArgumentNullException.ThrowIfNull(interactiveUser);
        ArgumentNullException.ThrowIfNull(request);

        // Rejects zero-length and inverted ranges, so a start of 10:00 with an end of 10:00 fails
        // just like an end of 09:00.
        if (request.ProposedEndDate <= request.ProposedStartDate)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "Proposed end date must be greater than start date");
        }

        using var session = _sessionProvider.Get();
        var interactiveEvent = _eventRepository.GetEvent(interactiveEventId, session);
        var interactiveEventAccess = _eventService.CreateEventActorSession(interactiveUser, interactiveEvent, session);

        // Read access is enough to propose, whereas accepting and declining below require access
        // strictly above Read.
        if (interactiveEventAccess.InteractiveEventAccessType < Contracts.AccessType.Read)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User {interactiveUser.Id} does not have rights to edit event {interactiveEventId}");
        }

        // A counter proposal goes to the organizer, so an event without one cannot take proposals,
        // and the next check needs the organizer id to have a value.
        if (!interactiveEventAccess.OriginalEvent.OrganizerId.HasValue)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"Event {interactiveEventAccess.OriginalEvent.Id} has no organizer");
        }

        // The organizer cannot propose a new time to themselves, so the acting owner's contact is
        // compared with the organizer's contact id.
        if (interactiveEventAccess.Owner.Contact.Id == interactiveEventAccess.OriginalEvent.OrganizerId.Value)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "Organizer can't create counter proposal");
        }

        // Access was checked against OriginalEvent, but the proposal is stored against the
        // modified event's id, with the acting owner's contact as the guest.
        var counter = new EventCounter
        {
            EventId = interactiveEventAccess.ModifiedEvent.Id,
            GuestContactId = interactiveEventAccess.Owner.Contact.Id,
            SourceType = EventSourceType.InternalParticipant,
            Status = EventCounterStatus.Proposed,
            ProposedStartDate = request.ProposedStartDate,
            ProposedEndDate = request.ProposedEndDate,
            Comment = request.Comment?.Trim()
        };

        _eventCounterProposalRepository.Upsert(counter, session);

        // The organizer is emailed only after the upsert has run in the same session.
        _emailNotifyService.SendCalendarEventCounter(interactiveEventAccess.ModifiedEvent, interactiveEventAccess.Owner.Contact, request, session);
    }

    /// <summary>
    /// Records a proposal received by email in the caller's session context, and keeps its
    /// MessageId so that accepting it later can mark that email invite.
    /// </summary>
    public void ReceiveCounter(EventDetail eventDetail, long contactId, CounterInvitationRequest request, long messageId, ISessionContext sessionContext)
    {
        ArgumentNullException.ThrowIfNull(eventDetail);
        ArgumentNullException.ThrowIfNull(request);

        var counter = new EventCounter
        {
            EventId = eventDetail.Id,
            GuestContactId = contactId,
            SourceType = EventSourceType.Email,
            Status = EventCounterStatus.Proposed,
            ProposedStartDate = request.ProposedStartDate,
            ProposedEndDate = request.ProposedEndDate,
            MessageId = messageId,
            Comment = request.Comment?.Trim()
        };

        _eventCounterProposalRepository.Upsert(counter, sessionContext);
    }

    public void AcceptCounterProposal(long eventId, long guestContactId, User interactiveUser)
    {
        using var session = _sessionProvider.Get();
        var interactiveEvent = _eventRepository.GetEvent(eventId, session);
        var interactiveEventAccess = _eventService.CreateEventActorSession(interactiveUser, interactiveEvent, session);

        // Changing the event requires access strictly above Read.
        if (interactiveEventAccess.InteractiveEventAccessType <= Contracts.AccessType.Read)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User {interactiveUser.Id} does not have rights to edit event {eventId}");
        }

        var counter = _eventCounterProposalRepository.Get(eventId, guestContactId, session);

        if (counter == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Counter proposed for event {eventId} from contact {guestContactId} not found");
        }

        // Accepting an already accepted proposal returns quietly, so repeated calls do nothing,
        // while a declined proposal cannot be accepted and gives Conflict.
        if (counter.Status == EventCounterStatus.Accepted)
        {
            return;
        }

        if (counter.Status == EventCounterStatus.Declined)
        {
            throw new ApiException(ApiStatusCode.Conflict, $"Counter proposed for event {eventId} from user {guestContactId} already declined");
        }

        // Works on a clone so the current event stays intact for comparison. For example, a
        // proposal from 09:00 to 10:30 sets StartDate to 09:00 and DurationInSeconds to 5400.
        var counterProposedEvent = interactiveEventAccess.InteractiveEvent.Clone();
        counterProposedEvent.StartDate = counter.ProposedStartDate;
        counterProposedEvent.DurationInSeconds = (long)(counter.ProposedEndDate - counter.ProposedStartDate).TotalSeconds;

        // The update is made as an Api change that notifies through the email channel, and
        // UpdateMasterEvent receives the new version and the current one.
        var modificationSession = _eventService.CreateSession(session, NotifyChannels.Email, interactiveUser, EventSourceType.Api);
        _eventService.UpdateMasterEvent(counterProposedEvent, interactiveEventAccess.InteractiveEvent, modificationSession);

        // Finds this guest's proposal among the event's proposals to learn which email message, if
        // any, it came from.
        var counterProposal = _eventCounterProposalRepository.GetByEvent(eventId, session)
                                                            .FirstOrDefault(x => x.GuestContactId == guestContactId);

        if (counterProposal != null)
        {
            if (counterProposal.MessageId.HasValue)
            {
                _eventEmailInviteRepository.SetState(counterProposal.MessageId.Value, (byte)Contracts.Entities.Email.InviteItemStatus.CounterAccepted, session);
            }
        }

        // Deletes every proposal for the event, including other guests' proposals. This must come
        // after the MessageId lookup above, because it removes those rows.
        _eventCounterProposalRepository.DeleteByEvent(eventId, session);
    }

    /// <summary>
    /// Runs the same access, existence and status checks as accepting but in mirror image, and
    /// changes only the proposal's status, leaving the event untouched.
    /// </summary>
    public void DeclineCounterProposal(long eventId, long guestContactId, User interactiveUser)
    {
        using var session = _sessionProvider.Get();
        var interactiveEvent = _eventRepository.GetEvent(eventId, session);
        var interactiveEventAccess = _eventService.CreateEventActorSession(interactiveUser, interactiveEvent, session);

        if (interactiveEventAccess.InteractiveEventAccessType <= Contracts.AccessType.Read)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User {interactiveUser.Id} does not have rights to edit event {eventId}");
        }

        var counter = _eventCounterProposalRepository.Get(eventId, guestContactId, session);

        if (counter == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Counter proposed for event {eventId} from user {guestContactId} not found");
        }

        if (counter.Status == EventCounterStatus.Declined)
        {
            return;
        }

        if (counter.Status == EventCounterStatus.Accepted)
        {
            throw new ApiException(ApiStatusCode.Conflict, $"Counter proposed for event {eventId} from user {guestContactId} already accepted");
        }

        _eventCounterProposalRepository.UpdateStatus(eventId, guestContactId, EventCounterStatus.Declined, session);
    }

    public void ReceiveDeclineCounter(EventDetail eventDetail, User user, ISessionContext sessionContext)
    {
        // When the incoming detail describes a recurrence exception (OriginalId above zero), no
        // status is changed.
        if (eventDetail?.OriginalId > 0)
        {
            // Ignore decline by exception
            return;
        }

        // Marks the proposal from this user's contact on the event as Declined.
        _eventCounterProposalRepository.UpdateStatus(eventDetail.Id, user.Contact.Id, EventCounterStatus.Declined, sessionContext);
    }
}
