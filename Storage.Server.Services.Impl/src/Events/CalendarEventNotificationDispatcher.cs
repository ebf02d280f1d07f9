using System.Collections.Generic;
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Globalization;
using Microsoft.Extensions.Internal;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Dal;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.Notifications.Entities;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Microsoft.Extensions.Logging;
using MimeKit;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Impl.Customers;
using Storage.Server.Services.Impl.Emails;
using Storage.Server.Services.Impl.Events.Entities;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.Users;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Newtonsoft.Json;
using DevGroup.iCalendar;
using DevGroup.iCalendar.CalDav.Server;
using DevGroup.iCalendar.Components;
using DevGroup.iCalendar.Enums;
using MailboxAddress = MimeKit.MailboxAddress;

namespace Storage.Server.Services.Impl.Events
{
	/// <summary>
	/// Implements ICalendarEventNotificationDispatcher with two independent paths. One handles
	/// organizer and attendee actions (invite, update, cancel, reply). The other handles manual
	/// reminders and their later failure reports. Both paths end in rows queued through
	/// IEmailMessageOutboxService.
	/// </summary>
	public sealed class CalendarEventNotificationDispatcher : ICalendarEventNotificationDispatcher
	{
		/// <summary>
		/// Injected collaborators. Each is assigned once in the constructor and is readonly, so one
		/// instance can serve successive calls.
		/// </summary>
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
		private readonly ICustomersService _customersService;
		private readonly ISettingsService _settingsService;
		private readonly ICsCryptoStorageService _csCryptoStorageService;
		private readonly IUserService _userService;
		private readonly IEmailService _emailService;
		private readonly ICalendarRepository _calendarRepository;
		private readonly IEventExceptionRepository _eventExceptionRepository;
		private readonly IEventReminderRepository _eventReminderRepository;
		private readonly ITransactionalSessionProvider _transactionalSessionProvider;
		private readonly ISystemClock _clock;
		private readonly IXssProtectionService _xssProtectionService;

		/// <summary>
		/// Setting keys read through GetReminderSetting. A missing, zero or negative setting yields
		/// the matching default below rather than disabling the behaviour.
		/// </summary>
		private const string ReminderReportRetryDelayKey = "calendar.reminder.reportRetryDelayMinutes";
		private const string ReminderReportMaxAttemptsKey = "calendar.reminder.reportMaxAttempts";
		private const string ReminderRateLimitKey = "calendar.reminder.rateLimitMinutes";
		private const string StuckReminderEmailAgeKey
			= "calendar.reminder.stuckEmailAgeMinutes";
		/// <summary>
		/// Defaults: a failed report is retried 15 minutes later and abandoned once its failure
		/// count reaches 10. One initiator cannot resend for the same occurrence within 5 minutes.
		/// Queued reminder mails older than 120 minutes count as stuck.
		/// </summary>
		private const int DefaultReminderReportRetryDelayMinutes = 15;
		private const int DefaultReminderReportMaxAttempts = 10;
		private const int DefaultReminderRateLimitMinutes = 5;
		private const int DefaultStuckReminderEmailAgeMinutes = 120;

		/// <summary>
		/// Message-setting keys of the reminder email and of the initiator's failure report. Each
		/// is read per culture with no default, and a blank subject or body aborts the send or the
		/// report.
		/// </summary>
		private const string ReminderSubjectKey = "Email.EventReminder|Subject";
		private const string ReminderBodyKey = "Email.EventReminder|BodyHtml";
		private const string ReminderReportSubjectKey = "Email.EventReminderReport|Subject";
		private const string ReminderReportBodyKey = "Email.EventReminderReport|BodyHtml";
		/// <summary>
		/// Gathers the six invite placeholders into one array. The constants are compile-time
		/// values, so declaring them after this initializer does not leave nulls in it.
		/// </summary>
		private static readonly string[] InviteTemplateRequiredPlaceholders =
		[
			PEventName,
			PEventDate,
			PEventDescription,
			PEventPlace,
			POrganizer,
			PParticipants
		];

		/// <summary>
		/// Literal tokens replaced in HTML templates: by string.Replace in the invite, change and
		/// cancel builders, and by one regex pass in RenderReminderTemplate. POrganizer is filled
		/// with the organizer's HTML-encoded full name, not with an email.
		/// </summary>
		private const string PEventName = "@eventname";
		private const string PEventDate = "@eventdate";
		private const string PEventDescription = "@eventdescription";
		private const string PEventPlace = "@eventplace";
		private const string POrganizer = "@owneremail";
		private const string PParticipants = "@participantsemails";

		/// <summary>
		/// Invite profile: bell entity type Invites, iCalendar METHOD REQUEST, plus the body and
		/// file-link block keys. The plain default is formatted with the modifier's name as {0} and
		/// the event name as {1}; the subject is formatted with the event name only.
		/// </summary>
		private readonly SendRequestEmailKeys _sendRequestInviteMessagePartKeys = new()
		{
			Type = EntityTypes.Invites,
			SubjectKey = "Notification.EventInvitation.Subject",
			SubjectDef = "Приглашение на событие",
			PlainKey = "Notification.EventInvitation.Body",
			PlainDef = "Пользователь {0} пригласил Вас на событие {1}.",
			HtmlKey = "Email.EventInvite|BodyHtml",
			HtmlFilesKey = "Email.EventInvite|BodyHtml-FileLinks",
			Method = Method.Request
		};

		/// <summary>
		/// Update profile: the same METHOD REQUEST and file-links key as invites. Its HTML body is
		/// built by CreateChangesHtml, which reads the same body key as a literal.
		/// </summary>
		private readonly SendRequestEmailKeys _sendRequestUpdateMessagePartKeys = new()
		{
			Type = EntityTypes.ChangeEvent,
			SubjectKey = "Notification.EventUpdate.Subject",
			SubjectDef = "Обновление события",
			PlainKey = "Notification.EventUpdate.Body",
			PlainDef = "Пользователь {0} обновил событие {1}.",
			HtmlKey = "Email.ChangeEvent|BodyHtml",
			HtmlFilesKey = "Email.EventInvite|BodyHtml-FileLinks",
			Method = Method.Request
		};

		/// <summary>
		/// Cancel profile: METHOD CANCEL and no file-link block. Contexts carrying it are routed to
		/// SendCancellationCore instead of the generic per-recipient loop.
		/// </summary>
		private readonly SendRequestEmailKeys _sendRequestCancelMessagePartKeys = new()
		{
			Type = EntityTypes.CancelEvent,
			SubjectKey = "Notification.EventCancel.Subject",
			SubjectDef = "Отмена события",
			PlainKey = "Notification.EventCancel.Body",
			PlainDef = "Пользователь {0} отменил событие {1}.",
			HtmlKey = "Email.CancelEvent|BodyHtml",
			HtmlFilesKey = string.Empty,
			Method = Method.Cancel
		};

		/// <summary>
		/// Bundles one notification action: the event (and its previous version for updates), who
		/// owns it, who modified it, the message profile, the session and, for reminders, the
		/// reminder parameters. The constructor decides which participants become recipients.
		/// </summary>
		private class OrganizerActionContext
		{
			public OrganizerActionContext(Contracts.Events.EventDetail eventDetail,
				Contracts.Events.EventDetail originalEventDetail,
				User organizer,
				List<Contracts.Events.EventParticipant> participants,
				SendRequestEmailKeys keys,
				IContactRepository contactRepository,
				ISessionContext dbContext,
				User modifierUser = null,
				Contracts.Notifications.UserEventNotificationParameters reminder = null)
			{
				// Only the event, organizer and participants are mandatory. Keys and
				// originalEventDetail may be null, as the reminder path passes null for both.
				ArgumentNullException.ThrowIfNull(eventDetail, nameof(eventDetail));
				ArgumentNullException.ThrowIfNull(organizer, nameof(organizer));
				ArgumentNullException.ThrowIfNull(participants, nameof(participants));
				EventDetail = eventDetail;
				OriginalEventDetail = originalEventDetail;
				Owner = organizer;
				Keys = keys;
				DbContext = dbContext;
				Reminder = reminder;

				// Both lists start empty. An event with no OrganizerId and no reminder therefore
				// yields no recipients and no contacts, and the invite or update sends neither a
				// bell entry nor an email.
				Recepients = [ ];
				Contacts = [ ];
				// Without an explicit modifier, the organizer counts as the modifier. That choice
				// decides who is excluded from recipients and whose mailbox sends.
				ModifierUser = modifierUser ?? organizer;
				if (reminder != null || eventDetail.OrganizerId.HasValue)
				{
					// Only contact participants are kept. Reminders keep every one, including the
					// sender's own contact; other actions drop the modifier's contact. A modifier
					// without ContactId compares against 0, so no contact with a positive id is
					// dropped.
					var items = participants.Where(participant => participant.EntityType == EntityTypes.Contact &&
						(reminder != null || participant.EntityId != ModifierUser.ContactId.GetValueOrDefault()))
						.ToList();

					Recepients = items;
					// Reminder contacts keep entries with an empty email so
					// GroupReminderRecipients can record them as failed. Other actions keep only
					// contacts that have an email. Contacts the repository does not return are
					// absent in both cases.
					if (reminder != null)
						Contacts = contactRepository.Get(
							items.Select(x => x.EntityId).ToList(), dbContext).ToList();
					else
						Contacts = contactRepository.Get(items.Select(x => x.EntityId).ToList(), dbContext)
							.Where(x => !string.IsNullOrEmpty(x.Email))
							.ToList();
				}
			}

			public User Owner { get; }

			public User ModifierUser { get; }

			public Contracts.Events.EventDetail EventDetail { get; }

			public Contracts.Events.EventDetail OriginalEventDetail { get; }

			/// <summary>
			/// Participant rows rather than contacts; bell entries and outbox ParticipantIds use
			/// their row ids.
			/// </summary>
			public List<Contracts.Events.EventParticipant> Recepients { get; }

			public List<Contact> Contacts { get; }

			public SendRequestEmailKeys Keys { get; }

			public ISessionContext DbContext { get; }

			public Contracts.Notifications.UserEventNotificationParameters Reminder { get; }
		}
		
