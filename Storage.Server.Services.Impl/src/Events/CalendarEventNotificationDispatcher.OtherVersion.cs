/*
 * Builds calendar email messages for events and puts them in the email outbox. It covers iCalendar
 * REQUEST invitations and updates, CANCEL notices and REPLY reactions. Organizer-side calls wrap
 * their input in an OrganizerActionContext, which keeps only the participants who are contacts
 * other than the organizer and loads their emails. Invitations and updates first publish bell
 * notifications on the RabbitMQ bus, then RegisterNotifyInEmailOutbox picks a sender, filters
 * recipients, and builds the iCalendar object and HTML body before queueing a MIME message.
 * Reactions and attendee-side cancellations go through SendReactionCore, which sends one REPLY to
 * the organizer. The sender mailbox comes from the user's default email, or else from customer
 * SMTP settings, which GetSendUser may fill in and save on first use.
 */
using System.Globalization;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using DevGroup.iCalendar;
using DevGroup.iCalendar.Components;
using DevGroup.iCalendar.Enums;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Events;
using Storage.Server.Services.Impl.Customers;
using Storage.Server.Services.Impl.Emails;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;
using Storage.Server.Services.Users;
using MimeKit;
using System.Linq;
using System.Net;
using System.Text;

namespace Storage.Server.Services.Impl.Events;

/// <summary>
/// Each public method turns an event action into at most one queued email. The email-building steps
/// catch and log their exceptions instead of throwing them, so a failed send leaves the event
/// change itself untouched.
/// </summary>
public sealed class CalendarEventNotificationDispatcher : ICalendarEventNotificationDispatcher
{
	private readonly ILogger _logger;
	private readonly IEmailMessageOutboxService _emailMessageOutboxService;
	private readonly ISingleRmqBus _singleRmqBus;
	private readonly IEventEmailInviteRepository _eventEmailInviteRepository;
	private readonly IEventRepository _eventRepository;
	private readonly IMimeMessageBuilder _mimeMessageBuilder;
	private readonly IContactRepository _contactRepository;
	private readonly IUserEmailService _userEmailService;
	private readonly IMessageSettingsService _messageSettingsService;
	private readonly IUserSettingsService _userSettingsService;
	private readonly IDocumentRepository _documentRepository;
	private readonly ILinkItemRepository _linkItemRepository;
	private readonly ILinkService _linkService;
	private readonly ICustomerSettingsService _customerSettingsService;
	private readonly ICsCryptoStorageService _csCryptoStorageService;
	private readonly IUserService _userService;
	private readonly IEmailService _emailService;
	private const string PEventName = "@eventname";
	private const string PEventDate = "@eventdate";
	private const string PEventDescription = "@eventdescription";
	private const string PEventPlace = "@eventplace";
	private const string POrganizer = "@owneremail";
	private const string PParticipants = "@participantsemails";
	/// <summary>
	/// Groups the six placeholders an invitation HTML template is expected to carry.
	/// </summary>
	private static readonly string[] InviteTemplateRequiredPlaceholders = { PEventName, PEventDate, PEventDescription, PEventPlace, POrganizer, PParticipants };

	/// <summary>
	/// Message keys for invitations. RegisterNotifyInEmailOutbox formats the subject with the event
	/// name alone, and the plain body with {0} as the owner's name and {1} as the event name; the
	/// defaults apply when no localized setting exists. Method REQUEST goes into the iCalendar
	/// part.
	/// </summary>
	private readonly SendRequestEmailKeys _sendRequestInviteMessagePartKeys = new()
	{
		Type = EntityTypes.EventEmailInvite,
		SubjectKey = "Notification.EventInvitation.Subject",
		SubjectDef = "Приглашение на событие",
		PlainKey = "Notification.EventInvitation.Body",
		PlainDef = "Пользователь {0} пригласил Вас на событие {1}.",
		HtmlKey = "Email.EventInvite|BodyHtml",
		HtmlFilesKey = "Email.EventInvite|BodyHtml-FileLinks",
		Method = Method.REQUEST
	};
	/// <summary>
	/// Update keys use the same shape as invitations, and they share the invitation's file-links
	/// HTML key.
	/// </summary>
	private readonly SendRequestEmailKeys _sendRequestUpdateMessagePartKeys = new()
	{
		Type = EntityTypes.EventEmailUpdate,
		SubjectKey = "Notification.EventUpdate.Subject",
		SubjectDef = "Обновление события",
		PlainKey = "Notification.EventUpdate.Body",
		PlainDef = "Пользователь {0} обновил событие {1}.",
		HtmlKey = "Email.ChangeEvent|BodyHtml",
		HtmlFilesKey = "Email.EventInvite|BodyHtml-FileLinks",
		Method = Method.REQUEST
	};
	/// <summary>
	/// Cancellation keys have no file-links key and use Method CANCEL. When these keys reach
	/// RegisterNotifyInEmailOutbox, it hands off to SendCancellationCore instead of building the
	/// generic message.
	/// </summary>
	private readonly SendRequestEmailKeys _sendRequestCancelMessagePartKeys = new()
	{
		Type = EntityTypes.EventEmailCancel,
		SubjectKey = "Notification.EventCancel.Subject",
		SubjectDef = "Отмена события",
		PlainKey = "Notification.EventCancel.Body",
		PlainDef = "Пользователь {0} отменил событие {1}.",
		HtmlKey = "Email.CancelEvent|BodyHtml",
		HtmlFilesKey = string.Empty,
		Method = Method.CANCEL
	};

	/// <summary>
	/// Receives every collaborator through dependency injection and only stores them; no work is
	/// done here.
	/// </summary>
	public CalendarEventNotificationDispatcher(
		ILogger<CalendarEventNotificationDispatcher> logger,
		IEmailMessageOutboxService emailMessageOutboxService,
		ISingleRmqBus singleRmqBus,
		IEventEmailInviteRepository eventEmailInviteRepository,
		IEventRepository eventRepository,
		IMimeMessageBuilder mimeMessageBuilder,
		IContactRepository contactRepository,
		IUserEmailService userEmailService,
		IMessageSettingsService messageSettingsService,
		IUserSettingsService userSettingsService,
		IDocumentRepository documentRepository,
		ILinkItemRepository linkItemRepository,
		ILinkService linkService,
		ICustomerSettingsService customerSettingsService,
		ICsCryptoStorageService csCryptoStorageService,
		IUserService userService,
		IEmailService emailService)
	{
		_eventEmailInviteRepository = eventEmailInviteRepository;
		_singleRmqBus = singleRmqBus;
		_logger = logger;
		_emailMessageOutboxService = emailMessageOutboxService;
		_singleRmqBus = singleRmqBus;
		_eventEmailInviteRepository = eventEmailInviteRepository;
		_eventRepository = eventRepository;
		_mimeMessageBuilder = mimeMessageBuilder;
		_contactRepository = contactRepository;
		_userEmailService = userEmailService;
		_messageSettingsService = messageSettingsService;
		_userSettingsService = userSettingsService;
		_documentRepository = documentRepository;
		_linkItemRepository = linkItemRepository;
		_linkService = linkService;
		_customerSettingsService = customerSettingsService;
		_csCryptoStorageService = csCryptoStorageService;
		_userService = userService;
		_emailService = emailService;
	}

	/// <summary>
	/// The OrganizerActionContext constructor throws on a null event, owner or participant list
	/// before anything is sent. The bell publish is outside any try block, so a bus failure
	/// propagates and the email step is never reached.
	/// </summary>
	public void SendInvitation(EventDetail eventDetail, List<EventParticipant> participants,
		User calendarOwner, ISessionContext dbContext)
	{
		var actionContext = new OrganizerActionContext(eventDetail, null, calendarOwner, participants,
			_sendRequestInviteMessagePartKeys, _contactRepository, dbContext);
		SendNotifyToBell(actionContext);
		RegisterNotifyInEmailOutbox(actionContext);
	}

	/// <summary>
	/// The original event is what CreateChangesHtml compares against to show old time and place. A
	/// null original makes that HTML step throw, which RegisterNotifyInEmailOutbox catches and
	/// logs, so no update email is queued.
	/// </summary>
	public void SendUpdate(EventDetail eventDetail, EventDetail original, List<EventParticipant> participants,
		User calendarOwner, ISessionContext dbContext)
	{
		var actionContext = new OrganizerActionContext(eventDetail, original, calendarOwner, participants, _sendRequestUpdateMessagePartKeys, _contactRepository, dbContext);
		SendNotifyToBell(actionContext);
		RegisterNotifyInEmailOutbox(actionContext);
	}

