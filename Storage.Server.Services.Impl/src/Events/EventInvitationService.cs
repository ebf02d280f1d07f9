using DevGroup.iCalendar;
using DevGroup.iCalendar.Components;
using DevGroup.iCalendar.Enums;
using DevGroup.iCalendar.Serialization;
using MimeKit;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Events;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using EventEmailInvite = Storage.Server.Dal.Emails.Entities.EventEmailInvite;

namespace Storage.Server.Services.Impl.Events;

/// <summary>
/// Invitations that came by mail: each calendar object of a received message is stored as an
/// invite linked to the message (per owner, event uid and sequence; older ones become outdated),
/// and the user's answer goes back to the organizer as an iCalendar REPLY from the mailbox that
/// received the invitation.
/// </summary>
public sealed class EventInvitationService : IEventInvitationService
{
    private readonly IEventEmailInviteRepository _eventEmailInviteRepository;
    private readonly IEmailMessageRepository _emailMessageRepository;
    private readonly IEmailFolderRepository _emailFolderRepository;
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly IEmailAccessRightsService _emailAccessRightsService;
    private readonly IMimeMessageBuilder _mimeMessageBuilder;
    private readonly IEmailMessageOutboxService _emailMessageOutboxService;
    private readonly ISessionProvider _sessionProvider;

    public EventInvitationService(
        IEventEmailInviteRepository eventEmailInviteRepository,
        IEmailMessageRepository emailMessageRepository,
        IEmailFolderRepository emailFolderRepository,
        IUserEmailRepository userEmailRepository,
        IEmailAccessRightsService emailAccessRightsService,
        IMimeMessageBuilder mimeMessageBuilder,
        IEmailMessageOutboxService emailMessageOutboxService,
        ISessionProvider sessionProvider)
    {
        _eventEmailInviteRepository = eventEmailInviteRepository;
        _emailMessageRepository = emailMessageRepository;
        _emailFolderRepository = emailFolderRepository;
        _userEmailRepository = userEmailRepository;
        _emailAccessRightsService = emailAccessRightsService;
        _mimeMessageBuilder = mimeMessageBuilder;
        _emailMessageOutboxService = emailMessageOutboxService;
        _sessionProvider = sessionProvider;
    }

    /// <summary>
    /// Stores the invites of the message's calendar text. A request is New (Updated when an
    /// earlier one of the event exists) and outdates the earlier ones, a cancel is Cancelled, a
    /// reply carries the attendee's answer.
    /// </summary>
    public void ProcessCalendarObject(EmailMessage message, User? user, string calDavBody)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (string.IsNullOrWhiteSpace(calDavBody))
            return;

        var calendars = Serializer.Deserialize(calDavBody);
        var ownerId = user?.Id ?? message.OwnerId;