		/// <summary>
		/// Receives every collaborator through dependency injection and stores it; no other work
		/// happens here.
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
			IEmailService emailService,
			ICalendarRepository calendarRepository,
			IEventExceptionRepository eventExceptionRepository,
			IEventReminderRepository eventReminderRepository,
			ITransactionalSessionProvider transactionalSessionProvider,
			ISystemClock clock,
			IXssProtectionService xssProtectionService,
			ICustomersService customersService,
			ISettingsService settingsService)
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
			_calendarRepository = calendarRepository;
			_eventExceptionRepository = eventExceptionRepository;
			_eventReminderRepository = eventReminderRepository;
			_transactionalSessionProvider = transactionalSessionProvider;
			_clock = clock;
			_xssProtectionService = xssProtectionService;
			_customersService = customersService;
			_settingsService = settingsService;
		}

		/// <summary>
		/// A null user gets CultureConst.Default. Otherwise the user's culture goes through
		/// ResolveCulture with a callback that reads the customer's culture, and that lookup runs
		/// only if the callback is invoked.
		/// </summary>
		private string ResolveUserCulture(User user) => user == null
			? CultureConst.Default
			: user.Culture.ResolveCulture(
				() => _customersService?.GetById(user.CustomerId)?.Culture);

		/// <summary>
		/// Sends a manual reminder for one event occurrence to explicitly selected participants.
		/// Every check runs before any message is built: request, event access, occurrence,
		/// initiator and system mailboxes, and report templates. Nothing is stored until
		/// SaveReminder commits the reminder, its outbox rows and its recipient attempts together.
		/// </summary>
		public void SendReminder(SendEventReminderRequest request,
			User user,
			ISessionContext dbContext)
		{
			var context = CreateReminderContext(request, user, dbContext);
			var reportRecipient = ValidateReminderConfiguration(user, dbContext, out var sender);
			var recipientGroups = GroupReminderRecipients(context, out var invalidRecipients);
			// When every selected contact lacks a valid address, the call fails here and no
			// reminder record is stored, not even failed attempts.
			if (recipientGroups.Count == 0)
				throw new ApiException(ApiStatusCode.BadRequest,
					"No reminder recipients with a valid email");

			var prepared = PrepareReminderEmails(context, recipientGroups, sender);
			IReadOnlyCollection<long> savedMailIds;
			try
			{
				savedMailIds = SaveReminder(context, prepared, invalidRecipients, sender, reportRecipient);
			}
			finally
			{
				// The built messages are only needed until SaveSmtpSendBatch has received them, so
				// they are disposed whether saving succeeded or threw.
				DisposeReminderEmails(prepared);
			}

			try
			{
				// Publishing runs after the commit. If it fails, the rows stay in the outbox for
				// the mail queue, so the exception is only logged and the caller still sees
				// success.
				_emailMessageOutboxService.PublishSmtpSendBatch(savedMailIds);
			}
			catch (Exception exception)
			{
				_logger.LogWarning(exception,
					"Event reminder publication failed; saved jobs will be processed by the mail queue");
			}
		}

		/// <summary>
		/// Checks that the initiator can receive a failure report and that both a personal sender
		/// and the customer's system sender exist. It returns the initiator's own address as the
		/// report recipient and the personal mailbox through sender. TryGetReportSender goes
		/// through GetSendUser, which may create and save customer SMTP settings.
		/// </summary>
		private MailboxAddress ValidateReminderConfiguration(User user,
			ISessionContext session,
			out UserEmail sender)
		{
			if (!TryCreateMailboxAddress(user.Email, user.Name, out var reportRecipient))
				throw new ApiException(ApiStatusCode.BadRequest,
					"Initiator email is not configured");

			sender = ResolveReminderSender(user, session);
			if (!TryGetReportSender(user.CustomerId, out _, out _))
				throw new ApiException(ApiStatusCode.BadRequest,
					"System SMTP sender is not configured");

			// The report templates are checked now, in the initiator's culture, so a reminder is
			// not accepted while its failure report could not be rendered. CreateReminderReport
			// checks them again when it runs.
			var culture = ResolveUserCulture(user);
			if (string.IsNullOrWhiteSpace(_messageSettingsService.GetByKey(
					ReminderReportSubjectKey, culture, null)) ||
				string.IsNullOrWhiteSpace(_messageSettingsService.GetByKey(
					ReminderReportBodyKey, culture, null)))
				throw new ApiException(ApiStatusCode.BadRequest,
					"Event reminder report templates are not configured");
			return reportRecipient;
		}

		/// <summary>
		/// Builds one message per address group, using the group's first contact for name, culture
		/// and time zone. Recipient users are loaded in one call and time zones are cached across
		/// groups. If any build throws, the messages already built are disposed before the
		/// exception propagates.
		/// </summary>
		private List<(MimeMessage Mime, string Email, List<Contact> Contacts)> PrepareReminderEmails(
			OrganizerActionContext context, Dictionary<string, List<Contact>> groups, UserEmail sender)
		{
			var users = _userService.GetByContactIds(context.Recepients
				.Select(x => x.EntityId).Distinct().ToList(), true);
			var timeZones = new Dictionary<long, CalendarTimeZone>();
			var prepared =
				new List<(MimeMessage Mime, string Email, List<Contact> Contacts)>();
			try
			{
				foreach (var group in groups)
					prepared.Add((CreateReminderEmail(context, users, group.Value[0], sender, timeZones),
						group.Key, group.Value));
			}
			catch
			{
				DisposeReminderEmails(prepared);
				throw;
			}

			return prepared;
		}

		/// <summary>
		/// Runs in one ReadCommitted transaction: rate-limit check, reminder record, outbox rows,
		/// then recipient attempts. Commit is the final step, so an exception earlier leaves
		/// nothing committed by this transaction.
		/// </summary>
		private IReadOnlyCollection<long> SaveReminder(OrganizerActionContext context,
			List<(MimeMessage Mime, string Email, List<Contact> Contacts)> prepared,
			List<EventReminderRecipient> invalidRecipients, UserEmail sender,
			MailboxAddress reportRecipient)
		{
			var initiator = context.Owner;
			using var transaction = _transactionalSessionProvider
				.BeginTransaction(ConstsRepositories.StorageServerConnection,
					IsolationLevel.ReadCommitted);
			// Example with the default 5-minute window: a second request by the same initiator for
			// the same event and occurrence start within 5 minutes gets TooManyRequests.
			var rateWindow = TimeSpan.FromMinutes(
				GetReminderSetting(ReminderRateLimitKey, DefaultReminderRateLimitMinutes));
			if (_eventReminderRepository.IsSentRecently(initiator.Id, context.Reminder.EventId,
					context.Reminder.StartsAt, rateWindow, transaction))
			{
				throw new ApiException(ApiStatusCode.TooManyRequests,
					"A reminder for this event occurrence was already sent recently");
			}

			// Params stores a JSON snapshot (title, start, end, all-day flag, place, comment). The
			// later report renders from it without reloading the event, which may have changed by
			// then.
			var reminder = _eventReminderRepository.Register(new EventReminder
			{
				InitiatorId = initiator.Id,
				CustomerId = initiator.CustomerId,
				ReportEmail = reportRecipient.Address,
				Params = JsonConvert.SerializeObject(CreateReminderReportParameters(context)),
				EventId = context.Reminder.EventId,
				OccurrenceStart = context.Reminder.StartsAt
			}, transaction);
			var saved = _emailMessageOutboxService.SaveSmtpSendBatch(
				prepared.Select(x => x.Mime).ToList(), new EnqueueSmtpSendRequest
				{
					EmailId = sender.Id,
					CustomerId = initiator.CustomerId,
					Type = EmailMessageSendType.EventReminder
				}, transaction).ToList();
			// Each message must get a positive outbox id. A mismatch throws before any attempt
			// rows are written, and the transaction is never committed.
			if (saved.Count != prepared.Count || saved.Any(x => x <= 0))
				throw new InvalidOperationException(
					"Event reminder email was not saved to outbox");
			// Attempts pair each group with the id at the same position, so the returned ids are
			// taken to follow the order of the messages passed in. Every contact gets its own row:
			// two contacts sharing one address give two InProgress rows pointing to one send item.
			// Invalid recipients are appended as Failed rows with no send item.
			var attempts = prepared.SelectMany((item, index) =>
				item.Contacts.Select(contact => new EventReminderRecipient
				{
					ContactId = contact.Id,
					RecipientEmail = item.Email,
					EmailStatus = EventReminderStatus.InProgress,
					EmailSendItemId = saved[index]
				})).Concat(invalidRecipients).ToList();
			// The reminder id exists only after Register, so it is stamped onto all attempts
			// before they are stored.
			attempts.ForEach(x => x.ReminderId = reminder.Id);
			_eventReminderRepository.RegisterRecipients(attempts, transaction);
			transaction.Commit();
			return saved;
		}

		/// <summary>
		/// Tolerates items whose message is null.
		/// </summary>
		private static void DisposeReminderEmails(
			List<(MimeMessage Mime, string Email, List<Contact> Contacts)> prepared)
		{
			foreach (var item in prepared)
				item.Mime?.Dispose();
		}

		/// <summary>
		/// Periodic pass. Orphaned and stuck recipient mails are failed first, so those recipients
		/// appear in the reports built below. Pending reminder ids are then read 100 at a time
		/// after a cursor, the last id of each page becoming the next cursor, and a short page ends
		/// the loop. Example: 230 pending ids give pages of 100, 100 and 30.
		/// </summary>
		public void ProcessReminderReports(ISessionContext session)
		{
			FailOrphanedReminderRecipients(session);
			FailStuckReminderRecipients(session);
			var cursor = 0L;
			List<long> processed;
			do
			{
				processed = _eventReminderRepository.GetPendingReports(cursor, 100, session);
				foreach (var reminderId in processed)
				{
					// Each reminder runs in its own transaction, so one failure only schedules a
					// retry for that reminder and the loop moves on.
					try
					{
						var savedMailIds = ProcessReminderReport(reminderId);
						// ProcessReminderReport has already committed when this publishes. An
						// empty list means no report mail was stored.
						if (savedMailIds.Count > 0)
							_emailMessageOutboxService.PublishSmtpSendBatch(savedMailIds);
					}
					catch (Exception exception)
					{
						RegisterReminderReportFailure(reminderId, exception, session);
					}
				}

				if (processed.Count > 0)
					cursor = processed[^1];
			} while (processed.Count == 100);
		}

		/// <summary>
		/// Loads the reminder through GetReportForUpdate inside its own transaction; when none
		/// comes back, nothing is sent. Only Failed attempts go into the report, and with none, no
		/// mail is queued but the report is still completed. CompleteReport and the outbox row
		/// commit together, so a report is not marked complete without its mail being stored.
		/// </summary>
		private IReadOnlyCollection<long> ProcessReminderReport(long reminderId)
		{
			using var transaction = _transactionalSessionProvider
				.BeginTransaction(ConstsRepositories.StorageServerConnection,
					IsolationLevel.ReadCommitted);
			var reminder = _eventReminderRepository.GetReportForUpdate(reminderId, transaction);
			if (reminder == null)
				return [];

			var failed = reminder.Recipients.Where(x =>
				x.EmailStatus == EventReminderStatus.Failed).ToList();
			var savedMailIds = failed.Count == 0
				? Array.Empty<long>()
				: EnqueueReminderReport(reminder, failed, transaction);
			_eventReminderRepository.CompleteReport(reminderId, transaction);
			transaction.Commit();
			return savedMailIds;
		}

		/// <summary>
		/// The report goes out through the customer's system sender, not the initiator's mailbox.
		/// The message is disposed once saved, and exactly one positive id is required.
		/// </summary>
		private IReadOnlyCollection<long> EnqueueReminderReport(EventReminder reminder,
			List<EventReminderRecipient> failed, ITransactionalSessionContext transaction)
		{
			if (!TryGetReportSender(reminder.CustomerId, out var sender, out var from))
				throw new InvalidOperationException(
					"System SMTP sender is not configured for reminder report");
			using var message = CreateReminderReport(reminder, failed, from);
			var saved = _emailMessageOutboxService.SaveSmtpSendBatch([message],
				new EnqueueSmtpSendRequest
				{
					EmailId = sender.Id,
					CustomerId = reminder.CustomerId,
					Type = EmailMessageSendType.EventReminder
				}, transaction);
			if (saved.Count != 1 || saved.Single() <= 0)
				throw new InvalidOperationException(
					"Event reminder report was not saved to outbox");
			return saved;
		}

		/// <summary>
		/// Walks the distinct selected contact ids in ascending order. A contact missing from the
		/// context or without a usable address becomes a Failed attempt; the rest are grouped by
		/// address ignoring case, so each address gets one mail. Example: contacts 3 and 7 whose
		/// emails differ only in letter case share one group keyed by contact 3's address, and
		/// contact 5 without email gets a Failed row.
		/// </summary>
		private static Dictionary<string, List<Contact>> GroupReminderRecipients(
			OrganizerActionContext context, out List<EventReminderRecipient> invalidRecipients)
		{
			var groups = new Dictionary<string, List<Contact>>(
				StringComparer.OrdinalIgnoreCase);
			invalidRecipients = [];
			foreach (var contactId in context.Recepients.Select(x => x.EntityId).Distinct()
				         .OrderBy(x => x))
			{
				var contact = context.Contacts.FirstOrDefault(x => x.Id == contactId);
				if (contact == null ||
				    !TryCreateMailboxAddress(contact.Email, contact.FullName, out var mailbox))
				{
					invalidRecipients.Add(new EventReminderRecipient
					{
						ContactId = contactId,
						RecipientEmail = DescribeInvalidRecipient(contact, contactId),
						EmailStatus = EventReminderStatus.Failed
					});
					continue;
				}

				if (!groups.TryGetValue(mailbox.Address, out var recipientContacts))
					groups.Add(mailbox.Address, recipientContacts = []);
				recipientContacts.Add(contact);
			}

			return groups;
		}

		/// <summary>
		/// Picks a readable label for the report. It uses the trimmed raw email even when invalid,
		/// else the trimmed full name, else "Contact #" plus the id, for example "Contact #42" for
		/// a contact that no longer exists.
		/// </summary>
		private static string DescribeInvalidRecipient(Contact contact, long contactId)
		{
			if (!string.IsNullOrWhiteSpace(contact?.Email))
				return contact.Email.Trim();
			return !string.IsNullOrWhiteSpace(contact?.FullName)
				? contact.FullName.Trim()
				: $"Contact #{contactId}";
		}

		/// <summary>
		/// Records a failed report attempt with a retry time of now plus the configured delay.
		/// RegisterReportFailure returns the attempt count; once it reaches the maximum (10 by
		/// default), the report is completed and no longer retried. Errors while recording are
		/// logged together with the original error and not rethrown, so ProcessReminderReports
		/// continues with the next reminder.
		/// </summary>
		private void RegisterReminderReportFailure(long reminderId, Exception error,
			ISessionContext session)
		{
			try
			{
				var retryAt = _clock.UtcNow.UtcDateTime.AddMinutes(
					GetReminderSetting(ReminderReportRetryDelayKey,
						DefaultReminderReportRetryDelayMinutes));
				var attempts = _eventReminderRepository.RegisterReportFailure(
					reminderId, retryAt, session);
				if (attempts >= GetReminderSetting(ReminderReportMaxAttemptsKey,
					    DefaultReminderReportMaxAttempts))
				{
					_eventReminderRepository.CompleteReport(reminderId, session);
					_logger.LogError(error,
						"Event reminder report abandoned after {Attempts} attempts. ReminderId:{ReminderId}",
						attempts, reminderId);
					return;
				}

				if (_logger.IsEnabled(LogLevel.Warning))
				{
					_logger.LogWarning(error,
						"Cannot prepare event reminder report, retry at {RetryAt}. ReminderId:{ReminderId}; Attempt:{Attempt}",
						retryAt, reminderId, attempts);
				}
			}
			catch (Exception nested)
			{
				_logger.LogError(new AggregateException(error, nested),
					"Cannot prepare event reminder report or register the failure. ReminderId:{ReminderId}",
					reminderId);
			}
		}

		/// <summary>
		/// Fails recipients whose mail has no queue item, in batches of 500, until a batch comes
		/// back short. Errors are only logged, so report processing still runs.
		/// </summary>
		private void FailOrphanedReminderRecipients(ISessionContext session)
		{
			try
			{
				int failed;
				do
				{
					failed = _eventReminderRepository.FailOrphanedRecipients(500, session);
					if (failed > 0 && _logger.IsEnabled(LogLevel.Warning))
					{
						_logger.LogWarning(
							"Event reminder recipients without mail queue item marked as failed. Count:{Count}",
							failed);
					}
				} while (failed == 500);
			}
			catch (Exception error)
			{
				_logger.LogError(error,
					"Cannot mark orphaned event reminder recipients as failed");
			}
		}

		/// <summary>
		/// Guards against zero or negative settings. For example, a rate limit set to 0 falls back
		/// to 5 minutes, while 30 is used as is.
		/// </summary>
		private int GetReminderSetting(string key, int defaultValue)
		{
			var value = _settingsService.GetInt(key, defaultValue);
			return value > 0 ? value : defaultValue;
		}

		/// <summary>
		/// Same batching as the orphan pass, but for reminder mails older than the configured age
		/// (120 minutes by default). Per the log text, those mails are removed from the queue and
		/// their recipients marked as failed.
		/// </summary>
		private void FailStuckReminderRecipients(ISessionContext session)
		{
			try
			{
				var maximumAge = TimeSpan.FromMinutes(GetReminderSetting(
					StuckReminderEmailAgeKey, DefaultStuckReminderEmailAgeMinutes));
				int failed;
				do
				{
					failed = _eventReminderRepository.FailStuckRecipients(
						maximumAge, 500, session);
					if (failed > 0 && _logger.IsEnabled(LogLevel.Warning))
					{
						_logger.LogWarning(
							"Stuck event reminder emails removed from mail queue, recipients marked as failed. Count:{Count}",
							failed);
					}
				} while (failed == 500);
			}
			catch (Exception error)
			{
				_logger.LogError(error,
					"Cannot mark event reminder recipients with stuck emails as failed");
			}
		}

		/// <summary>
		/// Rebuilds the report from the stored JSON snapshot. If the initiator is gone, the default
		/// culture and no time zone are used. A missing end falls back to the start. An unparsable
		/// stored report address makes MailboxAddress.Parse throw, which ProcessReminderReports
		/// handles as a report failure.
		/// </summary>
		private MimeMessage CreateReminderReport(EventReminder reminder,
			List<EventReminderRecipient> failed, MailboxAddress sender)
		{
			var parameters = JsonConvert.DeserializeObject<EventReminderReportParameters>(
				reminder.Params) ?? throw new InvalidOperationException(
				"Event reminder parameters are missing");
			var initiator = _userService.GetByIds([reminder.InitiatorId]).FirstOrDefault();
			var culture = ResolveUserCulture(initiator);
			var initiatorTimeZone = initiator == null
				? null
				: ResolveUserTimeZone(initiator, new Dictionary<long, CalendarTimeZone>());
			var dateText = EmailTools.FormatEmailDateRange(parameters.StartsAt,
				parameters.EndsAt ?? parameters.StartsAt, parameters.IsAllDay,
				EmailDateFormat.Create(_messageSettingsService, culture), initiatorTimeZone);
			var subjectTemplate = _messageSettingsService.GetByKey(
				ReminderReportSubjectKey, culture, null);
			var bodyTemplate = _messageSettingsService.GetByKey(
				ReminderReportBodyKey, culture, null);
			if (string.IsNullOrWhiteSpace(subjectTemplate) ||
				string.IsNullOrWhiteSpace(bodyTemplate))
				throw new InvalidOperationException(
					"Event reminder report templates are not configured");
			// Line breaks are replaced by spaces so a title containing CR or LF cannot split the
			// subject header.
			var subject = EmailTools.NormalizePlainText(
				EmailTools.FormatSafe(subjectTemplate, parameters.Title ?? string.Empty))
				.Replace("\r", " ").Replace("\n", " ");
			// Every value is HTML-encoded before substitution. Failed addresses are deduplicated
			// ignoring case and joined with <br>. Both optional keys must exist here because
			// RenderReminderTemplate indexes them directly.
			var values = new Dictionary<string, string>
			{
				[PEventName] = EmailTemplatesHelper.EncodeHtml(parameters.Title),
				[PEventDate] = EmailTemplatesHelper.EncodeHtml(dateText),
				[PEventPlace] = EmailTemplatesHelper.EncodeHtml(parameters.Place),
				["@eventcomment"] = EmailTemplatesHelper.EncodeHtml(parameters.Comment),
				["@eventimage"] = WebUtility.HtmlEncode(
					EmailTemplatesHelper.EmailLogo(_messageSettingsService) ?? string.Empty),
				["@failedrecipients"] = string.Join("<br>",
					failed.Select(x => x.RecipientEmail).Distinct(
							StringComparer.OrdinalIgnoreCase)
						.Select(EmailTemplatesHelper.EncodeHtml))
			};
			var body = RenderReminderTemplate(bodyTemplate, values);
			return _mimeMessageBuilder.Create(subject, null, body, sender,
				[MailboxAddress.Parse(reminder.ReportEmail)], null);
		}

		/// <summary>
		/// Order matters: the request is checked before any database read, and access before the
		/// occurrence is resolved. Participants are taken from the resolved occurrence, whose id
		/// may differ from the requested event. The context gets no message keys and no original
		/// event.
		/// </summary>
		private OrganizerActionContext CreateReminderContext(SendEventReminderRequest request,
			User user, ISessionContext session)
		{
			ArgumentNullException.ThrowIfNull(user, nameof(user));
			var selectedContactIds = ValidateReminderRequest(request);
			var source = LoadReminderSource(request.EventId, user, session);
			var (detail, start) = ResolveReminderDetail(source,
				request.OccurrenceStart, user, session);
			var recipients = SelectReminderParticipants(detail.Id,
				selectedContactIds, session);
			var notification = CreateReminderNotificationParameters(detail, start,
				request.Comment);
			return new OrganizerActionContext(detail, null, user, recipients, null,
				_contactRepository, session, reminder: notification);
		}

		/// <summary>
		/// Rejects a null request or a non-positive EventId, comments over 1024 characters, and an
		/// empty contact list or one with non-positive ids. Duplicate ids collapse in the HashSet.
		/// </summary>
		private static HashSet<long> ValidateReminderRequest(
			SendEventReminderRequest request)
		{
			if (request is not { EventId: > 0 })
				throw new ApiException(ApiStatusCode.BadRequest,
					"EventId and request are required");
			if (request.Comment?.Length > 1024)
				throw new ApiException(ApiStatusCode.BadRequest,
					"Comment exceeds 1024 characters");
			var selectedContactIds = request.ContactIds?.ToHashSet() ?? [];
			if (selectedContactIds.Count == 0 ||
				selectedContactIds.Any(x => x <= 0))
				throw new ApiException(ApiStatusCode.BadRequest,
					"A non-empty list of explicitly selected ContactIds is required");
			return selectedContactIds;
		}

		/// <summary>
		/// For an occurrence override (RecurrenceDt set), only guest copies are rejected here; its
		/// permission is checked against the series parent in ResolveReminderOccurrence. Other
		/// events are checked directly. Deleted or canceled events are rejected in both cases.
		/// </summary>
		private Contracts.Events.EventDetail LoadReminderSource(long eventId, User user,
			ISessionContext session)
		{
			var source = _eventRepository.GetEvent(eventId, session)
				?? throw new ApiException(ApiStatusCode.NotFound, "Event not found");
			if (source.RecurrenceDt.HasValue)
			{
				if (source.OriginalId != 0)
					throw new ApiException(ApiStatusCode.Forbidden,
						"A guest copy cannot be used to send reminders");
			}
			else
			{
				CheckCanSendReminder(source, user);
			}
			CheckReminderState(source);
			return source;
		}

		/// <summary>
		/// Normalizes the requested start to UTC and picks the occurrence key: the override's own
		/// RecurrenceDt, else the requested value, else the event start. One-time events and
		/// overrides accept only their StartDate or RecurrenceDt as the requested value, and a
		/// series requires one.
		/// </summary>
		private (Contracts.Events.EventDetail Detail, DateTime Start) ResolveReminderDetail(
			Contracts.Events.EventDetail source, DateTime? requestedOccurrence, User user,
			ISessionContext session)
		{
			var requested = EnsureUtcDateTime(requestedOccurrence);
			var sourceKey = source.RecurrenceDt ?? requested ?? source.StartDate;
			if ((source.Type == Contracts.Events.EventRecurringType.OneTime ||
			     source.RecurrenceDt != null) && requested != null &&
			    requested != source.StartDate && requested != source.RecurrenceDt)
			{
				throw new ApiException(ApiStatusCode.BadRequest,
					"OccurrenceStart does not match this event");
			}

			if (source.Type != Contracts.Events.EventRecurringType.OneTime &&
			    source.RecurrenceDt == null && requested == null)
			{
				throw new ApiException(ApiStatusCode.BadRequest,
					"OccurrenceStart is required for a recurring event");
			}

			// A plain one-time event is its own occurrence; everything else goes through
			// ResolveReminderOccurrence.
			var detail = source.Type == Contracts.Events.EventRecurringType.OneTime &&
			             source.RecurrenceDt == null
				? source
				: ResolveReminderOccurrence(source, sourceKey, user, session);
			// Overrides and one-time events carry their real start, while a series occurrence
			// starts at the requested key. Example: key 09:00 UTC with DurationInSeconds 3600 ends
			// at 10:00, so a request at 10:00 or later is rejected as ended.
			var absoluteStart = detail.RecurrenceDt != null ||
			                    detail.Type == Contracts.Events.EventRecurringType.OneTime
				? detail.StartDate : sourceKey;
			if (EventTools.GetEventEndDateUtc(absoluteStart, detail.DurationInSeconds,
				    detail.IsAllDay ?? false) <= _clock.UtcNow.UtcDateTime)
				throw new ApiException(ApiStatusCode.BadRequest,
					"Event occurrence has ended");
			return (detail, absoluteStart);
		}

		/// <summary>
		/// Participants come from the resolved occurrence. Selected ids that are not contact
		/// participants of it are dropped without error; only an empty result fails.
		/// </summary>
		private List<Contracts.Events.EventParticipant> SelectReminderParticipants(
			long eventId, HashSet<long> selectedContactIds, ISessionContext session)
		{
			var recipients = _eventRepository.GetParticipants(eventId, session)
				.Where(x => x.EntityType == EntityTypes.Contact &&
				            selectedContactIds.Contains(x.EntityId)).ToList();
			if (recipients.Count == 0)
				throw new ApiException(ApiStatusCode.BadRequest,
					"No eligible participants for this reminder");
			return recipients;
		}

		/// <summary>
		/// A blank comment becomes null so the optional comment block is removed from the template.
		/// Place and Address are trimmed, blanks are dropped and case-insensitive duplicates
		/// removed before joining with a newline, so Place "Room 5" with Address "room 5" gives
		/// just "Room 5".
		/// </summary>
		private static Contracts.Notifications.UserEventNotificationParameters
			CreateReminderNotificationParameters(Contracts.Events.EventDetail detail,
				DateTime start, string comment) => new()
			{
				EventId = detail.Id,
				Title = detail.Name,
				StartsAt = start,
				EventStartDate = start,
				Comment = string.IsNullOrWhiteSpace(comment) ? null : comment,
				Place = string.Join("\n", new[] { detail.Place, detail.Address }
					.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim())
					.Distinct(StringComparer.OrdinalIgnoreCase))
			};

		/// <summary>
		/// Resolves which stored event represents a given occurrence. Related events sharing Uid
		/// and owner are loaded unless the source is a standalone series. The parent is the source
		/// itself, or, for an override, the newest matching series master, falling back to the
		/// source.
		/// </summary>
		private Contracts.Events.EventDetail ResolveReminderOccurrence(
			Contracts.Events.EventDetail source, DateTime occurrence, User user,
			ISessionContext session)
		{
			var related = source.RecurringId == null && source.RecurrenceDt == null
				? [source]
				: _eventRepository.GetEvent(source.Uid, source.OwnerId, session);
			var parent = source.RecurrenceDt == null
				? source
				: related.Where(x => x.RecurrenceDt == null && x.OriginalId == 0 &&
				                     x.OwnerId == source.OwnerId &&
				                     x.Type != Contracts.Events.EventRecurringType.OneTime &&
				                     (source.RecurringId == null || x.RecurringId == source.RecurringId))
					.OrderByDescending(x => x.StartDate).FirstOrDefault() ?? source;
			// For overrides, the parent's owner or creator decides access, and a parent other than
			// the source must not be deleted or canceled.
			if (source.RecurrenceDt != null)
			{
				CheckCanSendReminder(parent, user);
				if (parent.Id != source.Id)
					CheckReminderState(parent);
			}
			// Prefers a non-guest override of the same owner whose RecurrenceDt equals the
			// occurrence, latest modification first; otherwise the source is kept.
			var selected = related.Where(x => x.RecurrenceDt == occurrence &&
					x.OwnerId == source.OwnerId && x.OriginalId == 0)
				.OrderByDescending(x => x.LastModificationDate)
				.FirstOrDefault() ?? source;
			// The newest exception covering the occurrence wins (start inclusive, end exclusive or
			// open). A deleted or canceled one rejects the reminder; one with a DetailId replaces
			// the selection with that detail.
			if (parent.RecurringId != null)
			{
				var exception = _eventExceptionRepository.GetByRecurringIds(
						[parent.RecurringId.Value], session)
					.Where(x => x.OwnerId == source.OwnerId && x.StartDate <= occurrence &&
						(x.EndDate == null || occurrence < x.EndDate))
					.OrderByDescending(x => x.StartDate).FirstOrDefault();
				if (exception != null)
				{
					if (exception.IsDeletedOrCanceled)
						throw new ApiException(ApiStatusCode.BadRequest,
							"Event occurrence is canceled or deleted");
					if (exception.DetailId != null)
						selected = _eventRepository.GetEvent(exception.DetailId.Value, session)
							?? throw new ApiException(ApiStatusCode.NotFound,
								"Event occurrence not found");
				}
			}
			// A selected override must describe exactly this occurrence.
			if (selected.RecurrenceDt.HasValue && selected.RecurrenceDt.Value != occurrence)
				throw new ApiException(ApiStatusCode.NotFound, "Event occurrence not found");
			// When no override was selected and the parent recurs, the occurrence must lie in
			// [parent start, MaxDate). It must also appear in the list generated one day either
			// side, in the parent's time zone if set. Example: a daily series at 09:00 accepts
			// 09:00 on any day in range but not 09:30.
			if (selected.RecurrenceDt == null &&
			    parent.Type != Contracts.Events.EventRecurringType.OneTime)
			{
				if (parent.Recurring == null || occurrence < parent.StartDate ||
				    occurrence >= RecurrenceIterator.MaxDate)
					throw new ApiException(ApiStatusCode.NotFound, "Event occurrence not found");
				var occurrences = RecurrenceIterator.GenerateDateList(parent,
					parent.TimeZoneId == null
						? null
						: _calendarRepository.GetTimeZonesById(parent.TimeZoneId.Value),
					occurrence.AddDays(-1), occurrence.AddDays(1));
				if (!occurrences.Contains(occurrence))
					throw new ApiException(ApiStatusCode.NotFound, "Event occurrence not found");
			}
			// An occurrence other than the parent must be a non-guest event with the parent's
			// owner and Uid.
			if (selected.Id != parent.Id && (selected.OriginalId != 0 ||
			    selected.OwnerId != parent.OwnerId || selected.Uid != parent.Uid))
				throw new ApiException(ApiStatusCode.Forbidden,
					"Event occurrence does not belong to the source event");
			// Source and parent were already state-checked, so only a third event needs the check.
			if (selected.Id != source.Id && selected.Id != parent.Id)
				CheckReminderState(selected);
			return selected;
		}

		/// <summary>
		/// Guest copies never qualify; otherwise the current owner or the creator may send.
		/// Example: a participant who is neither OwnerId nor CreatorId gets Forbidden.
		/// </summary>
		private static void CheckCanSendReminder(Contracts.Events.EventDetail detail,
			User user)
		{
			var isOwner = detail.OwnerId == user.Id;
			var isCreator = detail.CreatorId.HasValue && detail.CreatorId == user.Id;
			if (detail.OriginalId != 0 || (!isOwner && !isCreator))
				throw new ApiException(ApiStatusCode.Forbidden,
					"Only the event creator or current owner can send reminders");
		}

		/// <summary>
		/// Deleted and Canceled both give BadRequest; any other status passes.
		/// </summary>
		private static void CheckReminderState(Contracts.Events.EventDetail detail)
		{
			if (detail.Status is Contracts.Events.EventStatus.Deleted or Contracts.Events.EventStatus.Canceled)
				throw new ApiException(ApiStatusCode.BadRequest,
					"Event is canceled or deleted");
		}

		/// <summary>
		///     Регистрирует приглашение в outbox и публикует его в модуль email-service.
		/// </summary>
		public void SendInvitation(Contracts.Events.EventDetail eventDetail, List<Contracts.Events.EventParticipant> participants, User calendarOwner, ISessionContext dbContext)
		{
			// The bell notification is published first and is not wrapped here, so an exception
			// from it stops the email step. RegisterNotifyInEmailOutbox catches and logs its own
			// errors.
			var actionContext = new OrganizerActionContext(eventDetail, null, calendarOwner, participants, 
				_sendRequestInviteMessagePartKeys, _contactRepository, dbContext);

			SendNotifyToBell(actionContext);
			RegisterNotifyInEmailOutbox(actionContext);
		}

		/// <summary>
		///     Регистрирует обновление события в outbox и публикует его в модуль email-service.
		/// </summary>
		public void SendUpdate(Contracts.Events.EventDetail eventDetail, Contracts.Events.EventDetail original, List<Contracts.Events.EventParticipant> participants, User calendarOwner, ISessionContext dbContext, User modifierUser = null)
		{
			// A given modifier is excluded from recipients and supplies the sender mailbox.
			// calendarOwner stays the iCalendar organizer contact and the bell user.
			var actionContext = new OrganizerActionContext(eventDetail, original, calendarOwner, participants,
				_sendRequestUpdateMessagePartKeys, _contactRepository, dbContext, modifierUser);

			SendNotifyToBell(actionContext);
			RegisterNotifyInEmailOutbox(actionContext);
		}

		/// <summary>
		/// Publishes a bell message about an attendee's response, addressed to the organizer.
		/// Responses by the organizer, or on events without one, are ignored. The attendee name
		/// comes from the session owner's contact when that contact is the responder, else from the
		/// repository. ReactionId is a fresh GUID in "N" format: 32 hex digits without dashes.
		/// </summary>
		public void SendReactionToBell(Contracts.Events.EventDetail eventDetail, long contactId,
			Contracts.Events.AttendingType type,
			DateTime? reactionStartDate, EventModificationSession session)
		{
			ArgumentNullException.ThrowIfNull(eventDetail);
			ArgumentNullException.ThrowIfNull(session);

			if (!eventDetail.OrganizerId.HasValue || contactId == eventDetail.OrganizerId.Value)
				return;

			var attendeeName = session.EventOwner?.ContactId == contactId
				? session.EventOwner.Contact?.FullName
				: null;
			attendeeName ??= _contactRepository.Get(contactId)?.FullName;

			_singleRmqBus.Publish(new SendEventNotificationMessage
			{
				Events = [],
				ReactionEventId = eventDetail.GetBaseEventId(),
				ReactionStartDate = reactionStartDate,
				ReactionOrganizerContactId = eventDetail.OrganizerId,
				ReactionAttendeeContactId = contactId,
				ReactionAttendeeName = attendeeName,
				ReactionStatus = type,
				ReactionId = Guid.NewGuid().ToString("N")
			});
		}

		/// <summary>
		/// Emails an attendee's reply to the organizer, but only when the session's notify flags
		/// include Email. Both contacts need an email. The sender is the session owner's mailbox
		/// with the attendee's address preferred, else the customer fallback.
		/// </summary>
		public void SendReaction(Contracts.Events.EventDetail eventDetail, long contactId,
			Contracts.Events.AttendingType type,
			EventModificationSession session, DateTime? recurrenceId)
		{
			ArgumentNullException.ThrowIfNull(eventDetail);
			ArgumentNullException.ThrowIfNull(session);

			if ((session.Notifies & NotifyChannels.Email) != NotifyChannels.Email ||
			    !eventDetail.OrganizerId.HasValue || contactId == eventDetail.OrganizerId.Value)
				return;

			var organizer = _contactRepository.Get(
				eventDetail.OrganizerId.Value,
				session.DbContext);
			if (organizer == null || string.IsNullOrWhiteSpace(organizer.Email))
			{
				_logger.LogWarning(
					"SendReaction skip: organizer is null or email empty; eventId:{EventId};organizerId:{OrganizerId}",
					eventDetail.Id, eventDetail.OrganizerId);
				return;
			}

			var attendee = _contactRepository.Get(contactId, session.DbContext);
			if (attendee == null || string.IsNullOrWhiteSpace(attendee.Email))
			{
				_logger.LogWarning(
					"SendReaction skip: attendee is null or email empty; eventId:{EventId};contactId:{ContactId}",
					eventDetail.Id, contactId);
				return;
			}

			var senderEmail = ResolveCalendarSenderEmail(session.EventOwner, session.DbContext, attendee.Email);
			if (senderEmail == null)
			{
				_logger.LogWarning(
					"SendReaction skip: sender email not configured; eventId:{EventId};userId:{UserId};contactId:{ContactId}",
					eventDetail.Id, session.EventOwner.Id, contactId);
				return;
			}

			// The changes below are applied to the value returned by Clone. For a reply to one
			// occurrence, RECURRENCE-ID is set to it, and the start moves there too unless the
			// event already is that override. Example: a series starting Monday 09:00, answered
			// for the Wednesday 09:00 occurrence, is sent with start and RECURRENCE-ID at
			// Wednesday 09:00.
			var eventForEmail = eventDetail.Clone();
			if (recurrenceId.HasValue)
			{
				var eventRecurrenceId = eventDetail.RecurrenceDt;
				eventForEmail.RecurrenceDt = recurrenceId;
				if (eventRecurrenceId is not { } savedRecurrenceId ||
				    savedRecurrenceId != recurrenceId.Value)
					eventForEmail.StartDate = recurrenceId.Value;
			}

			SendReactionCore(eventForEmail, organizer, senderEmail,
				attendee.Email, attendee.FullName, type);
		}

		/// <summary>
		/// Handles a response that arrives with its own event, organizer and receiving mailbox. A
		/// linked user (UserId &gt; 0) supplies email and name when they are set. The sender is
		/// that user's default mailbox with the attendee address preferred, otherwise the
		/// response's own mailbox. Errors are logged, not thrown.
		/// </summary>
		public void SendReaction(EventResponseData eventResponseData, Contracts.Events.AttendingType reaction,
			ISessionContext dbContext)
		{
			if (eventResponseData?.Event == null || eventResponseData.Email == null)
				return;

			if (eventResponseData.Organizer == null || string.IsNullOrWhiteSpace(eventResponseData.Organizer.Email))
			{
				_logger.LogWarning("SendReaction skip: organizer is null or email empty; eventId:{EventId}",
					eventResponseData.Event.Id);
				return;
			}

			try
			{
				var user = eventResponseData.Email.UserId > 0
					? _userService.Get(eventResponseData.Email.UserId)
					: null;
				var attendeeEmail = !string.IsNullOrWhiteSpace(user?.Email)
					? user.Email
					: eventResponseData.Email.Email;
				var attendeeName = !string.IsNullOrWhiteSpace(user?.Name)
					? user.Name
					: eventResponseData.Email.Name;
				var senderEmail = user != null
					? _userEmailService.GetDefaultEmail(user, dbContext, attendeeEmail)
					: eventResponseData.Email;
				if (senderEmail == null)
				{
					_logger.LogWarning(
						"SendReaction skip: sender email not configured; eventId:{EventId};userEmailId:{UserEmailId}",
						eventResponseData.Event.Id, eventResponseData.Email.Id);
					return;
				}

				SendReactionCore(eventResponseData.Event, eventResponseData.Organizer, senderEmail,
					attendeeEmail, attendeeName, reaction);
			}
			catch (Exception ex)
			{
				_logger.LogError(ex,
					"SendReaction failed: eventId:{EventId};emailId:{EmailId};message:{Message}",
					eventResponseData.Event.Id, eventResponseData.Email.Id, ex.Message);
			}
		}

		/// <summary>
		/// Entry point for cancellations. A missing event, user or participant list only logs a
		/// warning, and any failure inside is logged, so the caller never sees an exception from
		/// here.
		/// </summary>
		public void SendCancellation(Contracts.Events.EventDetail eventDetail, List<Contracts.Events.EventParticipant> participants, User user, ISessionContext dbContext)
		{
			_logger.LogInformation(
				"Инициирована отправка отмены события календаря. EventId: {EventId}; ParticipantCount: {ParticipantCount}; UserId: {UserId}",
				eventDetail?.Id,
				participants?.Count ?? 0,
				user?.Id);
			if (eventDetail == null || user == null || participants == null || participants.Count == 0)
			{
				_logger.LogWarning(
					"Отмена события календаря не поставлена в email-outbox: отсутствуют событие, пользователь или получатели. EventId: {EventId}; ParticipantCount: {ParticipantCount}; UserId: {UserId}",
					eventDetail?.Id,
					participants?.Count ?? 0,
					user?.Id);
				return;
			}

			try
			{
				SendCancellationInternal(eventDetail, participants, user, dbContext);
			}
			catch (Exception ex)
			{
				_logger.LogError(
					ex,
					"Не удалось поставить отмену события календаря в email-outbox. EventId: {EventId}; UserId: {UserId}",
					eventDetail.Id,
					user.Id);
			}
		}

		/// <summary>
		/// Chooses by who cancels: the organizer sends CANCEL to the other participants, and anyone
		/// else sends a decline REPLY to the organizer. Without the user's ContactId or the event's
		/// OrganizerId, nothing happens.
		/// </summary>
		private void SendCancellationInternal(Contracts.Events.EventDetail eventDetail, List<Contracts.Events.EventParticipant> participants, User user, ISessionContext dbContext)
		{
			if (eventDetail == null || user == null || participants == null || participants.Count == 0)
				return;

			if (!user.ContactId.HasValue || !eventDetail.OrganizerId.HasValue)
				return;

			{
				if (user.ContactId.Value == eventDetail.OrganizerId.Value)
				{
					// Checks that another contact participant with an email exists before
					// resolving a sender. The context built afterwards repeats the filtering for
					// the actual send.
					var participantContactIds = participants
						.Where(x => x.EntityType == EntityTypes.Contact && x.EntityId != user.ContactId.Value)
						.Select(x => x.EntityId)
						.Distinct()
						.ToList();
					if (participantContactIds.Count == 0)
						return;

					var participantContacts = _contactRepository.Get(participantContactIds, dbContext).Where(x => x != null && !string.IsNullOrWhiteSpace(x.Email)).ToList();
					if (participantContacts.Count == 0)
						return;

					var organizer = _contactRepository.Get(eventDetail.OrganizerId.Value, dbContext);
					if (organizer == null || string.IsNullOrWhiteSpace(organizer.Email))
					{
						_logger.LogWarning(
							"SendCancellation skip: organizer is null or email empty; eventId:{EventId};organizerId:{OrganizerId}",
							eventDetail.Id,
							eventDetail.OrganizerId);
						return;
					}

					// The organizer's email is the preferred From, so the organizer's own mailbox
					// is chosen when it exists; otherwise the customer fallback applies.
					var cancelEmail = ResolveCalendarSenderEmail(user, dbContext, organizer.Email);
					if (cancelEmail == null)
					{
						_logger.LogWarning(
							"SendCancellation skip: sender email not configured; eventId:{EventId};userId:{UserId}",
							eventDetail.Id,
							user.Id);
						return;
					}

					var cancelContext = new OrganizerActionContext(eventDetail, null, user, participants,
						_sendRequestCancelMessagePartKeys, _contactRepository, dbContext);

					SendCancellationCore(cancelContext, cancelEmail);
				}
				else
				{
					// MarkAsOutdated runs before any check below, so the user's invites for this
					// Uid are marked even when the decline ends up skipped.
					_eventEmailInviteRepository.MarkAsOutdated(user.Id, eventDetail.Uid, int.MaxValue);

					var attendee = _contactRepository.Get(user.ContactId.Value, dbContext);
					if (attendee == null || string.IsNullOrWhiteSpace(attendee.Email))
					{
						_logger.LogWarning(
							"SendCancellation skip: attendee is null or email empty; eventId:{EventId};contactId:{ContactId}",
							eventDetail.Id,
							user.ContactId.Value);
						return;
					}

					var organizer = _contactRepository.Get(eventDetail.OrganizerId.Value, dbContext);
					if (organizer == null || string.IsNullOrWhiteSpace(organizer.Email))
					{
						_logger.LogWarning(
							"SendCancellation skip: organizer is null or email empty; eventId:{EventId};organizerId:{OrganizerId}",
							eventDetail.Id,
							eventDetail.OrganizerId);
						return;
					}

					var senderEmail = ResolveCalendarSenderEmail(user, dbContext, attendee.Email);
					if (senderEmail == null)
					{
						_logger.LogWarning(
							"SendCancellation skip: sender email not configured for attendee decline; eventId:{EventId};userId:{UserId}",
							eventDetail.Id,
							user.Id);
						return;
					}

					// A non-organizer cancelling is reported as NotVisit, which SendReactionCore
					// maps to a Declined REPLY.
					SendReactionCore(eventDetail, organizer, senderEmail, attendee.Email, attendee.FullName,
						Contracts.Events.AttendingType.NotVisit);

				}

			}
		}
		#region Send invites

		/// <summary>
		/// Builds one bell entry per recipient participant, keyed by the participant row id rather
		/// than the contact id, stamped with the current UTC time and in Processing state. One
		/// message carries them all with the owner as user, and nothing is published when there are
		/// no recipients.
		/// </summary>
		private void SendNotifyToBell(OrganizerActionContext context)
		{
			var events = new List<EventNotification>();
			foreach (var recepient in context.Recepients)
			{
				events.Add(new EventNotification
				{
					Date = DateTime.UtcNow, 
					EntityId = recepient.Id, 
					EntityType = context.Keys.Type, 
					Status = EventNotificationStatus.Processing
				});
			}

			if(events.Count > 0)
				_singleRmqBus.Publish(new SendEventNotificationMessage
				{
					Events = events,
					User = context.Owner
				});
		}

		/// <summary>
		/// The end is computed from the reminded occurrence's start, so the report shows that
		/// occurrence rather than the series start.
		/// </summary>
		private static EventReminderReportParameters CreateReminderReportParameters(
			OrganizerActionContext context)
		{
			var reminder = context.Reminder;
			var isAllDay = context.EventDetail.IsAllDay ?? false;
			return new EventReminderReportParameters
			{
				Title = reminder.Title,
				StartsAt = reminder.StartsAt,
				EndsAt = EventTools.GetEventEndDateUtc(
					reminder.StartsAt,
					context.EventDetail.DurationInSeconds,
					isAllDay),
				IsAllDay = isAllDay,
				Place = reminder.Place,
				Comment = reminder.Comment
			};
		}

		/// <summary>
		/// Memoizes time zones per call by id, including a null lookup result. A user without a
		/// time-zone setting yields null.
		/// </summary>
		private CalendarTimeZone ResolveUserTimeZone(
			User user,
			IDictionary<long, CalendarTimeZone> timeZones)
		{
			var timeZoneId = _userSettingsService.GetTimeZoneId(user);
			if (timeZoneId == null)
				return null;

			if (!timeZones.TryGetValue(timeZoneId.Value, out var timeZone))
			{
				timeZone = _calendarRepository.GetTimeZonesById(timeZoneId.Value);
				timeZones.Add(timeZoneId.Value, timeZone);
			}

			return timeZone;
		}

		/// <summary>
		/// Localizes per recipient: the user linked to the contact, if any, supplies culture and
		/// time zone, otherwise the initiator does. Templates are required. The subject takes {0}
		/// as the title and {1} as the formatted date range and is flattened to one line.
		/// </summary>
		private MimeMessage CreateReminderEmail(OrganizerActionContext context,
			ICollection<User> users,
			Contact contact,
			UserEmail sender,
			IDictionary<long, CalendarTimeZone> timeZones)
		{
			var initiator = context.Owner;
			var reminder = context.Reminder;
			if (!TryCreateMailboxAddress(contact.Email, contact.FullName, out var recipient))
				throw new InvalidOperationException("Invalid reminder recipient");
			var recipientUser = users.FirstOrDefault(x => x.ContactId == contact.Id);
			var culture = ResolveUserCulture(recipientUser ?? initiator);

			var subjectTemplate = _messageSettingsService.GetByKey(ReminderSubjectKey, culture, null);
			var bodyTemplate = _messageSettingsService.GetByKey(ReminderBodyKey, culture, null);
			if (string.IsNullOrWhiteSpace(subjectTemplate) || string.IsNullOrWhiteSpace(bodyTemplate))
				throw new ApiException(ApiStatusCode.BadRequest,
					"Calendar reminder email templates are not configured");

			var endDate = EventTools.GetEventEndDateUtc(
				reminder.StartsAt,
				context.EventDetail.DurationInSeconds,
				context.EventDetail.IsAllDay ?? false);
			var recipientDate = EmailTools.FormatEmailDateRange(
				reminder.StartsAt,
				endDate,
				context.EventDetail.IsAllDay ?? false,
				EmailDateFormat.Create(_messageSettingsService, culture),
				ResolveUserTimeZone(recipientUser ?? initiator, timeZones));
			var subject = EmailTools.NormalizePlainText(
				EmailTools.FormatSafe(subjectTemplate, reminder.Title ?? string.Empty, recipientDate))
				.Replace("\r", " ").Replace("\n", " ");
			// Ordinal keys match the case-sensitive regex replacement in RenderReminderTemplate.
			// All values are HTML-encoded, the logo URL with WebUtility.
			var values = new Dictionary<string, string>(StringComparer.Ordinal)
			{
				[PEventName] = EmailTemplatesHelper.EncodeHtml(reminder.Title),
				[PEventDate] = EmailTemplatesHelper.EncodeHtml(recipientDate),
				["@eventcomment"] = EmailTemplatesHelper.EncodeHtml(reminder.Comment),
				[PEventPlace] = EmailTemplatesHelper.EncodeHtml(reminder.Place),
				["@organizername"] = EmailTemplatesHelper.EncodeHtml(initiator.Name),
				["@eventimage"] = WebUtility.HtmlEncode(
					EmailTemplatesHelper.EmailLogo(_messageSettingsService) ?? string.Empty)
			};
			var body = RenderReminderTemplate(bodyTemplate, values);

			// The From display name falls back to the address when the mailbox has no name.
			return _mimeMessageBuilder.Create(subject, null, body,
				new MailboxAddress(sender.Name ?? sender.Email, sender.Email),
				[recipient], null);
		}

		private static string RenderReminderTemplate(
			string template,
			IReadOnlyDictionary<string, string> values)
		{
			var withoutEmptyOptionalFields = Regex.Replace(template,
				"<!-- (?<parameter>@eventplace|@eventcomment) -->(?<content>.*?)" +
				"<!-- /\\k<parameter> -->",
				match => string.IsNullOrWhiteSpace(values[match.Groups["parameter"].Value])
					? string.Empty
					: match.Groups["content"].Value,
				RegexOptions.Singleline, TimeSpan.FromSeconds(1));

			return Regex.Replace(withoutEmptyOptionalFields,
				string.Join("|", values.Keys.Select(Regex.Escape)), match => values[match.Value],
				RegexOptions.None, TimeSpan.FromSeconds(1));
		}

		/// <summary>
		/// Uses the initiator's own mailbox with their address preferred; unlike
		/// ResolveCalendarSenderEmail, there is no customer fallback. An ApiException from the
		/// lookup becomes a BadRequest. The mailbox needs a valid address and an SMTP server.
		/// </summary>
		private UserEmail ResolveReminderSender(User user, ISessionContext session)
		{
			UserEmail sender;
			try
			{
				sender = _userEmailService.GetDefaultEmail(user, session, user.Email);
			}
			catch (ApiException exception)
			{
				throw new ApiException(ApiStatusCode.BadRequest,
					"Initiator mailbox is not configured", exception);
			}

			if (sender == null || !TryCreateMailboxAddress(sender.Email, sender.Name,
				    out _) ||
				string.IsNullOrWhiteSpace(sender.EmailServer?.SmtpServer))
				throw new ApiException(ApiStatusCode.BadRequest,
					"Initiator mailbox is not configured");
			return sender;
		}

		/// <summary>
		/// The customer-level sender counts only with a valid address, an SMTP server and a
		/// positive port. from stays null when the sender or its address is missing or invalid.
		/// </summary>
		private bool TryGetReportSender(int customerId, out UserEmail sender,
			out MailboxAddress from)
		{
			from = null;
			sender = GetSendUser(customerId);
			return sender != null &&
				TryCreateMailboxAddress(sender.Email, sender.Name, out from) &&
				!string.IsNullOrWhiteSpace(sender.EmailServer?.SmtpServer) &&
				sender.EmailServer.SmtpPort > 0;
		}

		#endregion


		/// <summary>
		/// Generic invite and update path. It exits early without contacts or organizer, resolves
		/// the sender from the modifier, filters recipients, then queues one message per address
		/// with localized subject, plain text, HTML and the shared iCalendar object. Cancel
		/// contexts are handed to SendCancellationCore. Every error is logged, not thrown.
		/// </summary>
		private void RegisterNotifyInEmailOutbox(OrganizerActionContext actionContext)
		{
			if (_logger.IsEnabled(LogLevel.Information))
			{
				_logger.LogInformation(
					"Инициирована отправка уведомления календаря. EventId: {EventId}; NotificationType: {NotificationType}; ParticipantCount: {ParticipantCount}; RecipientCount: {RecipientCount}",
					actionContext.EventDetail.Id,
					actionContext.Keys.Type,
					actionContext.Recepients.Count,
					actionContext.Contacts.Count);
			}

			// Happens, for example, when the only contact participant is the modifier or no
			// participant contact has an email.
			if (actionContext.Contacts.Count == 0)
			{
				_logger.LogWarning(
					"Уведомление календаря не поставлено в очередь: отсутствуют контакты с email. EventId: {EventId}; NotificationType: {NotificationType}; ParticipantCount: {ParticipantCount}",
					actionContext.EventDetail.Id,
					actionContext.Keys.Type,
					actionContext.Recepients.Count);
				return;
			}

			if (!actionContext.EventDetail.OrganizerId.HasValue)
			{
				_logger.LogWarning(
					"Уведомление календаря не поставлено в очередь: не указан организатор. EventId: {EventId}; NotificationType: {NotificationType}",
					actionContext.EventDetail.Id,
					actionContext.Keys.Type);
				return;
			}

			try
			{
				// A ModifierUser without ContactId makes .Value throw; the catch below logs it and
				// nothing is queued.
				var modifier = _contactRepository.Get(
					actionContext.ModifierUser.ContactId.Value,
					actionContext.DbContext);
				// The preferred From is the modifier's contact email, else the owner's. It also
				// drives the self-exclusion below and the Reply-To added later.
				var preferredFromEmail = !string.IsNullOrWhiteSpace(modifier?.Email)
					? modifier.Email
					: actionContext.Owner.Email;
				var senderEmail = ResolveCalendarSenderEmail(
					actionContext.ModifierUser,
					actionContext.DbContext,
					preferredFromEmail);
				// A usable sender needs an address and an SMTP server; otherwise nothing is
				// queued.
				if (senderEmail == null ||
				    string.IsNullOrWhiteSpace(senderEmail.Email) ||
				    string.IsNullOrWhiteSpace(senderEmail.EmailServer?.SmtpServer))
				{
					_logger.LogWarning(
						"Уведомление календаря не поставлено в очередь: SMTP отправителя не настроен. EventId: {EventId}; NotificationType: {NotificationType}; UserId: {UserId}",
						actionContext.EventDetail.Id,
						actionContext.Keys.Type,
						actionContext.Owner.Id);
					return;
				}

				var recepients = new List<MailboxAddress>();
				var recipientEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				// Drops recipients with an invalid address, with the modifier's own address, or
				// repeating an address ignoring case, keeping the first contact with each address.
				foreach (var contact in actionContext.Contacts)
				{
					if (!TryCreateMailboxAddress(contact.Email, contact.FullName, out var recipient))
					{
						_logger.LogWarning(
							"Получатель уведомления календаря исключён: некорректный email. EventId: {EventId}; NotificationType: {NotificationType}; ContactId: {ContactId}",
							actionContext.EventDetail.Id,
							actionContext.Keys.Type,
							contact.Id);
						continue;
					}

					if (string.Equals(recipient.Address, preferredFromEmail, StringComparison.OrdinalIgnoreCase))
					{
						if (_logger.IsEnabled(LogLevel.Information))
						{
							_logger.LogInformation(
								"Получатель уведомления календаря исключён: адрес принадлежит изменяющему событие. EventId: {EventId}; NotificationType: {NotificationType}; ContactId: {ContactId}",
								actionContext.EventDetail.Id,
								actionContext.Keys.Type,
								contact.Id);
						}
						continue;
					}

					if (!recipientEmails.Add(recipient.Address))
					{
						if (_logger.IsEnabled(LogLevel.Information))
						{
							_logger.LogInformation(
								"Получатель уведомления календаря исключён: дублирующий email. EventId: {EventId}; NotificationType: {NotificationType}; ContactId: {ContactId}",
								actionContext.EventDetail.Id,
								actionContext.Keys.Type,
								contact.Id);
						}
						continue;
					}

					recepients.Add(recipient);
				}

				if (recepients.Count == 0)
				{
					_logger.LogWarning(
						"Уведомление календаря не поставлено в очередь: после фильтрации не осталось получателей. EventId: {EventId}; NotificationType: {NotificationType}",
						actionContext.EventDetail.Id,
						actionContext.Keys.Type);
					return;
				}

				// Built once and attached to every recipient's message.
				var calendarObject = CreateCalendarObject(actionContext.EventDetail, actionContext.Owner.Contact, actionContext.Keys.Method, actionContext.DbContext);
				if (actionContext.Keys.Type == EntityTypes.CancelEvent)
				{
					SendCancellationCore(actionContext, senderEmail);
					return;
				}

				// Links are created once per call before the loop, so every recipient shares them;
				// each material gets a newly stored one-week view link.
				var fileLinks = BuildMaterialLinks(actionContext.EventDetail, actionContext.DbContext);
				var timeZones = new Dictionary<long, CalendarTimeZone>();
				foreach (var recipient in recepients)
				{
					// The address came from one of these contacts, so First always finds one; with
					// shared addresses it is the first of them.
					var contact = actionContext.Contacts.First(c => string.Equals(
						c.Email.Trim(), recipient.Address, StringComparison.OrdinalIgnoreCase));
					var targetUser = FindRecipientUser(contact);
					var lang = ResolveUserCulture(targetUser);
					var dateFormat = EmailDateFormat.Create(_messageSettingsService, lang);
					// The time zone comes from the recipient's user, else the modifier. Culture
					// falls back to the default when no user is found.
					var userTz = ResolveUserTimeZone(targetUser ?? actionContext.ModifierUser, timeZones);
					var subject = _messageSettingsService.GetByKey(actionContext.Keys.SubjectKey, lang, actionContext.Keys.SubjectDef);
					var plain = _messageSettingsService.GetByKey(actionContext.Keys.PlainKey, lang, actionContext.Keys.PlainDef);
					var changedUserName = actionContext.ModifierUser.Name;
					var eventName = EmailTools.NormalizePlainText(actionContext.EventDetail.Name ?? string.Empty);
					var normalizedSubject = EmailTools.NormalizePlainText(
						EmailTools.FormatSafe(subject, eventName));
					var normalizedPlain = EmailTools.NormalizePlainText(
						EmailTools.FormatSafe(plain, changedUserName, eventName));
					var html = string.Empty;

					// Only invites and updates produce HTML; any other type leaves the body empty.
					switch (actionContext.Keys.Type)
					{
						case EntityTypes.Invites:
							html = CreateInvitationHtml(
								actionContext.Keys.HtmlKey,
								actionContext.Keys.HtmlFilesKey,
								lang,
								actionContext.EventDetail,
								actionContext.Owner.Contact.FullName,
								[
									.. recepients.Select(x => x.Address)
								],
								dateFormat,
								userTz,
								fileLinks);
							break;

						case EntityTypes.ChangeEvent:
							html = CreateChangesHtml(actionContext,
								[.. recepients.Select(x => x.Address)],
								dateFormat, userTz, lang);
							break;
					}

					// Each message carries a single To address. The HTML body still lists all
					// filtered recipient addresses as participants.
					var msg = _mimeMessageBuilder.Create(normalizedSubject, normalizedPlain, html, new MailboxAddress(senderEmail.Name, senderEmail.Email), [recipient], calendarObject);

					// When the sender mailbox differs from the preferred From, for example on the
					// customer fallback, replies are pointed at the modifier's address.
					AddReplyToIfNeeded(msg, senderEmail.Email, preferredFromEmail, actionContext.ModifierUser.Name);
					// ParticipantIds lists every participant row whose contact has this address,
					// so one mail can stand for several rows.
					_emailMessageOutboxService.EnqueueSmtpSend(msg, new EnqueueSmtpSendRequest
					{
						EmailId = senderEmail.Id,
						Type = EmailMessageSendType.CalendarEventRequest,
						ParticipantIds = actionContext.Recepients
							.Where(x => actionContext.Contacts.Any(c => c.Id == x.EntityId &&
							                                           string.Equals(c.Email.Trim(), recipient.Address, StringComparison.OrdinalIgnoreCase)))
							.Select(x => x.Id)
							.ToArray()
					});
				}

				if (_logger.IsEnabled(LogLevel.Information))
				{
					_logger.LogInformation(
						"Уведомление календаря поставлено в email-outbox. EventId: {EventId}; NotificationType: {NotificationType}; RecipientCount: {RecipientCount}; UserEmailId: {UserEmailId}",
						actionContext.EventDetail.Id,
						actionContext.Keys.Type,
						recepients.Count,
						senderEmail.Id);
				}
			}
			catch (Exception exception)
			{
				_logger.LogError(exception,
					"Не удалось поставить уведомление календаря в email-outbox. EventId: {EventId}; NotificationType: {NotificationType}; UserId: {UserId}",
					actionContext.EventDetail.Id,
					actionContext.Keys.Type,
					actionContext.ModifierUser.Id);
			}
		}

		#region Create html

		/// <summary>
		/// Body template lookup order: recipient's language, then the default-language key, then
		/// empty. The description passes through the XSS sanitizer as HTML, while name, date,
		/// address and organizer are encoded. The event link uses the event id and start.
		/// </summary>
		private string CreateCancelHtml(OrganizerActionContext actionContext, string lang, CalendarTimeZone userTimeZone)
		{
			var bodyKey = actionContext.Keys.HtmlKey;

			var dateFormat = EmailDateFormat.Create(_messageSettingsService, lang);
			var organizer = actionContext.Owner.Contact.FullName;
			var eventData = actionContext.EventDetail;
			var datetime = EmailTools.FormatEmailDateRange(
				eventData.StartDate,
				EventTools.GetEventEndDateUtc(
					eventData.StartDate,
					eventData.DurationInSeconds,
					eventData.IsAllDay ?? false),
				eventData.IsAllDay ?? false,
				dateFormat,
				userTimeZone);

			var body = (_messageSettingsService.GetByKey(bodyKey, lang) ?? _messageSettingsService.GetByKey(bodyKey) ?? string.Empty)
				.Replace(PEventName, EmailTemplatesHelper.EncodeHtml(eventData.Name))
				.Replace(PEventDate, EmailTemplatesHelper.EncodeHtml(datetime))
				.Replace(PEventDescription, _xssProtectionService.Sanitize(eventData.Description))
				.Replace(PEventPlace, EmailTemplatesHelper.EncodeHtml(eventData.Address))
				.Replace(POrganizer, EmailTemplatesHelper.EncodeHtml(organizer))
				.Replace("@eventview", UserActionsHelper.GetEventUrl(_messageSettingsService, eventData.Id, eventData.StartDate));
			return body;
		}

		/// <summary>
		/// Loads the event's material document ids. Each document gets a new one-week View link
		/// item that is saved right away, and the list pairs the mapped link with the document
		/// name. No materials give an empty list.
		/// </summary>
		private List<(LinkDataModel link, string name)> BuildMaterialLinks(Contracts.Events.EventDetail eventDetail, ISessionContext ctx)
		{
			var fileLinks = new List<(LinkDataModel link, string name)>();

			var materialIds = _eventRepository.GetMaterials(eventDetail.Id, ctx);
			if (materialIds is { Count: > 0 })
			{
				var documents = _documentRepository.GetShort(materialIds);
				foreach (var document in documents)
				{
					var linkItem = new LinkItem
					{
						EntityId = document.FileId,
						LifeTime = LinkLifeTimeType.Week,
						AccessType = AccessType.View,
						EntityType = EntityTypes.File,
						ExpirationDate = DateTime.UtcNow.AddDays(7)
					};
					_linkItemRepository.Save(linkItem);

					var link = _linkService.GetMapLink(linkItem);
					fileLinks.Add((link, document.Name));
				}
			}

			return fileLinks;
		}
		private string CreateInvitationHtml(
			string bodyKey,
			string filesKey,
			string lang,
			Contracts.Events.EventDetail eventData,
			string organizerFullName,
			IEnumerable<string> attendees,
			EmailDateFormat dateFormat,
			CalendarTimeZone userTimeZone,
			List<(LinkDataModel link, string name)> fileLinks = null)
		{
			var datetime = EmailTools.FormatEmailDateRange(
				eventData.StartDate,
				EventTools.GetEventEndDateUtc(eventData.StartDate, eventData.DurationInSeconds, eventData.IsAllDay ?? false),
				eventData.IsAllDay ?? false,
				dateFormat,
				userTimeZone);

			var body = (_messageSettingsService.GetByKey(bodyKey, lang) ?? _messageSettingsService.GetByKey(bodyKey) ?? string.Empty)
				.Replace(PEventName, EmailTemplatesHelper.EncodeHtml(eventData.Name))
				.Replace(PEventDate, EmailTemplatesHelper.EncodeHtml(datetime))
				.Replace(PEventDescription, _xssProtectionService.Sanitize(eventData.Description))
				.Replace(PEventPlace, EmailTemplatesHelper.EncodeHtml(eventData.Address))
				.Replace(POrganizer, EmailTemplatesHelper.EncodeHtml(organizerFullName))
				.Replace(PParticipants, FormatAttendeesList(attendees))
				.Replace("@eventview", UserActionsHelper.GetEventUrl(_messageSettingsService, eventData.Id, eventData.StartDate));

			if (fileLinks?.Count > 0)
			{
				var filesList = new StringBuilder();
				foreach (var fl in fileLinks)
				{
					// URL and name are HTML-encoded so neither can break the anchor markup.
					filesList.AppendLine($"<li><a href=\"{WebUtility.HtmlEncode(fl.link.Url)}\">{WebUtility.HtmlEncode(fl.name)}</a></li>");
				}

				var fileBlock = _messageSettingsService.GetByKey(filesKey, lang) ?? _messageSettingsService.GetByKey(filesKey);
				if (!string.IsNullOrEmpty(fileBlock))
				{
					fileBlock = fileBlock.Replace("@file_links_items", filesList.ToString());
					body = body.Replace("@file_links", fileBlock);
				}
			}
			else
			{
				body = body.Replace("@file_links", string.Empty, StringComparison.OrdinalIgnoreCase);
			}

			return body;
		}

		/// <summary>
		/// Создает HTML-содержимое письма об изменениях события календаря
		/// </summary>
		private string CreateChangesHtml(OrganizerActionContext actionContext, ICollection<string> attendees,
			EmailDateFormat dateFormat, CalendarTimeZone userTimeZone, string lang)
		{
			// Old values come from OriginalEventDetail, so SendUpdate must supply it; a null
			// original makes this method throw, and the caller's catch logs it.
			var organizer = actionContext.Owner.Contact.FullName;
			var originalEventData = actionContext.OriginalEventDetail;
			var updatedEventData = actionContext.EventDetail;
			
			var isAllDay = originalEventData.IsAllDay ?? false;
			var isNewAllDay = updatedEventData.IsAllDay ?? false;
			// For an occurrence change, the old start is the occurrence's original slot (the
			// update's RecurrenceDt), not the series start. Example: a Wednesday 09:00 occurrence
			// moved to 11:00 shows old 09:00 and new 11:00.
			var originalStartDate = updatedEventData.RecurrenceDt ?? originalEventData.StartDate;
			var originalEndDate = EventTools.GetEventEndDateUtc(originalStartDate, originalEventData.DurationInSeconds, isAllDay);
			var updatedEndDate = EventTools.GetEventEndDateUtc(updatedEventData.StartDate, updatedEventData.DurationInSeconds, isNewAllDay);
			
			var newDatetime = EmailTools.FormatEmailDateRange(updatedEventData.StartDate, updatedEndDate, isNewAllDay, dateFormat, userTimeZone);
			var oldDatetime = EmailTools.FormatEmailDateRange(originalStartDate, originalEndDate, isAllDay, dateFormat, userTimeZone);
			
			var eventName = EmailTemplatesHelper.EncodeHtml(updatedEventData.Name);
			var datetime = EmailTemplatesHelper.EncodeHtml(newDatetime);
			var description = _xssProtectionService.Sanitize(updatedEventData.Description);
			var place = EmailTemplatesHelper.EncodeHtml(updatedEventData.Address);
			var organizerEncoded = EmailTemplatesHelper.EncodeHtml(organizer);
			
			// Форматируем список участников
			var attendeesHtml = FormatAttendeesHtml(attendees);
			
			// Проверяем, что именно изменилось
			var isTimeChanged = originalStartDate != updatedEventData.StartDate || 
			                    originalEventData.DurationInSeconds != updatedEventData.DurationInSeconds ||
			                    isAllDay != isNewAllDay;
			// Compared ordinally, so a change only in letter case or whitespace still counts. A
			// description change only toggles the old-description row and is not listed in the
			// changes block.
			var isPlaceChanged = !string.Equals(originalEventData.Address, updatedEventData.Address, StringComparison.Ordinal);
			var isDescriptionChanged = !string.Equals(originalEventData.Description, updatedEventData.Description, StringComparison.Ordinal);
			var changeLabels = GetChangeLabels(lang);
			var changesBlock = BuildChangesBlockHtml(isTimeChanged, isPlaceChanged,
				EmailTemplatesHelper.EncodeHtml(oldDatetime),
				datetime,
				originalEventData.Address,
				updatedEventData.Address,
				changeLabels);

			// Sections are hidden by replacing @display… tokens with an inline display:none style
			// and shown by replacing them with nothing. Example: with no description, both
			// description rows get the hidden style.
			var hiddenStyle = "style=\"display:none;\"";
			var hasDescription = !string.IsNullOrWhiteSpace(description);
			// The place header shows when the address changed or the new one is non-blank, so
			// removing an address still shows the old value.
			var hasPlaceOrAddress = isPlaceChanged || !string.IsNullOrWhiteSpace(updatedEventData.Address);
			// The old name is always blank and hidden. @changesblock is inserted as prebuilt HTML
			// whose values were encoded earlier.
			var body = (_messageSettingsService.GetByKey("Email.ChangeEvent|BodyHtml", lang) ?? _messageSettingsService.GetByKey("Email.ChangeEvent|BodyHtml") ?? string.Empty)
				.Replace(PEventName, eventName)
				.Replace(PEventDate, datetime)
				.Replace(PEventDescription, description)
				.Replace(PEventPlace, place)
				.Replace("@changesblock", changesBlock)
				.Replace(POrganizer, organizerEncoded)
				.Replace(PParticipants, attendeesHtml)
				.Replace("@eventoldname", string.Empty)
				.Replace("@eventolddate", EmailTemplatesHelper.EncodeHtml(oldDatetime))
				.Replace("@eventolddescription", _xssProtectionService.Sanitize(originalEventData.Description))
				.Replace("@eventoldplace", EmailTemplatesHelper.EncodeHtml(
					GetChangedFieldDisplayValue(originalEventData.Address, changeLabels)))
				.Replace("@displayeventoldname", hiddenStyle)
				.Replace("@displayeventolddate", isTimeChanged ? string.Empty : hiddenStyle)
				.Replace("@displayheadeventdescription", hasDescription ? string.Empty : hiddenStyle)
				.Replace("@displayeventolddescription", isDescriptionChanged ? string.Empty : hiddenStyle)
				.Replace("@displayeventdescription", hasDescription ? string.Empty : hiddenStyle)
				.Replace("@displayheadeventplace", hasPlaceOrAddress ? string.Empty : hiddenStyle)
				.Replace("@displayeventoldplace", isPlaceChanged ? string.Empty : hiddenStyle)
				.Replace("@displayeventplace", hasPlaceOrAddress ? string.Empty : hiddenStyle)
				.Replace("@eventview", UserActionsHelper.GetEventUrl(
					_messageSettingsService,
					updatedEventData.Id,
					updatedEventData.StartDate));
			
			return body;
		}

		/// <summary>
		/// Returns empty when neither time nor place changed. Otherwise builds a table with the
		/// prefix and the changed kinds, then one row group per field. Example with English labels:
		/// both changed gives "Changed: time, location." followed by Time and Location groups. Time
		/// values arrive encoded; places are encoded here, and blanks show as NotSpecified.
		/// </summary>
		private static string BuildChangesBlockHtml(bool isTimeChanged, bool isPlaceChanged,
			string oldTime, string newTime,
			string oldPlace, string newPlace,
			ChangeLabels labels)
		{
			var changedPrefix = labels.ChangedPrefix;
			var timeLabel = labels.TimeLabel;
			var locationLabel = labels.LocationLabel;
			var changedTime = labels.ChangedTime;
			var changedPlace = labels.ChangedPlace;

			var changeTypes = new List<string>();
			if (isTimeChanged) changeTypes.Add(changedTime);
			if (isPlaceChanged) changeTypes.Add(changedPlace);
			if (changeTypes.Count == 0) return string.Empty;

			var sb = new StringBuilder();
			sb.AppendLine("<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"margin:20px 0 0 0; border-collapse:collapse;\">");
			sb.AppendLine("    <tr>");
			var changedMessage = string.Join(", ", changeTypes);
			sb.AppendLine($"        <td style=\"padding:0 0 12px 0; font-size:14px; line-height:21px; color:#333333;\"><strong>{changedPrefix}</strong> {changedMessage}.</td>");
			sb.AppendLine("    </tr>");
			sb.AppendLine("    <tr>");
			sb.AppendLine("        <td>");
			sb.AppendLine("            <table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"border-collapse:separate; border-spacing:0; background-color:#fff8e8; border:1px solid #f2d7a6; border-radius:4px;\">");

			// Only the first field group omits the top border.
			var isFirstField = true;
			if (isTimeChanged)
			{
				AppendChangedFieldHtml(sb, timeLabel, oldTime, newTime, isFirstField);
				isFirstField = false;
			}

			if (isPlaceChanged)
				AppendChangedFieldHtml(sb, locationLabel, EmailTemplatesHelper.EncodeHtml(
						GetChangedFieldDisplayValue(oldPlace, labels)),
					EmailTemplatesHelper.EncodeHtml(
						GetChangedFieldDisplayValue(newPlace, labels)), isFirstField);

			sb.AppendLine("            </table>");
			sb.AppendLine("        </td>");
			sb.AppendLine("    </tr>");
			sb.AppendLine("</table>");
			return sb.ToString();
		}

		/// <summary>
		/// Each label has a message-setting key and two built-in fallbacks passed to GetLocalized,
		/// one Russian and one English.
		/// </summary>
		private ChangeLabels GetChangeLabels(string lang)
		{
			return new ChangeLabels
			{
				ChangedPrefix = _messageSettingsService.GetLocalized(
					"Email.ChangeEvent.ChangedPrefix", lang, "Изменено:", "Changed:"),
				TimeLabel = _messageSettingsService.GetLocalized(
					"Email.ChangeEvent.TimeLabel", lang, "Время", "Time"),
				LocationLabel = _messageSettingsService.GetLocalized(
					"Email.ChangeEvent.LocationLabel", lang, "Место проведения", "Location"),
				ChangedTime = _messageSettingsService.GetLocalized(
					"Email.ChangeEvent.ChangedTime", lang, "время", "time"),
				ChangedPlace = _messageSettingsService.GetLocalized(
					"Email.ChangeEvent.ChangedPlace", lang, "место проведения", "location"),
				NotSpecified = _messageSettingsService.GetLocalized(
					"Email.ChangeEvent.NotSpecified", lang, "Не указано", "Not specified")
			};
		}

		/// <summary>
		/// Label set resolved per language by GetChangeLabels and shared by the changes block and
		/// the old-place value.
		/// </summary>
		private sealed class ChangeLabels
		{
			public string ChangedPrefix { get; init; }
			public string TimeLabel { get; init; }
			public string LocationLabel { get; init; }
			public string ChangedTime { get; init; }
			public string ChangedPlace { get; init; }
			public string NotSpecified { get; init; }
		}

		/// <summary>
		/// Writes three rows: bold field name, old value struck through, new value. Values are
		/// inserted as is, so callers pass encoded text.
		/// </summary>
		private static void AppendChangedFieldHtml(StringBuilder builder,
			string fieldName, string oldValue, string newValue, bool isFirstField)
		{
			var topBorder = isFirstField ? string.Empty : " border-top:1px solid #f2d7a6;";

			builder.AppendLine("                <tr>");
			builder.AppendLine($"                    <td style=\"padding:16px 16px 6px 16px; font-size:14px; line-height:21px; font-weight:bold; color:#333333;{topBorder}\">{fieldName}</td>");
			builder.AppendLine("                </tr>");
			builder.AppendLine("                <tr>");
			builder.AppendLine($"                    <td style=\"padding:0 16px 6px 16px; font-size:14px; line-height:21px; color:#999999;\"><s>{oldValue}</s></td>");
			builder.AppendLine("                </tr>");
			builder.AppendLine("                <tr>");
			builder.AppendLine($"                    <td style=\"padding:0 16px 16px 16px; font-size:14px; line-height:21px; color:#333333;\">{newValue}</td>");
			builder.AppendLine("                </tr>");
		}

		/// <summary>
		/// Форматирует список участников для отображения в письме
		/// </summary>
		private static string FormatAttendeesHtml(IEnumerable<string> attendees)
		{
			// Blank entries are dropped and the rest encoded and joined with <br>. Null or
			// all-blank input gives an empty string.
			if (attendees == null)
				return string.Empty;

			var attendeesList = attendees
				.Where(x => !string.IsNullOrWhiteSpace(x))
				.Select(EmailTemplatesHelper.EncodeHtml)
				.ToList();

			return attendeesList.Count == 0 ? string.Empty : string.Join("<br>", attendeesList);
		}

		/// <summary>
		/// Like FormatAttendeesHtml but joined with a comma and no space.
		/// </summary>
		private static string FormatAttendeesList(IEnumerable<string> attendees)
		{
			if (attendees == null)
				return string.Empty;

			var attendeesList = attendees
				.Where(x => !string.IsNullOrWhiteSpace(x))
				.Select(EmailTemplatesHelper.EncodeHtml)
				.ToList();

			return string.Join(",", attendeesList);
		}

		/// <summary>
		/// Blank values display as the localized NotSpecified text.
		/// </summary>
		private static string GetChangedFieldDisplayValue(string value, ChangeLabels labels)
		{
			return string.IsNullOrWhiteSpace(value) ? labels.NotSpecified : value;
		}

		/// <summary>
		/// A positive duration is added to the start. A zero or negative duration keeps the start
		/// for timed events and gives start.Date plus one day for all-day events. Example: an
		/// all-day event at 10:00 with 0 seconds ends at the next midnight.
		/// </summary>
		[Obsolete]
		private static DateTime GetEventEndDateUtc(DateTime startDate, long durationInSeconds, bool isAllDay)
		{
			if (durationInSeconds > 0)
				return startDate.AddSeconds(durationInSeconds);
			if (!isAllDay)
				return startDate;

			return startDate.Date.AddDays(1);
		}
		#endregion

		#region Send invite methods
		/// <summary>
		/// Cancel path. Recipients are the context's contacts (already with email, modifier
		/// excluded), deduplicated ignoring case; each also becomes a NEEDS-ACTION attendee. One
		/// CANCEL object is attached to every message, and each recipient gets subject, plain text
		/// and HTML in their own language. A missing UID, a default start or an invalid sender
		/// address means nothing is sent; errors are logged.
		/// </summary>
		private void SendCancellationCore(OrganizerActionContext actionContext, UserEmail senderEmail)
		{
			var eventDetail = actionContext.EventDetail;
			var participants = actionContext.Contacts;
			var user = actionContext.Owner;
			if (eventDetail == null ||
			    senderEmail == null ||
			    participants == null ||
			    participants.Count == 0)
			{
				return;
			}

			// The display name prefers the acting user's name over the mailbox name.
			var senderName = !string.IsNullOrWhiteSpace(user?.Name) ? user.Name : senderEmail.Name;

			try
			{
				if (string.IsNullOrWhiteSpace(eventDetail.Uid))
				{
					_logger.LogWarning("SendCancellation skip: uid is empty; eventId:{EventId}", eventDetail.Id);
					return;
				}
				if (eventDetail.StartDate == default)
				{
					_logger.LogWarning("SendCancellation skip: start date is default; eventId:{EventId}", eventDetail.Id);
					return;
				}

				if (!TryCreateMailboxAddress(senderEmail.Email, senderName, out var from))
				{
					_logger.LogWarning(
						"SendCancellation skip: invalid sender email; eventId:{EventId};smtpEmail:{SmtpEmail};userEmailId:{UserEmailId}",
						eventDetail.Id, senderEmail.Email, senderEmail.Id);
					return;
				}

				var normalizedEventName = EmailTools.NormalizePlainText(eventDetail.Name ?? string.Empty);
				var eventIsAllDay = eventDetail.IsAllDay ?? false;
				var endDate = EventTools.GetEventEndDateUtc(
					eventDetail.StartDate,
					eventDetail.DurationInSeconds,
					eventIsAllDay);

				var recipients = new List<MailboxAddress>();
				var seenRecipientEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				var calendarAttendees = new List<Attendee>();
				var seenAttendeeEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

				foreach (var participant in participants)
				{
					if (participant == null || string.IsNullOrWhiteSpace(participant.Email))
					{
						_logger.LogWarning("SendCancellation skip: participant email empty; eventId:{EventId}", eventDetail.Id);
						continue;
					}

					if (!TryCreateMailboxAddress(participant.Email, participant.FullName, out var recipient))
					{
						_logger.LogWarning(
							"SendCancellation skip: invalid participant email; eventId:{EventId};participantId:{ParticipantId};email:{Email}",
							eventDetail.Id, participant.Id, participant.Email);
						continue;
					}

					if (seenRecipientEmails.Add(recipient.Address))
					{
						recipients.Add(recipient);
					}

					if (seenAttendeeEmails.Add(recipient.Address))
					{
						calendarAttendees.Add(new Attendee
						{
							Email = recipient.Address,
							Name = !string.IsNullOrWhiteSpace(recipient.Name) ? recipient.Name : participant.FullName,
							PartStat = AttendeePartStat.NeedsAction
						});
					}
				}

				if (recipients.Count == 0)
				{
					_logger.LogWarning("SendCancellation skip: no valid recipients; eventId:{EventId}", eventDetail.Id);
					return;
				}

				// Status Cancelled with the event's Sequence, and RECURRENCE-ID for a single
				// occurrence. The organizer is the user's contact when it has an email, else the
				// sender.
				var eventItem = new EventDav
				{
					UID = eventDetail.Uid,
					Summary = normalizedEventName,
					Start = eventDetail.StartDate,
					End = endDate,
					Status = Statuses.Cancelled,
					RecurrenceId = eventDetail.RecurrenceDt,
					IsAllDay = eventIsAllDay,
					StartDateWithoutTime = eventIsAllDay,
					EndDateWithoutTime = eventIsAllDay,
					Organizer = new ContactDav
					{
						Name = !string.IsNullOrWhiteSpace(user?.Contact?.Email) ? user.Contact.FullName : senderName,
						Email = !string.IsNullOrWhiteSpace(user?.Contact?.Email) ? user.Contact.Email : !string.IsNullOrWhiteSpace(senderEmail.Email) ? senderEmail.Email : from.Address
					},
					Sequence = eventDetail.Sequence,
					Attendees = calendarAttendees
				};

				var calendarObject = new CalendarDav
				{
					Method = Method.Cancel,
					Events = [eventItem]
				};

				// Unspecified times are labelled UTC and local times converted before the object
				// is attached.
				NormalizeCalendarDatesForUtcEmail(calendarObject);
				var timeZoneCache = new Dictionary<long, CalendarTimeZone>();

				foreach (var recipient in recipients)
				{
					// Matches the recipient back to a contact by trimmed email ignoring case, to
					// pick language and time zone.
					var targetContact = participants.First(c => c != null &&
						string.Equals(c.Email?.Trim(), recipient.Address, StringComparison.OrdinalIgnoreCase));
					var cancelTargetUser = FindRecipientUser(targetContact);
					var lang = ResolveUserCulture(cancelTargetUser);
					var plainSubjectTemplate = _messageSettingsService.GetByKey(actionContext.Keys.SubjectKey, lang, actionContext.Keys.SubjectDef);
					var plainBodyTemplate = _messageSettingsService.GetByKey(actionContext.Keys.PlainKey, lang, actionContext.Keys.PlainDef);
					var normalizedSubject = EmailTools.NormalizePlainText(
						EmailTools.FormatSafe(plainSubjectTemplate, normalizedEventName));
					var normalizedPlain = EmailTools.NormalizePlainText(
						string.Format(CultureInfo.InvariantCulture, plainBodyTemplate, senderName, normalizedEventName));
					var html = CreateCancelHtml(actionContext, lang,
						ResolveUserTimeZone(cancelTargetUser ?? user, timeZoneCache));

					var message = _mimeMessageBuilder.Create(normalizedSubject, normalizedPlain, html, from,
						[recipient], calendarObject);

					// Reply-To points at the user's contact email when it differs from the sender
					// mailbox.
					AddReplyToIfNeeded(message, senderEmail.Email, user?.Contact?.Email, senderName);

					if (_logger.IsEnabled(LogLevel.Information))
					{
						_logger.LogInformation(
							"Queue calendar cancel: uid:{Uid};eventId:{EventId};userEmailId:{UserEmailId};calendarMethod:{CalendarMethod};method:{Method};from:{From};toCount:{ToCount};attendeeCount:{AttendeeCount}",
							eventDetail.Uid,
							eventDetail.Id,
							senderEmail.Id,
							calendarObject.Method,
							"CANCEL",
							from.Address,
							1,
							calendarAttendees.Count);
					}

					_emailMessageOutboxService.EnqueueSmtpSend(message, new EnqueueSmtpSendRequest
					{
						EmailId = senderEmail.Id,
						Type = EmailMessageSendType.CalendarEventRequest
					});
				}
			}
			catch (Exception ex)
			{
				_logger.LogError(ex,
					"SendCancellation failed: eventId:{EventId};emailId:{EmailId};message:{Message}",
					eventDetail.Id, senderEmail.Id, ex.Message);
			}
		}

		/// <summary>
		/// Sends an iCalendar REPLY for one attendee to the organizer. From is the sender mailbox's
		/// address shown with the attendee's name, and Reply-To is the attendee when that address
		/// differs. Culture follows the organizer's user, and only the plain body is set. Errors
		/// are logged.
		/// </summary>
		private void SendReactionCore(Contracts.Events.EventDetail eventItem,
			Contact organizer,
			UserEmail senderEmail,
			string attendeeEmail,
			string attendeeName,
			Contracts.Events.AttendingType reaction)
		{
			if (eventItem == null ||
			    organizer == null ||
			    senderEmail == null)
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(organizer.Email))
			{
				_logger.LogWarning("SendReaction skip: organizer email is empty; eventId:{EventId}", eventItem.Id);
				return;
			}

			if (string.IsNullOrWhiteSpace(attendeeEmail))
			{
				_logger.LogWarning("SendReaction skip: attendee email is empty; eventId:{EventId}", eventItem.Id);
				return;
			}

			try
			{
				if (string.IsNullOrWhiteSpace(eventItem.Uid))
				{
					_logger.LogWarning("SendReaction skip: uid is empty; eventId:{EventId}", eventItem.Id);
					return;
				}

				if (eventItem.StartDate == default)
				{
					_logger.LogWarning("SendReaction skip: start date is default; eventId:{EventId}", eventItem.Id);
					return;
				}

				if (!TryCreateMailboxAddress(senderEmail.Email, attendeeName, out var from))
				{
					_logger.LogWarning(
						"SendReaction skip: invalid sender email; eventId:{EventId};smtpEmail:{SmtpEmail};userEmailId:{UserEmailId}",
						eventItem.Id, senderEmail.Email, senderEmail.Id);
					return;
				}

				if (!TryCreateMailboxAddress(organizer.Email, organizer.FullName, out var organizerAddress))
				{
					_logger.LogWarning(
						"SendReaction skip: invalid organizer email; eventId:{EventId};email:{Email}",
						eventItem.Id, organizer.Email);
					return;
				}

				var organizerUser = FindRecipientUser(organizer);
				var lang = ResolveUserCulture(organizerUser);
				var eventName = EmailTools.NormalizePlainText(eventItem.Name ?? string.Empty);
				var eventIsAllDay = eventItem.IsAllDay ?? false;
				var eventStartDate = eventItem.StartDate;
				var endDate = EventTools.GetEventEndDateUtc(eventItem.StartDate, eventItem.DurationInSeconds, eventIsAllDay);
				// The time offset comes from the organizer's user, else from the sender mailbox's
				// user when UserId is positive. Customer fallback mailboxes carry a negative id
				// from MapUserEmail and are skipped, leaving offset 0.
				var timeZoneUser = organizerUser
				                   ?? (senderEmail.UserId > 0 ? _userService.Get(senderEmail.UserId) : null);
				var userTz = timeZoneUser != null
					? _userSettingsService.GetTimeZone(timeZoneUser)?.UtcOffsetMinutes ?? 0
					: 0;
				var datetime = eventStartDate.GetDateTimeWithTimezone(endDate, userTz, userTz, eventIsAllDay,
					lang.TryGetUserCultureInfo());

				string plainTemplate;
				string subjectTemplate;
				AttendeePartStat partStat;
				// WillVisit and Organizer map to ACCEPTED, NotVisit to DECLINED and Maybe to
				// TENTATIVE; any other value returns without sending. Built-in texts are used when
				// the keys have no value.
				switch (reaction)
				{
					case Contracts.Events.AttendingType.WillVisit:
					case Contracts.Events.AttendingType.Organizer:
						plainTemplate = _messageSettingsService.GetByKey("Notification.EventInviteAccept.Body", lang) ??
						                "Пользователь {0} подтвердил участие в событии \"{1}\". Начало события: {2}";
						subjectTemplate = _messageSettingsService.GetByKey("Notification.EventInviteAccept.Subject", lang) ??
						                  "Приглашение на \"{0}\" принято";
						partStat = AttendeePartStat.Accepted;
						break;
					case Contracts.Events.AttendingType.NotVisit:
						plainTemplate = _messageSettingsService.GetByKey("Notification.EventInviteDeclin.Body", lang) ??
						                "Пользователь {0} отказался от участия в событии \"{1}\". Начало события: {2}";
						subjectTemplate = _messageSettingsService.GetByKey("Notification.EventInviteDeclin.Subject", lang) ??
						                  "Приглашение на \"{0}\" отклонено";
						partStat = AttendeePartStat.Declined;
						break;
					case Contracts.Events.AttendingType.Maybe:
						plainTemplate = _messageSettingsService.GetByKey("Notification.EventInviteTentative.Body", lang) ??
						                "Пользователь {0} ответил \"может быть\" на приглашение в событие \"{1}\". Начало события: {2}";
						subjectTemplate = _messageSettingsService.GetByKey("Notification.EventInviteTentative.Subject", lang) ??
						                  "Участие в \"{0}\" под вопросом";
						partStat = AttendeePartStat.Tentative;
						break;
					default:
						return;
				}

				MailboxAddress replyTo = null;
				if (!string.Equals(senderEmail.Email, attendeeEmail, StringComparison.OrdinalIgnoreCase) &&
				    TryCreateMailboxAddress(attendeeEmail, attendeeName, out var attendeeAddress))
				{
					replyTo = attendeeAddress;
				}

				// Plain template placeholders: {0} attendee email, {1} event name, {2} the
				// formatted start and end text.
				var normalizedPlain = EmailTools.NormalizePlainText(string.Format(CultureInfo.InvariantCulture, plainTemplate, attendeeEmail, eventName, datetime));
				var normalizedSubject = EmailTools.NormalizePlainText(EmailTools.FormatSafe(subjectTemplate, eventName));

				var eventDav = new EventDav
				{
					UID = eventItem.Uid,
					Summary = eventName,
					Start = eventStartDate,
					End = endDate,
					RecurrenceId = eventItem.RecurrenceDt,
					Organizer = new ContactDav
					{
						Name = organizer.FullName,
						Email = organizer.Email
					},
					Sequence = eventItem.Sequence,
					IsAllDay = eventIsAllDay,
					StartDateWithoutTime = eventIsAllDay,
					EndDateWithoutTime = eventIsAllDay,
					Attendees = new List<Attendee>()
				};
				// The REPLY carries only the responding attendee, with the chosen PARTSTAT.
				eventDav.Attendees.Add(new Attendee
				{
					Email = attendeeEmail,
					Name = attendeeName,
					PartStat = partStat
				});

				var calendarObject = new CalendarDav
				{
					Method = Method.Reply,
					Events = [eventDav]
				};
				NormalizeCalendarDatesForUtcEmail(calendarObject);

				var message = _mimeMessageBuilder.Create(normalizedSubject, normalizedPlain, null, from,
					[organizerAddress], calendarObject);
				if (replyTo != null)
				{
					message.ReplyTo.Add(replyTo);
				}

				if (_logger.IsEnabled(LogLevel.Information))
				{
					_logger.LogInformation(
						"Queue calendar reply: uid:{Uid};eventId:{EventId};userEmailId:{UserEmailId};calendarMethod:{CalendarMethod};method:{Method};from:{From};to:{To}",
						eventItem.Uid,
						eventItem.Id,
						senderEmail.Id,
						calendarObject.Method,
						"REPLY",
						from.Address,
						organizerAddress.Address);
				}

				_emailMessageOutboxService.EnqueueSmtpSend(message, new EnqueueSmtpSendRequest
				{
					EmailId = senderEmail.Id,
					Type = EmailMessageSendType.CalendarEventResponse
				});
			}
			catch (Exception ex)
			{
				_logger.LogError(ex,
					"SendReaction failed: eventId:{EventId};emailId:{EmailId};message:{Message}",
					eventItem.Id,
					senderEmail.Id,
					ex.Message);
			}
		}
		/// <summary>
		/// A contact with UserId is resolved by that id; otherwise the user is looked up by the
		/// contact's email.
		/// </summary>
		private User FindRecipientUser(Contact contact)
		{
			return !contact.UserId.HasValue
				? _userService.GetByEmail(contact.Email)
				: _userService.Get(contact.UserId.Value);
		}

		/// <summary>
		/// Prefers the user's default mailbox for the preferred address. A null result or an
		/// ApiException falls back to the customer-level sender, and the reason is logged. A null
		/// user gives null; other exception types propagate.
		/// </summary>
		private UserEmail ResolveCalendarSenderEmail(User user, ISessionContext session, string preferredFrom)
		{
			if (user == null) return null;
			try
			{
				var userMail = _userEmailService.GetDefaultEmail(user, session, preferredFrom);
				if (userMail != null) return userMail;
				_logger.LogWarning(
					"ResolveCalendarSenderEmail fallback to customer smtp: default sender email is null; userId:{UserId};customerId:{CustomerId};from:{From}",
					user.Id,
					user.CustomerId,
					preferredFrom);
			}
			catch (ApiException exception)
			{
				_logger.LogWarning(exception,
					"ResolveCalendarSenderEmail fallback to customer smtp: userId:{UserId};customerId:{CustomerId};from:{From}",
					user.Id,
					user.CustomerId,
					preferredFrom);
			}

			return GetSendUser(user.CustomerId);
		}

		/// <summary>
		/// Resolves the customer-level sender. Without an EmailId, it tries to seed SMTP settings
		/// from the customer's email servers and rereads them. Settings with an address and server
		/// are mapped directly. Otherwise the referenced mailbox must exist with an SMTP server;
		/// its values are copied into the settings (password encrypted) and saved, so later calls
		/// map the stored settings without loading the mailbox.
		/// </summary>
		private UserEmail GetSendUser(int customerId)
		{
			var customerSettings = _customerSettingsService.Get(customerId);
			var smtpSettings = customerSettings?.Smtp;
			var emailId = smtpSettings?.EmailId;
			if (emailId == null)
			{
				InitSmtpFromEmailServer(customerId, customerSettings);
				customerSettings = _customerSettingsService.Get(customerId) ?? customerSettings;
				smtpSettings = customerSettings?.Smtp;
				emailId = smtpSettings?.EmailId;

				if (emailId == null)
				{
					_logger.LogWarning("Not set notifications email for customer {CustomerId}", customerId);
					return null;
				}
			}

			smtpSettings ??= customerSettings.Smtp ?? new EmailSettingsSerialize();
			customerSettings.Smtp = smtpSettings;

			if (!string.IsNullOrWhiteSpace(smtpSettings.Email) && !string.IsNullOrWhiteSpace(smtpSettings.SmtpServer))
			{
				return MapUserEmail(customerId, smtpSettings);
			}

			var userEmail = _userEmailService.GetEmail(emailId.Value);
			if (userEmail == null)
			{
				_logger.LogError("Email not found please set notifications email for customer {CustomerId}", customerId);
				return null;
			}

			var emailServer = userEmail.EmailServer;
			if (string.IsNullOrWhiteSpace(emailServer?.SmtpServer))
			{
				_logger.LogError("Not found notification email server for email Id:{EmailId};email:{Email}", userEmail.Id, userEmail.Email);
				return null;
			}

			var user = _userService.GetByIds([userEmail.UserId]).FirstOrDefault();

			if (string.IsNullOrWhiteSpace(smtpSettings.Email) || string.IsNullOrWhiteSpace(smtpSettings.SmtpServer))
			{
				smtpSettings.Email = userEmail.Email;
				smtpSettings.Login = userEmail.Login;
				smtpSettings.SmtpPort = emailServer.SmtpPort;
				smtpSettings.SmtpConnectionType = emailServer.SmtpConnectionType;
				smtpSettings.SmtpLoginType = emailServer.SmtpLoginType;
				smtpSettings.SmtpServer = emailServer.SmtpServer;
				smtpSettings.Password = _csCryptoStorageService.Encrypt(userEmail.Password);
				// The name comes from the mailbox owner's contact full name.
				smtpSettings.Name = user?.Contact.GetFullName();
				_customerSettingsService.Save(customerId, customerSettings);
			}

			return MapUserEmail(customerId, smtpSettings);
		}

		/// <summary>
		/// Turns stored SMTP settings into a UserEmail. Login falls back to the address and Name to
		/// the login. UserId is the negated customer id: customer 12 gives -12 and server name
		/// "Generate-12", so positive-UserId checks treat it as no user. A password flagged as not
		/// encrypted is encrypted here.
		/// </summary>
		private UserEmail MapUserEmail(int customerId, EmailSettingsSerialize smtp)
		{
			var output = new UserEmail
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
					Name = $"Generate-{customerId}"
				}
			};

			if (smtp.IsNotPasswordEncrypted)
			{
				output.Password = _csCryptoStorageService.Encrypt(output.Password);
			}

			return output;
		}

		/// <summary>
		/// Picks the first customer email server whose integration settings carry an SMTP EmailId,
		/// then maps and saves those as the customer SMTP settings and returns true. Null settings
		/// or no such server give false.
		/// </summary>
		private bool InitSmtpFromEmailServer(int customerId, CustomerSettingDataModel settings)
		{
			if (settings == null) return false;

			var servers = _emailService.GetServers(customerId);
			foreach (var emailServer in servers)
			{
				var integrationSettings = CustomerExt.GetEmailServerIntegrationSettings(emailServer);
				var emailId = integrationSettings?.Smtp?.EmailId;
				if (emailId == null) continue;

				settings.Smtp = _customerSettingsService.MapSettingsSmtp(integrationSettings.Smtp);
				_customerSettingsService.Save(customerId, settings);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Adds Reply-To only for a non-blank address that differs from the sender ignoring case
		/// and parses as a mailbox.
		/// </summary>
		private static void AddReplyToIfNeeded(MimeMessage message, string senderEmail, string replyToEmail, string replyToName)
		{
			if (message == null || string.IsNullOrWhiteSpace(replyToEmail))
				return;
			if (string.Equals(senderEmail, replyToEmail, StringComparison.OrdinalIgnoreCase))
				return;
			if (TryCreateMailboxAddress(replyToEmail, replyToName, out var replyToAddress))
			{
				message.ReplyTo.Add(replyToAddress);
			}
		}

		/// <summary>
		/// Local values are converted to UTC. Unspecified values are only relabelled, so 09:00
		/// Unspecified stays 09:00 UTC.
		/// </summary>
		private static DateTime EnsureUtcDateTime(DateTime value)
		{
			return value.Kind switch
			{
				DateTimeKind.Utc => value,
				DateTimeKind.Local => value.ToUniversalTime(),
				_ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
			};
		}

		private static DateTime? EnsureUtcDateTime(DateTime? value)
		{
			return value == null ? null : EnsureUtcDateTime(value.Value);
		}

		/// <summary>
		/// Applies EnsureUtcDateTime to every date an event may carry: start, end, created,
		/// modified, RECURRENCE-ID, each EXDATE and RRULE UNTIL. Null events and a null list are
		/// skipped.
		/// </summary>
		private static void NormalizeCalendarDatesForUtcEmail(CalendarDav calendar)
		{
			if (calendar?.Events == null)
				return;

			foreach (var eventDav in calendar.Events)
			{
				if (eventDav == null) continue;

				eventDav.Start = EnsureUtcDateTime(eventDav.Start);
				eventDav.End = EnsureUtcDateTime(eventDav.End);
				eventDav.Created = EnsureUtcDateTime(eventDav.Created);
				eventDav.LastModified = EnsureUtcDateTime(eventDav.LastModified);
				eventDav.RecurrenceId = EnsureUtcDateTime(eventDav.RecurrenceId);
				if (eventDav.ExDate != null)
				{
					for (var index = 0; index < eventDav.ExDate.Count; index++)
					{
						eventDav.ExDate[index] = EnsureUtcDateTime(eventDav.ExDate[index]);
					}
				}

				if (eventDav.RRule?.Until != null)
				{
					eventDav.RRule.Until = EnsureUtcDateTime(eventDav.RRule.Until);
				}
			}
		}

		private static bool TryCreateMailboxAddress(string email, string displayName, out MailboxAddress mailbox)
		{
			mailbox = null;
			if (string.IsNullOrWhiteSpace(email))
				return false;

			try
			{
				mailbox = new MailboxAddress(displayName ?? string.Empty, email.Trim());
				var atIndex = mailbox.Address?.LastIndexOf('@') ?? -1;
				return atIndex > 0 && atIndex < mailbox.Address.Length - 1;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Builds the iCalendar payload with the given method. Text fields pass through the XSS
		/// sanitizer, End is start plus duration, and recurring events get RRULE, EXDATE and
		/// override VEVENTs. Attendees are the participants found in the contact repository, one
		/// lookup each; RSVP is requested only for METHOD REQUEST.
		/// </summary>
		private CalendarDav CreateCalendarObject(Contracts.Events.EventDetail eventData, Contact organizer, Method method, ISessionContext session)
		{
			var participants = eventData.Participants;
			var attendees = eventData.Attendees;

			var eventItem = new EventDav
			{
				UID = eventData.Uid,
				Location = _xssProtectionService.Sanitize(eventData.Address),
				Description = _xssProtectionService.Sanitize(eventData.Description),
				Summary = _xssProtectionService.Sanitize(eventData.Name),
				Attendees = [],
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
				Sequence = eventData.Sequence
			};
			
			var eventExceptions = new List<EventDav>();
			// RRULE needs a non-one-time type and Recurring data; types without a mapping become
			// Frequencies.None. Count, Until, Interval and the single month and day numbers are
			// copied.
			if (eventData.Type != Contracts.Events.EventRecurringType.OneTime && eventData.Recurring != null)
			{
				eventItem.RRule = new Recurrence
				{
					Frequency = eventData.Type switch
					{
						Contracts.Events.EventRecurringType.EachWeek => Frequencies.Weekly,
						Contracts.Events.EventRecurringType.EachDay => Frequencies.Daily,
						Contracts.Events.EventRecurringType.EachMonth => Frequencies.Monthly,
						Contracts.Events.EventRecurringType.EachYear => Frequencies.Yearly,
						_ => Frequencies.None
					},
					Count = eventData.Recurring.Count,
					Until = eventData.Recurring.EndDate,
					Interval = eventData.Recurring.Interval,
					ByMonth = eventData.Recurring.MonthNumber.HasValue ? [eventData.Recurring.MonthNumber.Value] : null,
					ByMonthDay = eventData.Recurring.DayNumber.HasValue ? [eventData.Recurring.DayNumber.Value] : null
				};
				if(
					eventData.Recurring.DayOfWeek != null &&
					eventData.Recurring.DayOfWeek.Value != DaysOfWeek.None)
				{
					// Days map to iCalendar BYDAY codes in Monday-to-Sunday order, and the array
					// is trimmed to the filled length. Example: Monday|Friday gives ["MO","FR"].
					var days = eventData.Recurring.DayOfWeek.Value;
					var daysOfWeek = new string[7];
					var index = 0;
					
					if(days.HasFlag(DaysOfWeek.Monday))
						daysOfWeek[index++] = "MO";
					if(days.HasFlag(DaysOfWeek.Tuesday))
						daysOfWeek[index++] = "TU";
					if(days.HasFlag(DaysOfWeek.Wednesday))
						daysOfWeek[index++] = "WE";
					if(days.HasFlag(DaysOfWeek.Thursday))
						daysOfWeek[index++] = "TH";
					if(days.HasFlag(DaysOfWeek.Friday))
						daysOfWeek[index++] = "FR";
					if(days.HasFlag(DaysOfWeek.Saturday))
						daysOfWeek[index++] = "SA";
					if(days.HasFlag(DaysOfWeek.Sunday))
						daysOfWeek[index++] = "SU";
						
					if (index > 0)
						eventItem.RRule.ByDay = daysOfWeek[..index];
				}

				// Exceptions without a StartDate are skipped. Deleted or canceled ones become
				// EXDATE entries; edited or moved ones become extra VEVENTs with the same UID and
				// a RECURRENCE-ID at the original start.
				if (eventData.Exceptions != null)
				{
					foreach (var exception in eventData.Exceptions)
					{
						if (!exception.StartDate.HasValue)
							continue;

						if (exception.Status == Contracts.Events.EventStatus.Deleted ||
						    exception.Status == Contracts.Events.EventStatus.Canceled)
						{
							eventItem.ExDate ??= [];
							eventItem.ExDate.Add(exception.StartDate.Value);
						}
						else if (exception.IsEditedOrMoved)
						{
							// The override's Sequence is used when non-zero, else the series
							// Sequence. The all-day flags follow the series.
							var exceptionEvent = new EventDav
							{
								UID = eventData.Uid,
								Location = _xssProtectionService.Sanitize(exception.Detail.Address),
								Description = _xssProtectionService.Sanitize(exception.Detail.Description),
								Start = exception.Detail.StartDate,
								End = exception.Detail.StartDate.AddSeconds(exception.Detail.DurationInSeconds),
								RecurrenceId = exception.StartDate.Value,
								IsAllDay = eventData.IsAllDay ?? false,
								StartDateWithoutTime = eventData.IsAllDay ?? false,
								EndDateWithoutTime = eventData.IsAllDay ?? false,
								Sequence = exception.Detail.Sequence != 0 ? exception.Detail.Sequence : eventData.Sequence
							};
							
							eventExceptions.Add(exceptionEvent);
						}
					}
				}
			}

			var calendarAttendees = new List<MailboxAddress>();

			foreach (var participant in participants)
			{
				// Responses map Maybe to TENTATIVE, NotVisit to DECLINED, and Organizer and
				// WillVisit to ACCEPTED; no response stays NEEDS-ACTION. Participants whose
				// contact is not found are omitted.
				var partStat = AttendeePartStat.NeedsAction;
				var attending = attendees.FirstOrDefault(x => x.ContactId == participant.EntityId);
				var contact = _contactRepository.Get(participant.EntityId, session);
				if (contact != null)
				{
					if (TryCreateMailboxAddress(contact.Email, contact.FullName, out var calendarAttendee))
						calendarAttendees.Add(calendarAttendee);

					if (attending != null)
						partStat =attending.Type switch 
						{
							Contracts.Events.AttendingType.Maybe => AttendeePartStat.Tentative,
							Contracts.Events.AttendingType.NotVisit => AttendeePartStat.Declined,
							Contracts.Events.AttendingType.Organizer => AttendeePartStat.Accepted,
							Contracts.Events.AttendingType.WillVisit => AttendeePartStat.Accepted,
							_ => partStat
						};

					eventItem.Attendees.Add(new Attendee
					{
						Email = contact.Email,
						Name = contact.FullName,
						PartStat = partStat,
						Rsvp = method == Method.Request
					});
				}
			}

			// Override VEVENTs follow the master VEVENT in the same calendar object.
			var calendarObject = new CalendarDav { Method = method, Events = [eventItem] };
			if (eventExceptions.Count > 0)
				calendarObject.Events.AddRange(eventExceptions);

			return calendarObject;
		}
		#endregion
	}
}