	/// <summary>
	/// Sends an attendee's response to the organizer, using the event owner's session. Several
	/// cases return silently: the session does not include the email channel, the event has no
	/// organizer, or the responding contact is the organizer.
	/// </summary>
	public void SendReaction(EventDetail eventDetail, long contactId, AttendingType type, EventModificationSession session, DateTime? recurrenceId)
	{
		ArgumentNullException.ThrowIfNull(eventDetail);
		ArgumentNullException.ThrowIfNull(session);
		if (!session.Notifies.HasFlag(NotifyChannels.Email) || !eventDetail.OrganizerId.HasValue || contactId == eventDetail.OrganizerId.Value)
			return;
		// Both organizer and attendee must resolve to contacts with a non-blank email, since the
		// REPLY goes to the first and names the second as the attendee.
		var organizer = _contactRepository.Get(eventDetail.OrganizerId.Value, session.DbContext);
		if (organizer == null || string.IsNullOrWhiteSpace(organizer.Email))
		{
			_logger.LogWarning("SendReaction skip: organizer is null or email empty; eventId:{EventId};organizerId:{OrganizerId}", [eventDetail.Id, eventDetail.OrganizerId]);
			return;
		}
		var attendee = _contactRepository.Get(contactId, session.DbContext);
		if (attendee == null || string.IsNullOrWhiteSpace(attendee.Email))
		{
			_logger.LogWarning("SendReaction skip: attendee is null or email empty; eventId:{EventId};contactId:{ContactId}", [eventDetail.Id, contactId]);
			return;
		}
		// The sender is resolved for the event owner while preferring the attendee's own address.
		// If the owner has no suitable mailbox, this falls back to the customer-level SMTP
		// account.
		var calendarSenderEmail = ResolveCalendarSenderEmail(session.EventOwner, session.DbContext, attendee.Email);
		if (calendarSenderEmail is null)
		{
			_logger.LogWarning("SendReaction skip: sender email not configured; eventId:{EventId};userId:{UserId};contactId:{ContactId}", [eventDetail.Id, session.EventOwner.Id, contactId]);
			return;
		}

		 // The recurrence adjustments below are applied to this clone, and the clone is what gets
		 // sent.
		 var eventReaction = eventDetail.Clone();
		// A reaction to a single occurrence must carry that occurrence's RECURRENCE-ID. If the
		// event is not already that occurrence, its start is also moved to the occurrence time.
		// For a series event with no RecurrenceDt, StartDate becomes recurrenceId; when
		// RecurrenceDt already equals recurrenceId, the start stays as stored.
		if (recurrenceId.HasValue)
		{
			var repeatedEventRecurrenceId = eventDetail.RecurrenceDt;
			eventReaction.RecurrenceDt = recurrenceId;
			if (!repeatedEventRecurrenceId.HasValue || repeatedEventRecurrenceId.Value != recurrenceId.Value)
			{
				eventReaction.StartDate = recurrenceId.Value;				
			}
		}

		SendReactionCore(eventReaction, organizer, calendarSenderEmail, attendee.Email, attendee.FullName, session.EventOwner.Culture, type);
	}