        using var session = _sessionProvider.Get();
        foreach (var calendar in calendars)
        {
            foreach (var eventDav in calendar.Events.Where(e => !string.IsNullOrWhiteSpace(e.UID)))
            {
                var last = _eventEmailInviteRepository.GetLastInvite(ownerId, eventDav.UID);
                var status = GetStatus(calendar.Method, eventDav, last);

                _eventEmailInviteRepository.Insert(new EventEmailInvite
                {
                    OwnerId = ownerId,
                    MessageId = message.Id,
                    Uid = eventDav.UID,
                    Sequence = eventDav.Sequence,
                    Method = (int)calendar.Method,
                    EventDetailId = last?.EventDetailId ?? 0,
                    Status = status,
                    RecurrenceDt = eventDav.RecurrenceId,
                    CalDavBody = calDavBody
                }, session);

                // A newer request or a cancel makes the earlier invitations of the event outdated.
                if (calendar.Method is Method.REQUEST or Method.CANCEL)
                    _eventEmailInviteRepository.MarkAsOutdated(ownerId, eventDav.UID, eventDav.Sequence);
            }
        }
    }

    public void Accept(User currentUser, long messageId)
    {
        Reply(currentUser, messageId, AttendeePartStat.ACCEPTED, InviteItemStatus.ReplyAccepted);
    }

    public void Decline(User currentUser, long messageId)
    {
        Reply(currentUser, messageId, AttendeePartStat.DECLINED, InviteItemStatus.ReplyDeclined);
    }

    public void Tentative(User currentUser, long messageId)
    {
        Reply(currentUser, messageId, AttendeePartStat.TENTATIVE, InviteItemStatus.ReplyTentative);
    }

    public MessageLinkedEventModel GetEventDetail(long messageId, User user)
    {
        var message = GetMessage(messageId, user, AccessType.Read);

        using var session = _sessionProvider.Get();
        var invite = _eventEmailInviteRepository.GetInviteByMessage(message.Id, session)
                     ?? throw new ApiException(ApiStatusCode.NotFound, $"No invitation in message {messageId}");
        var eventDav = GetEvent(invite);
        var info = _eventEmailInviteRepository.GetMessageLinkedEventInfo(message.Id, user.Id, session);

        return new MessageLinkedEventModel
        {
            Id = info?.Id ?? invite.EventDetailId,
            Name = eventDav?.Summary ?? info?.Name,
            StartDate = eventDav?.Start ?? info?.Date,
            EndDate = eventDav?.End
                      ?? (info?.Date != null && info.DurationInSeconds != null ? info.Date.Value.AddSeconds(info.DurationInSeconds.Value) : null),
            Organizer = eventDav?.Organizer == null
                ? null
                : new EventOrganizerModel { Name = eventDav.Organizer.Name, Email = eventDav.Organizer.Email },
            Participants = (eventDav?.Attendees ?? new List<Attendee>())
                .Select(x => new ParticipantModel { Email = x.Email, Name = x.Name, AttendingType = ToAttendingType(x.PartStat) })
                .ToList(),
            AttendingType = invite.Status switch
            {
                InviteItemStatus.ReplyAccepted => AttendingType.WillVisit,
                InviteItemStatus.ReplyDeclined => AttendingType.NotVisit,
                InviteItemStatus.ReplyTentative => AttendingType.Maybe,
                _ => AttendingType.None
            }
        };
    }

    /// <summary>
    /// Sends the attendee's answer to the organizer from the mailbox that received the invitation
    /// and keeps it as the invite's state.
    /// </summary>
    private void Reply(User currentUser, long messageId, AttendeePartStat partStat, InviteItemStatus state)
    {
        var message = GetMessage(messageId, currentUser, AccessType.Write);

        using var session = _sessionProvider.Get();
        var invite = _eventEmailInviteRepository.GetInviteByMessage(message.Id, session)
                     ?? throw new ApiException(ApiStatusCode.NotFound, $"No invitation in message {messageId}");
        if (invite.Status is InviteItemStatus.Cancelled or InviteItemStatus.Outdated)
            throw new ApiException(ApiStatusCode.BadRequest, $"Invitation of message {messageId} is no longer valid");

        var eventDav = GetEvent(invite)
                       ?? throw new ApiException(ApiStatusCode.BadRequest, $"No event in the invitation of message {messageId}");
        if (string.IsNullOrWhiteSpace(eventDav.Organizer?.Email))
            throw new ApiException(ApiStatusCode.BadRequest, $"The invitation of message {messageId} has no organizer");

        var folder = _emailFolderRepository.GetById(message.FolderId, session);
        var userEmail = folder == null ? null : _userEmailRepository.GetById(folder.UserEmailId, session);
        if (userEmail == null)
            throw new ApiException(ApiStatusCode.NotFound, $"Mailbox of message {messageId} not found");

        // The reply carries only the answering attendee (the mailbox's address).
        var attendee = eventDav.Attendees.FirstOrDefault(x => string.Equals(x.Email, userEmail.Email, StringComparison.OrdinalIgnoreCase))
                       ?? eventDav.Attendees.FirstOrDefault(x => string.Equals(x.Email, currentUser.Email, StringComparison.OrdinalIgnoreCase))
                       ?? new Attendee { Email = userEmail.Email, Name = currentUser.Name };
        attendee.PartStat = partStat;
        attendee.Rsvp = false;
        eventDav.Attendees = new List<Attendee> { attendee };
        eventDav.LastModified = DateTime.UtcNow;

        var reply = new CalendarDav { Method = Method.REPLY };
        reply.Events.Add(eventDav);

        var subject = $"{partStat switch { AttendeePartStat.ACCEPTED => "Accepted", AttendeePartStat.DECLINED => "Declined", _ => "Tentative" }}: {eventDav.Summary}";
        var mime = _mimeMessageBuilder.Create(
            subject,
            subject,
            null,
            new MailboxAddress(currentUser.Name ?? string.Empty, userEmail.Email),
            new MailboxAddress(eventDav.Organizer.Name ?? string.Empty, eventDav.Organizer.Email),
            reply);
        if (!string.IsNullOrWhiteSpace(message.MessageId))
            mime.InReplyTo = message.MessageId;

        _emailMessageOutboxService.EnqueueSmtpSend(mime, new EnqueueSmtpSendRequest
        {
            Type = EmailMessageSendType.CalendarEventResponse,
            EmailId = userEmail.Id
        });

        _eventEmailInviteRepository.SetState(message.Id, (int)state, session);
    }

    private EmailMessage GetMessage(long messageId, User user, AccessType accessType)
    {
        ArgumentNullException.ThrowIfNull(user);
        var message = _emailMessageRepository.GetByIds(new List<long> { messageId })?.FirstOrDefault()
                      ?? throw new ApiException(ApiStatusCode.NotFound, $"Email message {messageId} not found");
        if (!_emailAccessRightsService.HasRightsToFolder(user, message.FolderId, accessType))
            throw new ApiException(ApiStatusCode.Forbidden);
        return message;
    }

    private static EventDav? GetEvent(EventEmailInvite invite)
    {
        if (string.IsNullOrWhiteSpace(invite.CalDavBody))
            return null;
        var events = Serializer.Deserialize(invite.CalDavBody).SelectMany(x => x.Events).ToList();
        return events.FirstOrDefault(x => x.UID == invite.Uid && x.RecurrenceId == invite.RecurrenceDt)
               ?? events.FirstOrDefault(x => x.UID == invite.Uid)
               ?? events.FirstOrDefault();
    }

    private static InviteItemStatus GetStatus(Method method, EventDav eventDav, EventEmailInvite? last)
    {
        switch (method)
        {
            case Method.CANCEL:
                return InviteItemStatus.Cancelled;
            case Method.REPLY:
                var answer = eventDav.Attendees.FirstOrDefault()?.PartStat;
                return answer switch
                {
                    AttendeePartStat.ACCEPTED => InviteItemStatus.ReplyAccepted,
                    AttendeePartStat.DECLINED => InviteItemStatus.ReplyDeclined,
                    AttendeePartStat.TENTATIVE => InviteItemStatus.ReplyTentative,
                    _ => InviteItemStatus.New
                };
            default:
                return last != null && last.Sequence < eventDav.Sequence ? InviteItemStatus.Updated : InviteItemStatus.New;
        }
    }

    private static AttendingType ToAttendingType(AttendeePartStat partStat) => partStat switch
    {
        AttendeePartStat.ACCEPTED => AttendingType.WillVisit,
        AttendeePartStat.DECLINED => AttendingType.NotVisit,
        AttendeePartStat.TENTATIVE => AttendingType.Maybe,
        _ => AttendingType.None
    };
}