	/// <summary>
	/// Variant driven by stored response data rather than a session. It returns quietly when the
	/// event or the responding email record is missing, and logs a warning when the organizer has
	/// no email.
	/// </summary>
	public void SendReaction(EventResponseData eventResponseData, Storage.Server.Contracts.Events.AttendingType reaction, ISessionContext dbContext)
	{
		if (eventResponseData?.Event is null || eventResponseData.Email is null)
			return;
		if (eventResponseData.Organizer is null || string.IsNullOrWhiteSpace(eventResponseData.Organizer.Email))
		{
			_logger.LogWarning("SendReaction skip: organizer is null or email empty; eventId:{EventId}", [eventResponseData.Event.Id]);
			return;
		}
		try
		{
			// A positive UserId links the responding email record to a platform user. That user's
			// email, name and culture take priority over the record's own values, and the user's
			// default mailbox becomes the sender. Otherwise the email record itself is used as the
			// sender.
			var user = eventResponseData.Email.UserId > 0 ? _userService.Get(eventResponseData.Email.UserId, false) : null;
			var attendeeEmail = !string.IsNullOrWhiteSpace(user?.Email) ? user!.Email : eventResponseData.Email.Email;
			var attendeeName = !string.IsNullOrWhiteSpace(user?.Name) ? user!.Name : eventResponseData.Email.Name;
			var culture = user?.Culture;
			var calendarSenderEmail = user is not null
				? _userEmailService.GetDefaultEmail(user, dbContext, attendeeEmail)
				: eventResponseData.Email;
			if (calendarSenderEmail is null)
			{
				_logger.LogWarning("SendReaction skip: sender email not configured; eventId:{EventId};userEmailId:{UserEmailId}", [eventResponseData.Event.Id, eventResponseData.Email.Id]);
				return;
			}
			SendReactionCore(eventResponseData.Event, eventResponseData.Organizer, calendarSenderEmail, attendeeEmail, attendeeName, culture, reaction);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "SendReaction failed: eventId:{EventId};emailId:{EmailId};message:{Message}", [eventResponseData.Event.Id, eventResponseData.Email.Id, ex.Message]);
		}
	}

	/// <summary>
	/// Public entry for cancellation. It logs the request, rejects a missing event or user or an
	/// empty participant list, and runs the actual work inside a try so that no exception reaches
	/// the caller.
	/// </summary>
	public void SendCancellation(EventDetail eventDetail, List<EventParticipant> participants, User user, ISessionContext dbContext)
	{
		_logger.LogInformation("Инициирована отправка отмены события календаря. EventId: {EventId}; ParticipantCount: {ParticipantCount}; UserId: {UserId}",
			eventDetail?.Id,
			participants?.Count ?? 0,
			user?.Id);

		if (eventDetail == null || user == null || participants == null || participants.Count == 0)
		{
			_logger.LogWarning("Отмена события календаря не поставлена в email-outbox: отсутствуют событие, пользователь или получатели. EventId: {EventId}; ParticipantCount: {ParticipantCount}; UserId: {UserId}",
				eventDetail?.Id,
				participants?.Count ?? 0,
				user?.Id);
			return;
		}

		try
		{
			SendCancellationInternal(eventDetail, participants, user, dbContext);
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Не удалось поставить отмену события календаря в email-outbox. EventId: {EventId}; UserId: {UserId}",
				eventDetail.Id,
				user.Id);
		}
	}

	/// <summary>
	/// The outcome depends on who cancels. If the user's contact is the event organizer, a CANCEL
	/// goes to all other contact participants. Otherwise the user is treated as an attendee leaving
	/// the event, and a Decline REPLY is sent to the organizer.
	/// </summary>
	private void SendCancellationInternal(EventDetail eventDetail, List<EventParticipant> participants, User user, ISessionContext dbContext)
	{
		if (eventDetail == null || user == null || participants == null || participants.Count == 0)
			return;
		// Both ids are needed to decide which role applies; without either of them nothing is
		// sent.
		if (!user.ContactId.HasValue || !eventDetail.OrganizerId.HasValue)
			return;
		if (user.ContactId.Value == eventDetail.OrganizerId.Value)
		{
			// This is an early check only: it confirms that at least one other contact participant
			// with an email exists. The OrganizerActionContext built below recomputes the
			// recipient list on its own.
			var attendeeContactIds = participants
				.Where(x => x.EntityType == EntityTypes.Contact &&
					x.EntityId != user.ContactId.Value)
				.Select(x => x.EntityId)
				.Distinct()
				.ToList();

			if (attendeeContactIds.Count == 0)
				return;

			var attendeeContacts = _contactRepository.Get(attendeeContactIds, dbContext)
				.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Email))
				.ToList();

			if (attendeeContacts.Count == 0)
				return;

			var organizerContact = _contactRepository.Get(eventDetail.OrganizerId.Value, dbContext);
			if (organizerContact == null || string.IsNullOrWhiteSpace(organizerContact.Email))
			{
				_logger.LogWarning("SendCancellation skip: organizer is null or email empty; eventId:{EventId};organizerId:{OrganizerId}", [eventDetail.Id, eventDetail.OrganizerId]);
				return;
			}
			// For the organizer path, the sender lookup prefers the organizer contact's address.
			var calendarSenderEmail = ResolveCalendarSenderEmail(user, dbContext, organizerContact.Email);
			if (calendarSenderEmail is null)
			{
				_logger.LogWarning("SendCancellation skip: sender email not configured; eventId:{EventId};userId:{UserId}", [eventDetail.Id, user.Id]);
				return;
			}

			var cancelActionContext = new OrganizerActionContext(
				eventDetail,
				null,
				user,
				participants,
				_sendRequestCancelMessagePartKeys,
				_contactRepository,
				dbContext);
			SendCancellationCore(cancelActionContext, calendarSenderEmail);
			return;
		}

		// Runs before any of the checks below, so the user's stored invites for this event UID are
		// marked outdated even when the decline email cannot be sent.
		_eventEmailInviteRepository.MarkAsOutdated(user.Id, eventDetail.Uid, int.MaxValue);
		var attendeeContact = _contactRepository.Get(user.ContactId.Value, dbContext);
		if (attendeeContact == null || string.IsNullOrWhiteSpace(attendeeContact.Email))
		{
			_logger.LogWarning("SendCancellation skip: attendee is null or email empty; eventId:{EventId};contactId:{ContactId}", [eventDetail.Id, user.ContactId.Value]);
			return;
		}
		var organizer = _contactRepository.Get(eventDetail.OrganizerId.Value, dbContext);
		if (organizer == null || string.IsNullOrWhiteSpace(organizer.Email))
		{
			_logger.LogWarning("SendCancellation skip: organizer is null or email empty; eventId:{EventId};organizerId:{OrganizerId}", [eventDetail.Id, eventDetail.OrganizerId]);
			return;
		}
		// For the attendee path, the sender lookup prefers the attendee's own address, so the
		// decline appears to come from the attendee.
		var attendeeSenderEmail = ResolveCalendarSenderEmail(user, dbContext, attendeeContact.Email);
		if (attendeeSenderEmail is null)
		{
			_logger.LogWarning("SendCancellation skip: sender email not configured for attendee decline; eventId:{EventId};userId:{UserId}", [eventDetail.Id, user.Id]);
			return;
		}

		// Reuses the reaction pipeline, so an attendee cancelling looks to the organizer like a
		// normal Decline REPLY.
		SendReactionCore(eventDetail, organizer, attendeeSenderEmail, attendeeContact.Email, attendeeContact.FullName, user.Culture, AttendingType.Decline);
	}

	/// <summary>
	/// Creates one in-app notification per recipient participant, keyed by the participant's Id and
	/// typed by the action's entity type. Participants are counted even when their contact has no
	/// email. Nothing is published when the list is empty.
	/// </summary>
	private void SendNotifyToBell(OrganizerActionContext context)
	{
		var list = new List<EventNotification>();

		foreach (var item in context.Recepients)
		{
			list.Add(new EventNotification
			{
				Date = DateTime.UtcNow,
				EntityId = item.Id,
				EntityType = context.Keys.Type,
				Status = EventNotificationStatus.Default
			});
		}

		if (list.Count > 0)
		{
			_singleRmqBus.Publish(new SendEventNotificationMessage
			{
				Events = list,
				User = context.Owner
			});
		}
	}

	/// <summary>
	/// Shared email step for invitations, updates and (through a hand-off) cancellations. It stops
	/// at the first missing prerequisite: recipient contacts, an organizer, a sender with an SMTP
	/// server, and at least one recipient left after filtering. Each stop logs the reason.
	/// </summary>
	private void RegisterNotifyInEmailOutbox(OrganizerActionContext actionContext)
	{
		_logger.LogInformation("Инициирована отправка уведомления календаря. EventId: {EventId}; NotificationType: {NotificationType}; ParticipantCount: {ParticipantCount}; RecipientCount: {RecipientCount}",
			actionContext.EventDetail.Id,
			actionContext.Keys.Type,
			actionContext.Recepients.Count,
			actionContext.Contacts.Count);

		if (actionContext.Contacts.Count == 0)
		{
			_logger.LogWarning("Уведомление календаря не поставлено в очередь: отсутствуют контакты с email. EventId: {EventId}; NotificationType: {NotificationType}; ParticipantCount: {ParticipantCount}",
				actionContext.EventDetail.Id,
				actionContext.Keys.Type,
				actionContext.Recepients.Count);
			return;
		}

		if (!actionContext.EventDetail.OrganizerId.HasValue)
		{
			_logger.LogWarning("Уведомление календаря не поставлено в очередь: не указан организатор. EventId: {EventId}; NotificationType: {NotificationType}",
				actionContext.EventDetail.Id,
				actionContext.Keys.Type);
			return;
		}

		try
		{
			// The preferred sender address is the organizer contact's email, or the owner's email
			// if the organizer has none. This same address is later used to exclude the organizer
			// from recipients and to set Reply-To.
			var organizer = _contactRepository.Get(actionContext.EventDetail.OrganizerId.Value, actionContext.DbContext);
			var senderEmailAddress = !string.IsNullOrWhiteSpace(organizer?.Email)
				? organizer.Email
				: actionContext.Owner.Email;
			var senderEmail = ResolveCalendarSenderEmail(actionContext.Owner, actionContext.DbContext, senderEmailAddress);
			// A resolved mailbox without an SMTP server could not be delivered by the outbox, so
			// it is treated the same as no sender.
			if (senderEmail is null || string.IsNullOrWhiteSpace(senderEmail.Email) || string.IsNullOrWhiteSpace(senderEmail.EmailServer?.SmtpServer))
			{
				_logger.LogWarning("Уведомление календаря не поставлено в очередь: SMTP отправителя не настроен. EventId: {EventId}; NotificationType: {NotificationType}; UserId: {UserId}",
					actionContext.EventDetail.Id,
					actionContext.Keys.Type,
					actionContext.Owner.Id);
				return;
			}

			var sendList = new List<MailboxAddress>();
			var seenAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var contact in actionContext.Contacts)
			{
				if (!TryCreateMailboxAddress(contact.Email, contact.FullName, out var mailbox))
				{
					_logger.LogWarning("Получатель уведомления календаря исключён: некорректный email. EventId: {EventId}; NotificationType: {NotificationType}; ContactId: {ContactId}",
						actionContext.EventDetail.Id,
						actionContext.Keys.Type,
						contact.Id);
					continue;
				}
				if (string.Equals(mailbox.Address, senderEmailAddress, StringComparison.OrdinalIgnoreCase))
				{
					_logger.LogInformation("Получатель уведомления календаря исключён: адрес принадлежит организатору. EventId: {EventId}; NotificationType: {NotificationType}; ContactId: {ContactId}",
						actionContext.EventDetail.Id,
						actionContext.Keys.Type,
						contact.Id);
					continue;
				}
				if (!seenAddresses.Add(mailbox.Address))
				{
					_logger.LogInformation("Получатель уведомления календаря исключён: дублирующий email. EventId: {EventId}; NotificationType: {NotificationType}; ContactId: {ContactId}",
						actionContext.EventDetail.Id,
						actionContext.Keys.Type,
						contact.Id);
					continue;
				}
				sendList.Add(mailbox);
			}
			if (sendList.Count == 0)
			{
				_logger.LogWarning("Уведомление календаря не поставлено в очередь: после фильтрации не осталось получателей. EventId: {EventId}; NotificationType: {NotificationType}",
					actionContext.EventDetail.Id,
					actionContext.Keys.Type);
				return;
			}

			// The iCalendar object uses the owner's contact as ORGANIZER and the Method from the
			// keys. Its ATTENDEE list is built from all of the event's participants, not from the
			// filtered send list.
			var calendarObject = CreateCalendarObject(actionContext.EventDetail, actionContext.Owner.Contact, actionContext.Keys.Method, actionContext.DbContext);
			// An owner without a culture gets CultureConst.Default. The same language drives
			// template lookup and date formatting.
			var lang = !string.IsNullOrWhiteSpace(actionContext.Owner.Culture) ? actionContext.Owner.Culture! : CultureConst.Default;
			var userCulture = CultureExtensions.TryGetUserCultureInfo(lang);
			var userTimeZone = _userSettingsService.GetTimeZone(actionContext.Owner);
			var subjectPattern = _messageSettingsService.GetByKey(actionContext.Keys.SubjectKey, lang, actionContext.Keys.SubjectDef);
			var bodyPattern = _messageSettingsService.GetByKey(actionContext.Keys.PlainKey, lang, actionContext.Keys.PlainDef);
			var ownerName = actionContext.Owner.Name;
			// The event name is normalized once and reused in subject and body. The subject
			// pattern receives only the name; the body pattern receives the owner's name as {0}
			// and the event name as {1}.
			var normalizedEventName = EmailTools.NormalizePlainText(actionContext.EventDetail.Name ?? string.Empty);
			var subject = EmailTools.NormalizePlainText(
				EmailTools.FormatSafe(subjectPattern, normalizedEventName));
			var body = EmailTools.NormalizePlainText(
				EmailTools.FormatSafe(bodyPattern, ownerName, normalizedEventName));
			var html = string.Empty;
			switch (actionContext.Keys.Type)
			{
				// Only invitations embed material links. Each BuildMaterialLinks call saves new
				// one-day link items, so every invitation sent creates fresh links.
				case EntityTypes.EventEmailInvite:
					var fileLinks = BuildMaterialLinks(actionContext.EventDetail, actionContext.DbContext);
					html = CreateInvitationHtml(
						actionContext.Keys.HtmlKey,
						actionContext.Keys.HtmlFilesKey,
						lang,
						actionContext.EventDetail,
						actionContext.Owner.Contact.FullName,
						sendList.Select(x => x.Address).ToList(),
						userCulture,
						userTimeZone,
						fileLinks);
					break;
				case EntityTypes.EventEmailUpdate:
					BuildMaterialLinks(actionContext.EventDetail, actionContext.DbContext);
					html = CreateChangesHtml(
						actionContext,
						sendList.Select(x => x.Address).ToList(),
						userCulture,
						userTimeZone,
						lang);
					break;
				// Returns here so the generic message below is not built; SendCancellationCore
				// creates its own CANCEL calendar and enqueues the message itself.
				case EntityTypes.EventEmailCancel:
					SendCancellationCore(actionContext, senderEmail);
					return;
			}

			// From is the resolved sender account. When that account is the customer fallback,
			// Reply-To points back to the organizer's preferred address, unless the two addresses
			// are the same.
			var smtpMessage = _mimeMessageBuilder.Create(subject, body, html,
				new MailboxAddress(senderEmail.Name, senderEmail.Email), sendList, calendarObject);
			AddReplyToIfNeeded(smtpMessage, senderEmail.Email, senderEmailAddress, actionContext.Owner.Name);

			// ParticipantIds lists every recipient participant from the context, including those
			// whose address was dropped during filtering.
			_emailMessageOutboxService.EnqueueSmtpSend(smtpMessage, new EnqueueSmtpSendRequest
			{
				EmailId = senderEmail.Id,
				Type = EmailMessageSendType.Notification,
				ParticipantIds = actionContext.Recepients.Select(x => x.Id).ToArray(),
			});
			_logger.LogInformation("Уведомление календаря поставлено в email-outbox. EventId: {EventId}; NotificationType: {NotificationType}; RecipientCount: {RecipientCount}; UserEmailId: {UserEmailId}",
				actionContext.EventDetail.Id,
				actionContext.Keys.Type,
				sendList.Count,
				senderEmail.Id);
		}
		catch (Exception e)
		{
			_logger.LogError(e, "Не удалось поставить уведомление календаря в email-outbox. EventId: {EventId}; NotificationType: {NotificationType}; UserId: {UserId}",
				actionContext.EventDetail.Id,
				actionContext.Keys.Type,
				actionContext.Owner.Id);
		}
	}

	/// <summary>
	/// Fills the cancellation HTML template. The date range runs from the event start to the end
	/// computed by EventTools, formatted in the owner's time zone. The template is looked up for
	/// the language first and then without one; a missing template yields an empty body.
	/// </summary>
	private string CreateCancelHtml(OrganizerActionContext actionContext, string lang)
	{
		var htmlKey = actionContext.Keys.HtmlKey;
		_ = actionContext.Keys.HtmlFilesKey;
		var userCulture = CultureExtensions.TryGetUserCultureInfo(lang);
		var userTimeZone = _userSettingsService.GetTimeZone(actionContext.Owner);
		var organizerName = actionContext.Owner.Contact.FullName;
		var eventDetail = actionContext.EventDetail;
		var attendees = actionContext.Contacts.Select(x => TryCreateMailboxAddress(x.Email, x.FullName, out var m) ? m.Address : null).Where(x => x != null).ToList();
		var change = EmailTools.FormatEmailDateRange(
			eventDetail.StartDate,
			EventTools.GetEventEndDateUtc(eventDetail.StartDate, eventDetail.DurationInSeconds, eventDetail.IsAllDay ?? false),
			eventDetail.IsAllDay ?? false,
			userCulture,
			userTimeZone);
		var body = _messageSettingsService.GetByKey(htmlKey, lang) ?? _messageSettingsService.GetByKey(htmlKey) ?? string.Empty;
		return body.Replace(PEventName, EncodeEmailHtmlValue(eventDetail.Name))
			.Replace(PEventDate, EncodeEmailHtmlValue(change))
			.Replace(PEventDescription, EncodeEmailHtmlValue(eventDetail.Description))
			.Replace(PEventPlace, EncodeEmailHtmlValue(eventDetail.Address))
			.Replace(POrganizer, EncodeEmailHtmlValue(organizerName));
	}

	/// <summary>
	/// Creates a read-access, file-type LinkItem for each material document, valid for one day from
	/// now, and saves it before asking the link service for its public form. It returns an empty
	/// list when the event has no materials.
	/// </summary>
	private List<(LinkDataModel Link, string Name)> BuildMaterialLinks(EventDetail eventDetail, ISessionContext ctx)
	{
		var links = new List<(LinkDataModel, string)>();

		var documents = _eventRepository.GetMaterials(eventDetail.Id, ctx);

		if (documents is { Count: > 0 })
		{
			foreach (var d in _documentRepository.GetShort(documents))
			{
				var li = new LinkItem
				{
					EntityId = d.FileId,
					LifeTime = LinkLifeTimeType.AvailabilityPeriod,
					AccessType = AccessType.Read,
					EntityType = EntityTypes.File,
					ExpirationDate = DateTime.UtcNow.AddDays(1)
				};
				_linkItemRepository.Save(li);
				var link = _linkService.GetMapLink(li);
				links.Add((link, d.Name));
			}
		}

		return links;
	}

	private string CreateInvitationHtml(string bodyKey, string filesKey, string lang, EventDetail eventData, string organizerFullName, IEnumerable<string> attendees, CultureInfo userCulture, CalendarTimeZone userTimeZone, List<(LinkDataModel url, string name)> fileLinks = null)
	{
		var dateTimeString = EmailTools.FormatEmailDateRange(
			eventData.StartDate,
			EventTools.GetEventEndDateUtc(eventData.StartDate, eventData.DurationInSeconds, eventData.IsAllDay ?? false),
			eventData.IsAllDay ?? false,
			userCulture,
			userTimeZone);
		var body = (_messageSettingsService.GetByKey(bodyKey, lang) ?? _messageSettingsService.GetByKey(bodyKey) ?? string.Empty)
			.Replace(PEventName, EncodeEmailHtmlValue(eventData.Name))
			.Replace(PEventDate, EncodeEmailHtmlValue(dateTimeString))
			.Replace(PEventDescription, EncodeEmailHtmlValue(eventData.Description))
			.Replace(PEventPlace, EncodeEmailHtmlValue(eventData.Address))
			.Replace(POrganizer, EncodeEmailHtmlValue(organizerFullName))
			.Replace(PParticipants, string.Join(',', attendees.Select(EncodeEmailHtmlValue)));

		if (fileLinks?.Count > 0)
		{
			var sb = new StringBuilder();
			foreach (var fileLink in fileLinks)
			{
				// The URL goes into an attribute, so it gets the attribute encoder, which does not
				// add <br> for line breaks. The visible file name uses the value encoder.
				sb.AppendLine($"<li><a href=\"{EncodeEmailHtmlAttributeValue(fileLink.url.Url)}\">{EncodeEmailHtmlValue(fileLink.name)}</a></li>");
			}

			var filesBody = _messageSettingsService.GetByKey(filesKey, lang) ?? _messageSettingsService.GetByKey(filesKey);
			if (!string.IsNullOrEmpty(filesBody))
			{
				filesBody = filesBody.Replace("@file_links_items", sb.ToString());
				body = body.Replace("@file_links", filesBody);
			}
		}
		else
		{
			// With no links, the placeholder is removed (case-insensitively) so it does not show
			// in the email.
			body = body.Replace("@file_links", string.Empty, StringComparison.OrdinalIgnoreCase);
		}

		return body;
	}

	/// <summary>
	/// Builds the update email by comparing the original event with the new one. Time counts as
	/// changed when start, duration or all-day differs; place counts as changed on an ordinal
	/// address difference. Example: old start 10:00 with 3600 seconds and new start 11:00 with 3600
	/// seconds gives isTimeChanged true, so the old-date row is shown and the changes block lists
	/// time.
	/// </summary>
	private string CreateChangesHtml(OrganizerActionContext actionContext, ICollection<string> attendees, CultureInfo userCulture, CalendarTimeZone userTimeZone, string lang)
	{
		var owner = actionContext.Owner;
		var organizerName = actionContext.Owner.Contact.FullName;
		var oldEventDetail = actionContext.OriginalEventDetail;
		var eventDetail = actionContext.EventDetail;
		var oldIsAllDay = oldEventDetail.IsAllDay ?? false;
		var isAllDay = eventDetail.IsAllDay ?? false;
		// When the update targets one occurrence, its previous start is its recurrence id, not the
		// series start stored on the original.
		var oldStartDateUtc = eventDetail.RecurrenceDt ?? oldEventDetail.StartDate;
		var oldEndDateUtc = EventTools.GetEventEndDateUtc(oldStartDateUtc, oldEventDetail.DurationInSeconds, oldIsAllDay);
		var newEndDateUtc = EventTools.GetEventEndDateUtc(eventDetail.StartDate, eventDetail.DurationInSeconds, isAllDay);
		var newTime = EmailTools.FormatEmailDateRange(
			eventDetail.StartDate,
			newEndDateUtc,
			isAllDay,
			userCulture,
			userTimeZone);
		var oldTime = EmailTools.FormatEmailDateRange(
			oldStartDateUtc,
			oldEndDateUtc,
			oldIsAllDay,
			userCulture,
			userTimeZone);
		var encodedEventName = EncodeEmailHtmlValue(eventDetail.Name);
		var encodedNewTime = EncodeEmailHtmlValue(newTime);
		var encodedEventDescription = EncodeEmailHtmlValue(eventDetail.Description);
		var encodedEventPlace = EncodeEmailHtmlValue(eventDetail.Address);
		var encodedOrganizerName = EncodeEmailHtmlValue(organizerName);
		var encodedAttendees = FormatAttendeesHtml(attendees);
		var isTimeChanged = oldStartDateUtc != eventDetail.StartDate ||
			oldEventDetail.DurationInSeconds != eventDetail.DurationInSeconds ||
			oldIsAllDay != isAllDay;
		var isPlaceChanged = !string.Equals(oldEventDetail.Address, eventDetail.Address, StringComparison.Ordinal);
		var encodedOldTime = EncodeEmailHtmlValue(oldTime);
		var changesBlock = BuildChangesBlockHtml(
			isTimeChanged,
			isPlaceChanged,
			encodedOldTime,
			encodedNewTime,
			oldEventDetail.Address,
			eventDetail.Address,
			lang);
		// Template sections are shown or hidden by replacing "@display…" flags inside style
		// attributes: an empty string shows the section, and display:none hides it. The old name
		// and old description rows are always hidden.
		const string hiddenStyle = "style=\"display:none;\"";
		var hasDescription = !string.IsNullOrWhiteSpace(eventDetail.Description);
		var hasPlace = isPlaceChanged || !string.IsNullOrWhiteSpace(eventDetail.Address);
		var body = (_messageSettingsService.GetByKey("Email.ChangeEvent|BodyHtml", lang) ??
			_messageSettingsService.GetByKey("Email.ChangeEvent|BodyHtml") ?? string.Empty)
			.Replace(PEventName, encodedEventName)
			.Replace(PEventDate, encodedNewTime)
			.Replace(PEventDescription, encodedEventDescription)
			.Replace(PEventPlace, encodedEventPlace)
			.Replace("@changesblock", changesBlock)
			.Replace(POrganizer, encodedOrganizerName)
			.Replace(PParticipants, encodedAttendees)
			.Replace("@eventoldname", string.Empty)
			.Replace("@eventolddate", encodedOldTime)
			.Replace("@eventolddescription", string.Empty)
			.Replace("@eventoldplace", EncodeEmailHtmlValue(GetChangedFieldDisplayValue(oldEventDetail.Address)))
			.Replace("@displayeventoldname", hiddenStyle)
			.Replace("@displayeventolddate", isTimeChanged ? string.Empty : hiddenStyle)
			.Replace("@displayheadeventdescription", hasDescription ? string.Empty : hiddenStyle)
			.Replace("@displayeventolddescription", hiddenStyle)
			.Replace("@displayeventdescription", hasDescription ? string.Empty : hiddenStyle)
			.Replace("@displayheadeventplace", hasPlace ? string.Empty : hiddenStyle)
			.Replace("@displayeventoldplace", isPlaceChanged ? string.Empty : hiddenStyle)
			.Replace("@displayeventplace", hasPlace ? string.Empty : hiddenStyle);
		return body;
	}

	private static string BuildChangesBlockHtml(bool isTimeChanged, bool isPlaceChanged, string oldTime, string newTime, string oldPlace, string newPlace, string lang)
	{
		var isEnglish = IsEnglishCulture(lang);
		var titleText = isEnglish
			? "Changed:"
			: "Изменено:";
		var timeText = isEnglish ? "Time" : "Время";
		var placeText = isEnglish ? "Location" : "Место проведения";
		var timeChangedDescriptionItem = isEnglish ? "time" : "время";
		var placeChangedDescriptionItem = isEnglish ? "location" : "место проведения";
		var changedItems = new List<string>();
		if (isTimeChanged)
		{
			changedItems.Add(timeChangedDescriptionItem);
		}
		if (isPlaceChanged)
		{
			changedItems.Add(placeChangedDescriptionItem);
		}
		if (changedItems.Count == 0)
		{
			return string.Empty;
		}
		var sb = new StringBuilder();
		sb.AppendLine("<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"margin:20px 0 0 0; border-collapse:collapse;\">");
		sb.AppendLine("    <tr>");
		var changedItemsText = string.Join(", ", changedItems);
		sb.AppendLine($"        <td style=\"padding:0 0 12px 0; font-size:14px; line-height:21px; color:#333333;\"><strong>{titleText}</strong> {changedItemsText}.</td>");
		sb.AppendLine("    </tr>");
		sb.AppendLine("    <tr>");
		sb.AppendLine("        <td>");
		sb.AppendLine("            <table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"border-collapse:separate; border-spacing:0; background-color:#fff8e8; border:1px solid #f2d7a6; border-radius:4px;\">");
		var isFirstChangedField = true;
		if (isTimeChanged)
		{
			AppendChangedFieldHtml(sb, timeText, oldTime, newTime, isFirstChangedField);
			isFirstChangedField = false;
		}
		if (isPlaceChanged)
		{
			AppendChangedFieldHtml(
				sb,
				placeText,
				EncodeEmailHtmlValue(GetChangedFieldDisplayValue(oldPlace)),
				EncodeEmailHtmlValue(GetChangedFieldDisplayValue(newPlace)),
				isFirstChangedField);
		}
		sb.AppendLine("            </table>");
		sb.AppendLine("        </td>");
		sb.AppendLine("    </tr>");
		sb.AppendLine("</table>");
		return sb.ToString();
	}

	/// <summary>
	/// Only an exact, case-insensitive match with CultureConst.En selects English labels. Any other
	/// value, including null or a regional variant that differs from the constant, gets the Russian
	/// labels.
	/// </summary>
	private static bool IsEnglishCulture(string lang)
	{
		return !string.IsNullOrWhiteSpace(lang) &&
			string.Equals(lang, CultureConst.En, StringComparison.InvariantCultureIgnoreCase);
	}

	/// <summary>
	/// Writes a field name row, the old value struck through, and the new value. Every group after
	/// the first gets a top border to separate it from the one before. Values are inserted as
	/// given, so callers must pass HTML-encoded text.
	/// </summary>
	private static void AppendChangedFieldHtml(StringBuilder builder, string fieldName, string oldValue, string newValue, bool isFirstField)
	{
		var topBorderStyle = isFirstField ? string.Empty : " border-top:1px solid #f2d7a6;";
		builder.AppendLine("                <tr>");
		builder.AppendLine($"                    <td style=\"padding:16px 16px 6px 16px; font-size:14px; line-height:21px; font-weight:bold; color:#333333;{topBorderStyle}\">{fieldName}</td>");
		builder.AppendLine("                </tr>");
		builder.AppendLine("                <tr>");
		builder.AppendLine($"                    <td style=\"padding:0 16px 6px 16px; font-size:14px; line-height:21px; color:#999999;\"><s>{oldValue}</s></td>");
		builder.AppendLine("                </tr>");
		builder.AppendLine("                <tr>");
		builder.AppendLine($"                    <td style=\"padding:0 16px 16px 16px; font-size:14px; line-height:21px; color:#333333;\">{newValue}</td>");
		builder.AppendLine("                </tr>");
	}

	/// <summary>
	/// Drops blank addresses, encodes the rest and joins them with "&lt;br&gt;". A null or
	/// all-blank input gives an empty string.
	/// </summary>
	private static string FormatAttendeesHtml(IEnumerable<string> attendees)
	{
		if (attendees == null)
		{
			return string.Empty;
		}
		var encodedAttendees = attendees
			.Where(x => !string.IsNullOrWhiteSpace(x))
			.Select(EncodeEmailHtmlValue)
			.ToList();
		return encodedAttendees.Count == 0 ? string.Empty : string.Join("<br>", encodedAttendees);
	}

	/// <summary>
	/// HTML-encodes the text and then turns line breaks into "&lt;br&gt;". CRLF is replaced first
	/// so that "a\r\nb" becomes "a&lt;br&gt;b" and not two breaks. Null or empty input gives an
	/// empty string.
	/// </summary>
	public static string EncodeEmailHtmlValue(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return string.Empty;
		}
		return WebUtility.HtmlEncode(value)
			.Replace("\r\n", "<br>", StringComparison.Ordinal)
			.Replace("\n", "<br>", StringComparison.Ordinal)
			.Replace("\r", "<br>", StringComparison.Ordinal);
	}

	private static string EncodeEmailHtmlAttributeValue(string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return string.Empty;
		}
		return WebUtility.HtmlEncode(value);
	}

	/// <summary>
	/// Supplies fixed display text for a blank place, so a removed address still shows something in
	/// the old or new row.
	/// </summary>
	private static string GetChangedFieldDisplayValue(string value)
	{
		return string.IsNullOrWhiteSpace(value)
			? "Не указано"
			: value;
	}

	/// <summary>
	/// End equals start plus the duration when the duration is positive. With no duration, an
	/// all-day event ends at the next midnight and any other event ends at its start. Example: a
	/// start at 14:30 with duration 0 and all-day set gives the next day's 00:00.
	/// </summary>
	[Obsolete]
	private static DateTime GetEventEndDateUtc(DateTime startDate, long durationInSeconds, bool isAllDay)
	{
		return durationInSeconds > 0
			? startDate.AddSeconds(durationInSeconds)
			: isAllDay
				? startDate.Date.AddDays(1)
				: startDate;
	}

	/// <summary>
	/// Builds and queues one CANCEL message for every valid participant contact. The sender's
	/// display name is the owner's name, or the mailbox name if the owner has none. The pattern
	/// lookups run before the try block, so their exceptions reach the caller.
	/// </summary>
	private void SendCancellationCore(OrganizerActionContext actionContext, UserEmail senderEmail)
	{
		var eventDetail = actionContext.EventDetail;
		var participantContacts = actionContext.Contacts;
		var owner = actionContext.Owner;
		if (eventDetail is null || senderEmail is null || participantContacts is null || participantContacts.Count == 0)
			return;

		var lang = string.IsNullOrWhiteSpace(owner?.Culture) ? CultureConst.Default : owner.Culture;
		var senderFullName = !string.IsNullOrWhiteSpace(owner?.Name) ? owner!.Name : senderEmail.Name;
		var subjectPattern = _messageSettingsService.GetByKey(actionContext.Keys.SubjectKey, lang, actionContext.Keys.SubjectDef);
		var bodyPattern = _messageSettingsService.GetByKey(actionContext.Keys.PlainKey, lang, actionContext.Keys.PlainDef);
		try
		{
			// A CANCEL without the original UID cannot be matched by the recipient's calendar, and
			// a default start would produce a meaningless DTSTART; both cases skip sending.
			if (string.IsNullOrWhiteSpace(eventDetail.Uid))
			{
				_logger.LogWarning("SendCancellation skip: uid is empty; eventId:{EventId}", [eventDetail.Id]);
				return;
			}
			if (eventDetail.StartDate == default)
			{
				_logger.LogWarning("SendCancellation skip: start date is default; eventId:{EventId}", [eventDetail.Id]);
				return;
			}
			if (!TryCreateMailboxAddress(senderEmail.Email, senderFullName, out var fromMailbox))
			{
				_logger.LogWarning("SendCancellation skip: invalid sender email; eventId:{EventId};smtpEmail:{SmtpEmail};userEmailId:{UserEmailId}", [eventDetail.Id, senderEmail.Email, senderEmail.Id]);
				return;
			}

			var normalizedEventName = EmailTools.NormalizePlainText(eventDetail.Name ?? string.Empty);
			var subject = EmailTools.NormalizePlainText(EmailTools.FormatSafe(subjectPattern, normalizedEventName));
			// The body uses string.Format, not FormatSafe, with {0} as the sender's name and {1}
			// as the event name. A pattern that references more arguments throws FormatException,
			// which the catch below logs.
			var body = EmailTools.NormalizePlainText(string.Format(CultureInfo.InvariantCulture, bodyPattern, senderFullName, normalizedEventName));
			var isAllDay = eventDetail.IsAllDay ?? false;
			var eventEndDateUtc = EventTools.GetEventEndDateUtc(eventDetail.StartDate, eventDetail.DurationInSeconds, isAllDay);
			var toRecipients = new List<MailboxAddress>();
			var seenRecipients = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var cancelledAttendees = new List<Attendee>();
			var seenAttendees = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			foreach (var contact in participantContacts)
			{
				if (contact == null || string.IsNullOrWhiteSpace(contact.Email))
				{
					_logger.LogWarning("SendCancellation skip: participant email empty; eventId:{EventId}", [eventDetail.Id]);
					continue;
				}
				if (!TryCreateMailboxAddress(contact.Email, contact.FullName, out var toMailbox))
				{
					_logger.LogWarning("SendCancellation skip: invalid participant email; eventId:{EventId};participantId:{ParticipantId};email:{Email}", [eventDetail.Id, contact.Id, contact.Email]);
					continue;
				}
				// Recipients and attendee entries use separate sets keyed on the same trimmed
				// address, so both lists hold each address once.
				if (seenRecipients.Add(toMailbox.Address))
				{
					toRecipients.Add(toMailbox);
				}
				if (seenAttendees.Add(toMailbox.Address))
				{
					cancelledAttendees.Add(new Attendee
					{
						Email = toMailbox.Address,
						Name = !string.IsNullOrWhiteSpace(toMailbox.Name) ? toMailbox.Name : contact.FullName,
						PartStat = AttendeePartStat.NeedsAction,
					});
				}
			}
			if (toRecipients.Count == 0)
			{
				_logger.LogWarning("SendCancellation skip: no valid recipients; eventId:{EventId}", [eventDetail.Id]);
				return;
			}

			// The cancelled VEVENT repeats the UID, RECURRENCE-ID and SEQUENCE of the event so
			// clients can find the entry to remove. ORGANIZER is the owner's contact when it has
			// an email, otherwise the sender.
			var cancelledEvent = new EventDav
			{
				UID = eventDetail.Uid,
				Summary = normalizedEventName,
				Start = eventDetail.StartDate,
				End = eventEndDateUtc,
				Status = Statuses.CANCELLED,
				RecurrenceId = eventDetail.RecurrenceDt,
				IsAllDay = isAllDay,
				StartDateWithoutTime = isAllDay,
				EndDateWithoutTime = isAllDay,
				Organizer = new ContactDav
				{
					Name = !string.IsNullOrWhiteSpace(owner?.Contact?.Email) ? owner.Contact.FullName : senderFullName,
					Email = !string.IsNullOrWhiteSpace(owner?.Contact?.Email) ? owner.Contact.Email : !string.IsNullOrWhiteSpace(senderEmail.Email) ? senderEmail.Email : fromMailbox.Address,
				},
				Sequence = eventDetail.Sequence,
				Attendees = cancelledAttendees,
			};

			var calendar = new CalendarDav
			{
				Method = Method.CANCEL,
				Events = new List<EventDav> { cancelledEvent }
			};
			// Dates are normalized to UTC kind before the message builder gets the calendar.
			NormalizeCalendarDatesForUtcEmail(calendar);
			var cancelHtml = CreateCancelHtml(actionContext, lang);
			var smtpMessage = _mimeMessageBuilder.Create(subject, body, cancelHtml, fromMailbox, toRecipients, calendar);
			AddReplyToIfNeeded(smtpMessage, senderEmail.Email, owner?.Contact?.Email, senderFullName);
			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation(
					"Queue calendar cancel: uid:{Uid};eventId:{EventId};userEmailId:{UserEmailId};calendarMethod:{CalendarMethod};method:{Method};from:{From};toCount:{ToCount};attendeeCount:{AttendeeCount}",
					eventDetail.Uid,
					eventDetail.Id,
					senderEmail.Id,
					calendar.Method,
					"CANCEL",
					fromMailbox.Address,
					toRecipients.Count,
					cancelledAttendees.Count);
			}

			_emailMessageOutboxService.EnqueueSmtpSend(smtpMessage, new EnqueueSmtpSendRequest
			{
				EmailId = senderEmail.Id,
				Type = EmailMessageSendType.Notification,
			});
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "SendCancellation failed: eventId:{EventId};emailId:{EmailId};message:{Message}", [eventDetail.Id, senderEmail.Id, ex.Message]);
		}
	}

	/// <summary>
	/// Sends a REPLY with one ATTENDEE to the organizer. From is the sender mailbox address
	/// carrying the attendee's display name, To is the organizer, and Reply-To is the attendee's
	/// real address whenever it differs from the sender account.
	/// </summary>
	private void SendReactionCore(
		EventDetail eventItem,
		Contact organizer,
		UserEmail senderEmail,
		string attendeeEmail,
		string attendeeName,
		string culture,
		AttendingType reaction)
	{
		if (eventItem is null || organizer is null || senderEmail is null)
			return;
		if (string.IsNullOrWhiteSpace(organizer.Email))
		{
			_logger.LogWarning("SendReaction skip: organizer email is empty; eventId:{EventId}", [eventItem.Id]);
			return;
		}
		if (string.IsNullOrWhiteSpace(attendeeEmail))
		{
			_logger.LogWarning("SendReaction skip: attendee email is empty; eventId:{EventId}", [eventItem.Id]);
			return;
		}

		try
		{
			if (string.IsNullOrWhiteSpace(eventItem.Uid))
			{
				_logger.LogWarning("SendReaction skip: uid is empty; eventId:{EventId}", [eventItem.Id]);
				return;
			}
			if (eventItem.StartDate == default)
			{
				_logger.LogWarning("SendReaction skip: start date is default; eventId:{EventId}", [eventItem.Id]);
				return;
			}
			if (!TryCreateMailboxAddress(senderEmail.Email, attendeeName, out var fromMailbox))
			{
				_logger.LogWarning("SendReaction skip: invalid sender email; eventId:{EventId};smtpEmail:{SmtpEmail};userEmailId:{UserEmailId}", [eventItem.Id, senderEmail.Email, senderEmail.Id]);
				return;
			}
			if (!TryCreateMailboxAddress(organizer.Email, organizer.FullName, out var organizerMailbox))
			{
				_logger.LogWarning("SendReaction skip: invalid organizer email; eventId:{EventId};email:{Email}", [eventItem.Id, organizer.Email]);
				return;
			}

			var lang = string.IsNullOrWhiteSpace(culture) ? CultureConst.Default : culture;
			var normalizedEventName = EmailTools.NormalizePlainText(eventItem.Name ?? string.Empty);
			var isAllDay = eventItem.IsAllDay ?? false;
			var startDateUtc = eventItem.StartDate;
			var endDateUtc = EventTools.GetEventEndDateUtc(startDateUtc, eventItem.DurationInSeconds, isAllDay);

			// The attendee's time zone is looked up only for a positive UserId. Customer fallback
			// mailboxes from MapUserEmail carry a negative id, so they use offset 0 and the body
			// shows UTC times.
			var attendeeUser = senderEmail.UserId > 0 ? _userService.Get(senderEmail.UserId, false) : null;
			var attendeeTimeZone = attendeeUser is not null ? _userSettingsService.GetTimeZone(attendeeUser) : null;
			var timeZoneOffsetMinutes = attendeeTimeZone?.UtcOffsetMinutes ?? 0;
			var dateTimeWithTimezone = EmailHtmlBuilderExtension.GetDateTimeWithTimezone(
				startDateUtc,
				endDateUtc,
				timeZoneOffsetMinutes,
				timeZoneOffsetMinutes,
				isAllDay);
			string messageBodyPattern;
			string subjectPattern;
			AttendeePartStat attendeePartStat;
			// Accept and YesForSurely both map to ACCEPTED. Any reaction outside the listed cases
			// returns without sending. In the body patterns, {0} is the attendee's email, {1} the
			// event name and {2} the formatted start.
			switch (reaction)
			{
				case AttendingType.Accept:
				case AttendingType.YesForSurely:
					messageBodyPattern = _messageSettingsService.GetByKey("Notification.EventInviteAccept.Body", lang)
						?? "Пользователь {0} подтвердил участие в событии \"{1}\". Начало события: {2}";
					subjectPattern = _messageSettingsService.GetByKey("Notification.EventInviteAccept.Subject", lang)
						?? "Приглашение на \"{0}\" принято";
					attendeePartStat = AttendeePartStat.Accepted;
					break;
				case AttendingType.Decline:
					messageBodyPattern = _messageSettingsService.GetByKey("Notification.EventInviteDeclin.Body", lang)
						?? "Пользователь {0} отказался от участия в событии \"{1}\". Начало события: {2}";
					subjectPattern = _messageSettingsService.GetByKey("Notification.EventInviteDeclin.Subject", lang)
						?? "Приглашение на \"{0}\" отклонено";
					attendeePartStat = AttendeePartStat.Declined;
					break;
				case AttendingType.Tentative:
					messageBodyPattern = _messageSettingsService.GetByKey("Notification.EventInviteTentative.Body", lang)
						?? "Пользователь {0} ответил \"может быть\" на приглашение в событие \"{1}\". Начало события: {2}";
					subjectPattern = _messageSettingsService.GetByKey("Notification.EventInviteTentative.Subject", lang)
						?? "Участие в \"{0}\" под вопросом";
					attendeePartStat = AttendeePartStat.Tentative;
					break;
				default:
					return;
			}
			MailboxAddress replyToMailbox = null;
			if (!string.Equals(senderEmail.Email, attendeeEmail, StringComparison.OrdinalIgnoreCase) &&
				TryCreateMailboxAddress(attendeeEmail, attendeeName, out var normalizedReplyToMailbox))
			{
				replyToMailbox = normalizedReplyToMailbox;
			}
			var body = EmailTools.NormalizePlainText(string.Format(CultureInfo.InvariantCulture, messageBodyPattern, attendeeEmail, normalizedEventName, dateTimeWithTimezone));
			var subject = EmailTools.NormalizePlainText(EmailTools.FormatSafe(subjectPattern, normalizedEventName));
			var reactedEvent = new EventDav
			{
				UID = eventItem.Uid,
				Summary = normalizedEventName,
				Organizer = new ContactDav
				{
					Name = organizer.FullName,
					Email = organizer.Email,
				},
				Start = startDateUtc,
				End = endDateUtc,
				RecurrenceId = eventItem.RecurrenceDt,
				Sequence = eventItem.Sequence,
				IsAllDay = isAllDay,
				StartDateWithoutTime = isAllDay,
				EndDateWithoutTime = isAllDay,
				Attendees = new List<Attendee>()
			};
			reactedEvent.Attendees.Add(new Attendee
			{
				Email = attendeeEmail,
				Name = attendeeName,
				PartStat = attendeePartStat,
			});
			var calendar = new CalendarDav
			{
				Method = Method.REPLY,
				Events = new List<EventDav> { reactedEvent }
			};
			NormalizeCalendarDatesForUtcEmail(calendar);

			var smtpMessage = _mimeMessageBuilder.Create(subject, body, null, fromMailbox, new List<MailboxAddress> { organizerMailbox }, calendar);
			if (replyToMailbox != null)
			{
				smtpMessage.ReplyTo.Add(replyToMailbox);
			}
			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation(
					"Queue calendar reply: uid:{Uid};eventId:{EventId};userEmailId:{UserEmailId};calendarMethod:{CalendarMethod};method:{Method};from:{From};to:{To}",
					eventItem.Uid,
					eventItem.Id,
					senderEmail.Id,
					calendar.Method,
					"REPLY",
					fromMailbox.Address,
					organizerMailbox.Address);
			}

			_emailMessageOutboxService.EnqueueSmtpSend(smtpMessage, new EnqueueSmtpSendRequest
			{
				EmailId = senderEmail.Id,
				Type = EmailMessageSendType.Reaction,
			});
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "SendReaction failed: eventId:{EventId};emailId:{EmailId};message:{Message}", [eventItem.Id, senderEmail.Id, ex.Message]);
		}
	}

	/// <summary>
	/// Returns the user's default mailbox for the preferred From address. When that lookup returns
	/// null or throws ApiException, it falls back to the customer-level SMTP mailbox; other
	/// exceptions propagate. A null user gives null.
	/// </summary>
	private UserEmail ResolveCalendarSenderEmail(User user, ISessionContext session, string preferredFrom)
	{
		if (user is null)
			return null;
		try
		{
			var senderEmail = _userEmailService.GetDefaultEmail(user, session, preferredFrom);
			if (senderEmail is not null)
				return senderEmail;
			_logger.LogWarning(
				"ResolveCalendarSenderEmail fallback to customer smtp: default sender email is null; userId:{UserId};customerId:{CustomerId};from:{From}",
				[user.Id, user.CustomerId, preferredFrom]);
		}
		catch (ApiException ex)
		{
			_logger.LogWarning(ex, "ResolveCalendarSenderEmail fallback to customer smtp: userId:{UserId};customerId:{CustomerId};from:{From}",
				[user.Id, user.CustomerId, preferredFrom]);
		}

		return GetSendUser(user.CustomerId);
	}

	/// <summary>
	/// Resolves the customer's notification mailbox. If the settings have no EmailId, it tries once
	/// to seed SMTP from the customer's email servers and reads the settings again. Stored SMTP
	/// with both an email and a server is used directly. Otherwise the referenced mailbox is
	/// loaded, its SMTP data is copied into the settings with the password encrypted, and the
	/// settings are saved.
	/// </summary>
	private UserEmail GetSendUser(int customerId)
	{
		var setting = _customerSettingsService.Get(customerId);
		var smtp = setting?.Smtp;
		var emailId = smtp?.EmailId;
		if (emailId == null)
		{
			InitSmtpFromEmailServer(customerId, setting);
			setting = _customerSettingsService.Get(customerId) ?? setting;
			smtp = setting?.Smtp;
			emailId = smtp?.EmailId;
			if (emailId == null)
			{
				_logger.LogWarning("Not set notifications email for customer {CustomerId}", [customerId]);
				return null;
			}
		}

		// By this point the settings are non-null, because EmailId was read from them. The
		// assignment keeps the SMTP object attached to the settings saved below.
		smtp ??= setting.Smtp ?? new EmailSettingsSerialize();
		setting.Smtp = smtp;
		if (!string.IsNullOrWhiteSpace(smtp.Email) && !string.IsNullOrWhiteSpace(smtp.SmtpServer))
		{
			return MapUserEmail(customerId, smtp);
		}

		var email = _userEmailService.GetEmail(emailId.Value);
		if (email == null)
		{
			_logger.LogError("Email not found please set notifications email for customer {CustomerId}", [customerId]);
			return null;
		}

		if (string.IsNullOrWhiteSpace(email.EmailServer?.SmtpServer))
		{
			_logger.LogError("Not found notification email server for email Id:{EmailId};email:{Email}", [email.Id, email.Email]);
			return null;
		}

		// The mailbox owner's contact name becomes the stored sender display name, so later
		// notifications keep using it without this lookup.
		var user = _userService.GetByIds(new List<long> { email.UserId }, false).FirstOrDefault();

		if (string.IsNullOrWhiteSpace(smtp.Email) || string.IsNullOrWhiteSpace(smtp.SmtpServer))
		{
			smtp.Email = email.Email;
			smtp.Login = email.Login;
			smtp.SmtpPort = email.EmailServer.SmtpPort;
			smtp.SmtpConnectionType = email.EmailServer.SmtpConnectionType;
			smtp.SmtpLoginType = email.EmailServer.SmtpLoginType;
			smtp.SmtpServer = email.EmailServer.SmtpServer;
			smtp.Password = _csCryptoStorageService.Encrypt(email.Password);
			smtp.Name = user?.Contact.GetFullName();

			_customerSettingsService.Save(customerId, setting);
		}

		return MapUserEmail(customerId, smtp);
	}

	/// <summary>
	/// Builds an in-memory UserEmail from customer SMTP settings. UserId is the negated customer
	/// id; for customer 42 it is -42, which SendReactionCore reads as "no user". A password flagged
	/// as not yet encrypted is encrypted here, because saved settings hold it encrypted.
	/// </summary>
	private UserEmail MapUserEmail(int customerId, EmailSettingsSerialize smtp)
	{
		var email = new UserEmail
		{
			Email = smtp.Email,
			Login = smtp.Login ?? smtp.Email,
			UserId = -customerId,
			Password = smtp.Password,
			Name = smtp.Name ?? smtp.Login,
			EmailServer = new EmailServer
			{
				CustomerId = customerId,
				SmtpPort = smtp.SmtpPort,
				SmtpServer = smtp.SmtpServer,
				SmtpConnectionType = smtp.SmtpConnectionType,
				SmtpLoginType = smtp.SmtpLoginType,
				Name = $"Generate-{customerId}",
			}
		};
		if (smtp.IsNotPasswordEncrypted)
		{
			email.Password = _csCryptoStorageService.Encrypt(email.Password);
		}

		return email;
	}

	/// <summary>
	/// Copies the SMTP settings of the first email server whose integration settings carry an
	/// EmailId, then saves them for the customer. It returns false when the settings are null or no
	/// server qualifies.
	/// </summary>
	private bool InitSmtpFromEmailServer(int customerId, CustomerSetting.CustomerSettingDataModel settings)
	{
		if (settings == null)
			return false;
		var servers = _emailService.GetServers(customerId);
		foreach (var server in servers)
		{
			var serverSettings = server.GetEmailServerIntegrationSettings();
			if (serverSettings?.Smtp?.EmailId.HasValue == true)
			{
				settings.Smtp = _customerSettingsService.MapSettingsSmtp(serverSettings.Smtp);
				_customerSettingsService.Save(customerId, settings);
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Adds Reply-To only when an address is given, differs case-insensitively from the sender, and
	/// parses as a mailbox.
	/// </summary>
	private static void AddReplyToIfNeeded(MimeMessage message, string senderEmail, string replyToEmail, string replyToName)
	{
		if (message is null || string.IsNullOrWhiteSpace(replyToEmail) ||
			string.Equals(senderEmail, replyToEmail, StringComparison.OrdinalIgnoreCase))
			return;

		if (TryCreateMailboxAddress(replyToEmail, replyToName, out var replyToMailbox))
		{
			message.ReplyTo.Add(replyToMailbox);
		}
	}

	/// <summary>
	/// Local values are converted to UTC. Unspecified values are relabelled as UTC without
	/// shifting, so they must already hold UTC time.
	/// </summary>
	private static DateTime EnsureUtcDateTime(DateTime value)
	{
		return value.Kind switch
		{
			DateTimeKind.Utc => value,
			DateTimeKind.Local => value.ToUniversalTime(),
			_ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
		};
	}

	private static DateTime? EnsureUtcDateTime(DateTime? value)
	{
		return value.HasValue
			? EnsureUtcDateTime(value.Value)
			: null;
	}

	/// <summary>
	/// Sets UTC kind on every date field that goes into the iCalendar event: start, end, creation,
	/// modification, recurrence id, each EXDATE and the RRULE UNTIL. Null events are skipped.
	/// </summary>
	private static void NormalizeCalendarDatesForUtcEmail(CalendarDav calendar)
	{
		if (calendar?.Events == null)
		{
			return;
		}

		foreach (var evt in calendar.Events)
		{
			if (evt == null)
			{
				continue;
			}

			evt.Start = EnsureUtcDateTime(evt.Start);
			evt.End = EnsureUtcDateTime(evt.End);
			evt.Created = EnsureUtcDateTime(evt.Created);
			evt.LastModified = EnsureUtcDateTime(evt.LastModified);
			evt.RecurrenceId = EnsureUtcDateTime(evt.RecurrenceId);

			if (evt.ExDate != null)
			{
				for (var i = 0; i < evt.ExDate.Count; i++)
				{
					evt.ExDate[i] = EnsureUtcDateTime(evt.ExDate[i]);
				}
			}

			if (evt.RRule?.Until.HasValue == true)
			{
				evt.RRule.Until = EnsureUtcDateTime(evt.RRule.Until);
			}
		}
	}

	/// <summary>
	/// Trims the address and wraps it in a MimeKit mailbox. Any exception from the constructor, or
	/// a blank resulting address, counts as invalid, and the out value is then null.
	/// </summary>
	private static bool TryCreateMailboxAddress(string email, string displayName, out MailboxAddress mailbox)
	{
		mailbox = null;
		if (string.IsNullOrWhiteSpace(email))
			return false;
		try
		{
			mailbox = new MailboxAddress(displayName ?? string.Empty, email.Trim());
			return !string.IsNullOrWhiteSpace(mailbox.Address);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Maps an event to an iCalendar object for REQUEST messages. It adds RRULE, EXDATE and
	/// override VEVENTs for recurring events, plus one ATTENDEE with participation status for each
	/// participant whose contact is found. Here the end is start plus DurationInSeconds, without
	/// EventTools' all-day handling.
	/// </summary>
	private CalendarDav CreateCalendarObject(EventDetail eventData, Contact organizer, Method method, ISessionContext session)
	{
		CalendarDav calendarObject;
		var participants = eventData.Participants;
		var eventAttendings = eventData.Attendees;

		var newEvent = new EventDav
		{
			UID = eventData.Uid,
			Location = eventData.Address,
			Description = eventData.Description,
			Summary = eventData.Name,
			Attendees = new List<Attendee>(),
			IsAllDay = eventData.IsAllDay ?? false,
			StartDateWithoutTime = eventData.IsAllDay ?? false,
			EndDateWithoutTime = eventData.IsAllDay ?? false,
			RecurrenceId = eventData.RecurrenceDt,
			Organizer = new ContactDav
			{
				Name = organizer.FullName,
				Email = organizer.Email
			},
			Start = eventData.StartDate,
			End = eventData.StartDate.AddSeconds(eventData.DurationInSeconds),
			Sequence = eventData.Sequence,
		};

		var modificateEvents = new List<EventDav>();
		List<MailboxAddress> accessMailPermission = new List<MailboxAddress>();

		// Recurrence data is emitted only when the event has a recurring type and recurrence
		// settings; otherwise a single VEVENT is produced.
		if (eventData.Type != EventRecurringType.None && eventData.Recurring is not null)
		{
			Recurrence eventRecurring = new Recurrence
			{
				Frequency = eventData.Type switch
				{
					EventRecurringType.Daily => Frequencies.DAILY,
					EventRecurringType.Weekly => Frequencies.WEEKLY,
					EventRecurringType.Monthly => Frequencies.MONTHLY,
					EventRecurringType.Yearly => Frequencies.YEARLY,
					_ => default
				},
				Count = eventData.Recurring.Count,
				Until = eventData.Recurring.EndDate,
				Interval = eventData.Recurring.Interval,
				ByMonth = eventData.Recurring.MonthNumber.HasValue ? new[] { eventData.Recurring.MonthNumber.Value } : default,
				ByMonthDay = eventData.Recurring.DayNumber.HasValue ? new[] { eventData.Recurring.DayNumber.Value } : default,
			};
			newEvent.RRule = eventRecurring;
			// BYDAY lists days in Monday-to-Sunday order. For example, Mon|Wed|Fri gives
			// ["MO","WE","FR"]. The segment copy keeps only the filled slots of the seven-slot
			// array.
			if (eventData.Recurring.DayOfWeek.HasValue && eventData.Recurring.DayOfWeek.Value != DaysOfWeek.None)
			{
				var value = eventData.Recurring.DayOfWeek.Value;
				var daysString = new string[7];
				var count = 0;
				if (value.HasFlag(DaysOfWeek.Mon))
					daysString[count++] = "MO";
				if (value.HasFlag(DaysOfWeek.Tue))
					daysString[count++] = "TU";
				if (value.HasFlag(DaysOfWeek.Wed))
					daysString[count++] = "WE";
				if (value.HasFlag(DaysOfWeek.Thu))
					daysString[count++] = "TH";
				if (value.HasFlag(DaysOfWeek.Fri))
					daysString[count++] = "FR";
				if (value.HasFlag(DaysOfWeek.Sat))
					daysString[count++] = "SA";
				if (value.HasFlag(DaysOfWeek.Sun))
					daysString[count++] = "SU";

				if (count > 0)
					newEvent.RRule.ByDay = new ArraySegment<string>(daysString, 0, count).ToArray();
			}

			//на случай, если это событие-исключение, т.е. отменяем повторение
			var modificationException = eventData.Exceptions;
			// A cancelled occurrence becomes an EXDATE at its original start. An edited or moved
			// one becomes an extra VEVENT with the same UID and its original start as
			// RECURRENCE-ID; its sequence falls back to the series value when its own sequence is
			// 0.
			if (modificationException != null)
				foreach (var ex in modificationException)
				{
					if (ex.StartDate.HasValue)
					{
						if (ex.Status == EventStatus.Canceled || ex.Status == EventStatus.CanceledWithNotification)
						{
							if (newEvent.ExDate == null)
								newEvent.ExDate = new List<DateTime>();
							newEvent.ExDate.Add(ex.StartDate.Value);
						}
						else if (ex.IsEditedOrMoved)
						{
							var moveException = new EventDav
							{
								UID = eventData.Uid,
								Location = ex.Detail.Address,
								Description = ex.Detail.Description,
								Start = ex.Detail.StartDate,
								End = ex.Detail.StartDate.AddSeconds(ex.Detail.DurationInSeconds),
								RecurrenceId = ex.StartDate.Value,

								IsAllDay = eventData.IsAllDay ?? false,
								StartDateWithoutTime = eventData.IsAllDay ?? false,
								EndDateWithoutTime = eventData.IsAllDay ?? false,
								Sequence = ex.Detail.Sequence == 0 ? eventData.Sequence : ex.Detail.Sequence,
							};
							modificateEvents.Add(moveException);
						}
					}
				}
		}

		// Each participant's EntityId is looked up as a contact, whatever its entity type. Its
		// ACCEPTED, TENTATIVE or DECLINED status comes from the attendee record with a matching
		// ContactId. Without such a record the status stays NEEDS-ACTION, and participants with no
		// contact are left out.
		foreach (var participant in participants)
		{
			var attendeeType = AttendeePartStat.NeedsAction;

			var contactDatum = eventAttendings.FirstOrDefault(x => x.ContactId == participant.EntityId);

			var contactDetail = _contactRepository.Get(participant.EntityId, session);
			if (contactDetail != null)
			{
				if (TryCreateMailboxAddress(contactDetail.Email, contactDetail.FullName, out var permissionMailbox))
					accessMailPermission.Add(permissionMailbox);

				if (contactDatum != null)
					switch (contactDatum.Type)
					{
						case AttendingType.Tentative:
							attendeeType = AttendeePartStat.Tentative;
							break;
						case AttendingType.Decline:
							attendeeType = AttendeePartStat.Declined;
							break;
						case AttendingType.Accept:
						case AttendingType.YesForSurely:
							attendeeType = AttendeePartStat.Accepted;
							break;
					}

				newEvent.Attendees.Add(new Attendee
				{
					Email = contactDetail.Email,
					Name = contactDetail.FullName,
					PartStat = attendeeType,
				});
			}
		}

		// The main VEVENT comes first and the occurrence overrides follow it inside the same
		// calendar.
		calendarObject = new CalendarDav
		{
			Method = method,
			Events = new List<EventDav> { newEvent }
		};
		if (modificateEvents.Count > 0)
			calendarObject.Events.AddRange(modificateEvents);
		return calendarObject;
	}

	/// <summary>
	/// Holds one organizer action's inputs and the recipients derived from them. Recepients are the
	/// contact participants other than the organizer. Contacts are their loaded contacts that have
	/// an email, with one kept per case-insensitive address (the first one).
	/// </summary>
	private class OrganizerActionContext
	{
		public OrganizerActionContext(EventDetail eventDetail, EventDetail originalEventDetail, User organizer,
			List<EventParticipant> participants, SendRequestEmailKeys keys, IContactRepository contactRepository, ISessionContext dbContext)
		{
			ArgumentNullException.ThrowIfNull(eventDetail);
			ArgumentNullException.ThrowIfNull(organizer);
			ArgumentNullException.ThrowIfNull(participants);
			EventDetail = eventDetail;
			OriginalEventDetail = originalEventDetail;
			Owner = organizer;
			Keys = keys;
			DbContext = dbContext;
			// Both lists start empty, so an event without an organizer yields no recipients.
			// RegisterNotifyInEmailOutbox then logs and stops, and the bell step publishes
			// nothing.
			Recepients = new List<EventParticipant>();
			Contacts = new List<Contact>();
			if (eventDetail.OrganizerId.HasValue)
			{
				Recepients = participants
					.Where(participant => participant.EntityType == EntityTypes.Contact &&
						participant.EntityId != eventDetail.OrganizerId.Value)
					.ToList();
				Contacts = contactRepository.Get(Recepients.Select(x => x.EntityId).ToList(), dbContext)
					.Where(x => !string.IsNullOrEmpty(x.Email))
					.DistinctBy(x => x.Email.ToUpperInvariant())
					.ToList();
			}
		}

		public User Owner { get; }

		public EventDetail EventDetail { get; }

		public EventDetail OriginalEventDetail { get; }

		public List<EventParticipant> Recepients { get; }

		public List<Contact> Contacts { get; }

		public SendRequestEmailKeys Keys { get; }

		public ISessionContext DbContext { get; }
	}
}
