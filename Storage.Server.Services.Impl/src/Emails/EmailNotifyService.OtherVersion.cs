/*
 * Builds and queues notification emails: email confirmation, password reset, one-hour event
 * reminders and calendar COUNTER proposals. Each flow takes an HTML template from message
 * settings, replaces its @-placeholders, builds a MimeMessage with the MIME builder and passes it
 * to the outbox service's EnqueueSmtpSend along with the id of the sending mailbox. For customer
 * notifications that mailbox comes from GetSendUser. It reads the customer's SMTP settings, may
 * first fill them from an email server integration or from a user mailbox, and saves them back.
 * The confirmation and reset flows also store a random hash in the confirm-request repository, and
 * that hash is later turned into a link.
 */
using System.Globalization;
using System.Net.Mail;
using System.Text;
using DevGroup.iCalendar;
using DevGroup.iCalendar.Components;
using DevGroup.iCalendar.Enums;
using Microsoft.Extensions.Logging;
using MimeKit;
using Newtonsoft.Json;

namespace Storage.Server.Services.Impl.Emails;

public sealed class EmailNotifyService : IEmailNotifyService
{
    private readonly ICustomerSettingsService _customerSettingsService;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IEmailService _emailService;
    private readonly IConfirmRequestsRepository _confirmRequestsRepository;
    private readonly ICsCryptoStorageService _csCryptoStorageService;
    private readonly IUserService _userService;
    private readonly ILogger _logger;
    private readonly IEventService _eventService;
    private readonly IContactRepository _contactRepository;
    private readonly IUserSettingsService _userSettingsService;
    private readonly IUserEventNotificationsRepository _userEventNotificationsRepository;
    private readonly IUserEventNotificationsService _userEventNotificationsService;
    private readonly IMimeMessageBuilder _mimeMessageBuilder;
    private readonly IEmailMessageOutboxService _emailMessageOutboxService;
    private readonly IUserEmailService _userEmailService;

    public EmailNotifyService(ICustomerSettingsService customerSettingsService,
        IMessageSettingsService messageSettingsService,
        ILoggerFactory loggerFactory,
        IEmailService emailService,
        IConfirmRequestsRepository confirmRequestsRepository,
        ICsCryptoStorageService csCryptoStorageService,
        IUserService userService,
        IEventService eventService,
        IContactRepository contactRepository,
        IUserSettingsService userSettingsService,
        IUserEventNotificationsRepository userEventNotificationsRepository,
        IUserEventNotificationsService userEventNotificationsService,
        IEmailMessageOutboxService emailMessageOutboxService,
        IUserEmailService userEmailService,
        IMimeMessageBuilder mimeMessageBuilder)
    {
        _customerSettingsService = customerSettingsService;
        _messageSettingsService = messageSettingsService;
        _logger = loggerFactory.CreateLogger<EmailNotifyService>();
        _emailService = emailService;
        _confirmRequestsRepository = confirmRequestsRepository;
        _csCryptoStorageService = csCryptoStorageService;
        _userService = userService;
        _eventService = eventService;
        _contactRepository = contactRepository;
        _userSettingsService = userSettingsService;
        _userEventNotificationsRepository = userEventNotificationsRepository;
        _userEventNotificationsService = userEventNotificationsService;
        _emailMessageOutboxService = emailMessageOutboxService;
        _userEmailService = userEmailService;
        _mimeMessageBuilder = mimeMessageBuilder;
    }

    /// <inheritdoc />
    public bool SendEmailConfirmation(User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var culture = string.IsNullOrWhiteSpace(user.Culture) ? CultureConst.Default : user.Culture;
        var userId = user.Id;
        var subject = _messageSettingsService.GetByKey("EmailConfirm.Html|Subject", culture);

        if (string.IsNullOrWhiteSpace(subject))
        {
            subject = _messageSettingsService.GetByKey("EmailConfirm.Html|Subject", string.Empty);
        }

        if (string.IsNullOrWhiteSpace(subject))
        {
            throw new ApiException(ApiStatusCode.BadRequest, 55006, "NotExistsEmailConfirmTemplate");
        }

        try
        {
            // The user id and a fresh Guid make each hash unique. The same value is both the link
            // suffix and the stored HashKey.
            var hashChange = StringHelper.GetSha1Hash($"{userId}|{Guid.NewGuid()}");

            // Earlier "Email" requests for the user are removed before the email check, so a user
            // without an address is also left with no pending request.
            _confirmRequestsRepository.Clear(new ConfirmRequestClear
            {
                NameKey = "Email",
                UserId = userId
            });

            if (string.IsNullOrEmpty(user.Email))
            {
                _logger.LogWarning("User {UserId} don't have email", userId);
                return false;
            }

            var sendUser = GetSendUser(user.CustomerId);

            if (sendUser is null)
            {
                return false;
            }

            // The link is the admin URL, or its default, followed by "/confirm-email/" and the
            // hash.
            var confirmLink = _messageSettingsService.GetDefault(MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault) + "/confirm-email/" + hashChange;
            var html = _messageSettingsService.GetByKey("EmailConfirm.Html|BodyHtml", culture);

            if (string.IsNullOrWhiteSpace(html))
            {
                html = _messageSettingsService.GetByKey("EmailConfirm.Html|BodyHtml", string.Empty);
            }

            html = new StringBuilder(html)
                   .Replace("@confirmUrl", confirmLink)
                   .Replace("@eventimage", EmailTemplatesHelper.EmailLogo(_messageSettingsService))
                   .ToString();

            var messageText = "Confirm email:" + confirmLink;
            var mimeMessage = _mimeMessageBuilder.Create(subject, messageText, html, new MailboxAddress(sendUser.Name, sendUser.Email), new List<MailboxAddress> { new MailboxAddress(user.Name, user.Email) });

            // It is sent from the customer's notification mailbox as a TmpEmail. If the outbox has
            // sending by the sending service turned off, nothing is queued, yet the request below
            // is still recorded and true is returned.
            _emailMessageOutboxService.EnqueueSmtpSend(mimeMessage, new EnqueueSmtpSendRequest { EmailId = sendUser.Id, CustomerId = user.CustomerId, Type = EmailMessageSendType.TmpEmail });

            _confirmRequestsRepository.Add(new ConfirmRequestsAdd
            {
                UserId = userId,
                NameKey = "Email",
                HashKey = hashChange,
                Value = user.Email
            });

            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Don't send email for {UserEmail}, {ExMessage}", user.Email, e.Message);
        }

        return false;
    }

    /// <inheritdoc />
    public bool ReSendEmailConfirmation(long userId)
    {
        var user = _userService.GetByIds(new() { userId }).FirstOrDefault();
        return user is not null && SendEmailConfirmation(user);
    }

    /// <inheritdoc />
    public string ResetPasswordByUser(User user, string additionalEmail)
    {
        var userId = user.Id;
        var email = user.Email;

        if (!string.IsNullOrWhiteSpace(additionalEmail))
        {
            var oldAdditionalEmail = string.Empty;

            if (!string.IsNullOrWhiteSpace(user.Contact.Json))
            {
                oldAdditionalEmail = JsonConvert.DeserializeObject<Contracts.Chat.V2.Contacts.ContactAdditional>(user.Contact.Json)!.AdditionalEmail;
            }

            if (!string.Equals(oldAdditionalEmail, additionalEmail, StringComparison.Ordinal))
            {
                return string.Empty;
            }

            email = additionalEmail;
        }

        // The hash mixes the user id, the target address and a fresh Guid.
        var hashChange = StringHelper.GetSha1Hash($"{user.Id}|{email}|{Guid.NewGuid()}");
        // Any pending reset request for the user is removed before the new one is stored.
        _confirmRequestsRepository.GetAndDelete("ResetPaswordByUser", userId);
        var link = GetResetPasswordByUserLink(hashChange);
        var sendUser = GetSendUser(user.CustomerId);

        // Missing sender settings or a missing address only log. The request is still stored and
        // the link is still returned.
        if (sendUser is not null && !string.IsNullOrEmpty(email))
        {
            try
            {
                var subject = _messageSettingsService.GetByKey("ResetPassword.Html|Subject", user.Culture);
                // The body defaults to empty, and an empty body means no mail is queued while the
                // request is still stored below.
                var body = _messageSettingsService.GetDefault("ResetPassword.Html|BodyHtml", string.Empty, user.Culture);

                if (!string.IsNullOrEmpty(body))
                {
                    var html = new StringBuilder(body)
                               .Replace("@passwordUrl", link)
                               .Replace("@eventimage", EmailTemplatesHelper.EmailLogo(_messageSettingsService))
                               .ToString();

                    // This mail has no plain-text part, and both mailbox addresses are given
                    // without display names.
                    var mimeMessage = _mimeMessageBuilder.Create(subject, null, html, new MailboxAddress(null, sendUser.Email), new List<MailboxAddress> { new MailboxAddress(null, email) });
                    _emailMessageOutboxService.EnqueueSmtpSend(mimeMessage, new EnqueueSmtpSendRequest { EmailId = sendUser.Id, CustomerId = user.CustomerId, Type = EmailMessageSendType.TmpEmail });
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Can not sent notification customerId:{UserCustomerId}, Message:{EMessage}", user.CustomerId, e.Message);
            }
        }
        else
        {
            _logger.LogWarning("Don't configuration send email settings for {UserCustomerId}", user.CustomerId);
        }

        // Stored for one day from now (UTC) under the "ResetPaswordByUser" key, with the spelling
        // the lookups here also use.
        _confirmRequestsRepository.Add(new ConfirmRequestsAdd
        {
            UserId = userId,
            NameKey = "ResetPaswordByUser",
            HashKey = hashChange,
            Value = string.Empty,
            Expired = DateTime.UtcNow.AddDays(1)
        });

        return link;
    }

    /// <inheritdoc />
    public string GetResetPasswordByUserLink(User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var confirm = _confirmRequestsRepository.GetByKey("ResetPaswordByUser", user.Id);

        if (confirm is null)
        {
            return string.Empty;
        }

        return GetResetPasswordByUserLink(confirm.Value);
    }

    private string GetResetPasswordByUserLink(string hashChange)
    {
        // The link is the admin URL, or its default, followed by "/password-reset/" and the given
        // value.
        return _messageSettingsService.GetDefault(MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault) + "/password-reset/" + hashChange;
    }

    /// <inheritdoc />
    public UserEmail? GetSendUser(int customerId)
    {
        var settings = _customerSettingsService.Get(customerId);
        var smtpSettings = settings?.Smtp;
        var emailId = smtpSettings?.EmailId;

        if (emailId is null)
        {
            InitSmtpFromEmailServer(customerId, settings);
            settings = _customerSettingsService.Get(customerId) ?? settings;
            smtpSettings = settings?.Smtp;
            emailId = smtpSettings?.EmailId;
        }

        if (emailId is null)
        {
            _logger.LogWarning("Not set notifications email for customer {CustomerId}", customerId);

            return null;
        }

        settings ??= new CustomerSettingDataModel();

        smtpSettings ??= settings.Smtp ?? new EmailSettingsSerialize();
        settings.Smtp = smtpSettings;

        if (!string.IsNullOrWhiteSpace(smtpSettings.Email) && !string.IsNullOrWhiteSpace(smtpSettings.SmtpServer))
        {
            return MapUserEmail(customerId, smtpSettings);
        }

        var userEmail = _userEmailService.GetEmail(emailId.Value);

        if (userEmail is null)
        {
            _logger.LogError("Email not found please set set notifications email for customer {CustomerId}", customerId);

            return null;
        }

        if (string.IsNullOrWhiteSpace(userEmail.EmailServer?.SmtpServer))
        {
            _logger.LogError("Not found notification email server for email  Id:{AdminEmailId} email:{AdminEmailEmail}", userEmail.Id, userEmail.Email);

            return null;
        }

        var account = _userService.GetByIds(new List<long> { userEmail.UserId })
                                  .FirstOrDefault();

        // After the save, a later call finds Email and SmtpServer set and returns from the earlier
        // check without loading the mailbox.
        if (string.IsNullOrWhiteSpace(smtpSettings.Email) || string.IsNullOrWhiteSpace(smtpSettings.SmtpServer))
        {
            smtpSettings.Email = userEmail.Email;
            smtpSettings.Login = userEmail.Login;
            smtpSettings.SmtpPort = userEmail.EmailServer.SmtpPort;
            smtpSettings.SmtpConnectionType = userEmail.EmailServer.SmtpConnectionType;
            smtpSettings.SmtpLoginType = userEmail.EmailServer.SmtpLoginType;
            smtpSettings.SmtpServer = userEmail.EmailServer.SmtpServer;
            // The password is stored encrypted. MapUserEmail encrypts again only when the settings
            // flag IsNotPasswordEncrypted.
            smtpSettings.Password = _csCryptoStorageService.Encrypt(userEmail.Password);
            smtpSettings.Name = account?.Contact.GetFullName();

            _customerSettingsService.Save(customerId, settings);
        }

        return MapUserEmail(customerId, smtpSettings);
    }

    /// <summary>
    /// Builds a sender that belongs to no real user: UserId is the negated customer id, so customer
    /// 15 gives -15 and a server named "Generate-15". Login falls back to Email, and Name falls
    /// back to Login.
    /// </summary>
    private UserEmail MapUserEmail(int customerId, EmailSettingsSerialize smtp)
    {
        var userEmail = new UserEmail
        {
            Email = smtp.Email,
            Login = smtp.Login ?? smtp.Email,
            UserId = -customerId,
            Password = smtp.Password,
            Name = smtp.Name ?? smtp.Login,
            EmailServer = new()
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
            userEmail.Password = _csCryptoStorageService.Encrypt(userEmail.Password);
        }

        return userEmail;
    }

    /// <summary>
    /// The first server whose integration settings carry an SMTP EmailId wins: its mapped SMTP
    /// settings replace settings.Smtp and are saved. Null settings return false without looking at
    /// any server.
    /// </summary>
    private bool InitSmtpFromEmailServer(int customerId, CustomerSettingDataModel? settings)
    {
        if (settings is not null)
        {
            foreach (var emailServer in _emailService.GetServers(customerId))
            {
                var emailServerIntegrationSettings = emailServer.GetEmailServerIntegrationSettings();

                if (emailServerIntegrationSettings?.Smtp?.EmailId.HasValue == true)
                {
                    settings.Smtp = _customerSettingsService.MapSettingsSmtp(emailServerIntegrationSettings.Smtp);
                    _customerSettingsService.Save(customerId, settings);

                    return true;
                }
            }
        }

        return false;
    }

    /// <inheritdoc />
    public EventNotificationStatus SendEventNotification(EventNotification notification, User? user)
    {
        ArgumentNullException.ThrowIfNull(notification);

        switch (notification.EntityType)
        {
            case EntityTypes.Event:
            case EntityTypes.EventProposal:
            {
                return EventNotificationStatus.Ignored;
            }
            case EntityTypes.Blog:
            {
                return EventNotificationStatus.Ignored;
            }
            case EntityTypes.UserEvent:
            {
                SendUserEventNotification(notification, user);
                return EventNotificationStatus.Ignored;
            }
            case EntityTypes.Feedback:
            case EntityTypes.FeedbackTheme:
            case EntityTypes.SupportContact:
            {
                return EventNotificationStatus.Ignored;
            }
            default:
            {
                return EventNotificationStatus.Ignored;
            }
        }
    }

    /// <summary>
    /// Throws ApiException when the notification record, the user, the event or the customer's
    /// sender is missing. A null user is replaced by the notification's owner.
    /// </summary>
    private void SendUserEventNotification(EventNotification eventNotification, User? user)
    {
        var userEventNotification = _userEventNotificationsRepository.Get(eventNotification.EntityId);

        if (userEventNotification is null)
        {
            throw new ApiException(ApiStatusCode.InternalError, $"Cannot find user event notification with entityId: {eventNotification.EntityId}");
        }

        if (user is null)
        {
            user = _userService.GetByIds(new List<long> { userEventNotification.OwnerId }).FirstOrDefault();

            if (user is null)
            {
                throw new ApiException(ApiStatusCode.InternalError, "User is null");
            }
        }

        var notification = _userEventNotificationsRepository.Get(eventNotification.EntityId);

        var userEvents = _eventService
                         .GetEvents(new EventDataRequest
                         {
                             EventIds = new List<long>
                             {
                                 notification.EventId
                             },
                             User = user
                         });

        var culture = string.IsNullOrWhiteSpace(user.Culture) ? CultureConst.Default : user.Culture;
        var userCultureInfo = culture.TryGetUserCultureInfo();
        var subject = _messageSettingsService.GetByKey("Email.OneHour|Subject", culture);
        var message = _messageSettingsService.GetByKey("Email.OneHour|BodyHtml", culture);
        var userEvent = userEvents.FirstOrDefault();

        if (userEvent is null)
        {
            throw new ApiException(ApiStatusCode.InternalError, "Event is null");
        }

        // The user's time zone offset is used only for timed events. All-day events print the bare
        // start date as "dd MMMM yyyy". For example, a 09:00 UTC start with an offset of 180
        // minutes is shown as 12:00.
        var timeZone = _userSettingsService.GetTimeZone(user);
        var stringBuilder = new StringBuilder(message);
        stringBuilder.Replace("@eventname", EncodeHtml(userEvent.Name));
        string date;

        if (userEvent.IsAllDay == true)
        {
            date = userEvent.StartDate?.ToString("dd MMMM yyyy", userCultureInfo);
        }
        else if (userEvent.StartDate is not null)
        {
            date = userEvent.StartDate.Value.AddMinutes(timeZone.UtcOffsetMinutes).ToString(userCultureInfo);
        }
        else
        {
            date = userEvent.StartDate?.ToString(userCultureInfo);
        }

        var eventName = string.Empty;

        // Only "en" and "ru" get a fallback title, so other cultures leave an untitled event's
        // name empty.
        if (string.IsNullOrWhiteSpace(userEvent.Name))
        {
            switch (culture)
            {
                case "en":
                {
                    eventName = "(No title)";
                    break;
                }
                case "ru":
                {
                    eventName = "(Нет заголовка)";
                    break;
                }
            }
        }
        else
        {
            eventName = userEvent.Name;
        }

        if (!string.IsNullOrEmpty(subject))
        {
            // The subject template takes the event name as {0} and the formatted date as {1}.
            subject = string.Format(CultureInfo.InvariantCulture, subject, eventName, date);
        }

        stringBuilder.Replace("@eventdate", EncodeHtml(date));
        stringBuilder.Replace("@eventdescription", userEvent.Description);
        stringBuilder.Replace("@eventplace", EncodeHtml(userEvent.Address));
        var owner = _userService.Get(userEvent.OwnerId);
        stringBuilder.Replace("@owneremail", EncodeHtml(owner.Email));

        var participantsEmails = string.Empty;

        // Each participant's encoded email is followed by <br>, and no participants leaves the
        // placeholder empty.
        if (userEvent.Participants != null &&
            userEvent.Participants.FastAny())
        {
            var emailsBuilder = new StringBuilder();

            foreach (var participant in userEvent.Participants)
            {
                emailsBuilder.Append($"{EncodeHtml(participant.Email)}<br>");
            }

            participantsEmails = emailsBuilder.ToString();
        }

        stringBuilder.Replace("@participantsemails", participantsEmails);
        stringBuilder.Replace("@eventimage", EmailTemplatesHelper.EmailLogo(_messageSettingsService));
        message = stringBuilder.ToString();

        var sendUser = GetSendUser(user.CustomerId);

        if (sendUser is null)
        {
            throw new ApiException(ApiStatusCode.InternalError, $"Notification email is not set for customer {user.CustomerId}");
        }

        // The status is set to Sent or Error from the UpdateRecurring result and saved before the
        // mail is queued.
        notification.Status = _userEventNotificationsService.UpdateRecurring(userEvents, notification)
            ? UserEventNotificationStatus.Sent
            : UserEventNotificationStatus.Error;

        _userEventNotificationsRepository.Update(notification);

        // Both the From and the To address are the user's own address.
        var mimeMessage = _mimeMessageBuilder.Create(subject, null, message, new MailboxAddress(user.Name, user.Email), new List<MailboxAddress> { new MailboxAddress(string.Empty, user.Email) });
        _emailMessageOutboxService.EnqueueSmtpSend(mimeMessage, new EnqueueSmtpSendRequest { EmailId = sendUser.Id, CustomerId = user.CustomerId, Type = EmailMessageSendType.TmpEmail });
    }

    /// <summary>
    /// Builds an iCalendar COUNTER reply for the original event UID. It carries the proposed start
    /// and end, TENTATIVE status, the proposer as the only attendee, and the comment only when
    /// there is one. The mail goes from the proposer to the organizer contact. It is queued as a
    /// UserEmail through the first mailbox registered under the proposer's address, and BadRequest
    /// is thrown if there is none.
    /// </summary>
    public void SendCalendarEventCounter(EventDetail eventDetail, Contact proposer, CounterInvitationRequest request, Storage.Server.Dal.ISessionContext dbContext)
    {
        ArgumentNullException.ThrowIfNull(proposer);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(eventDetail);

        var attendees = new List<Attendee>
        {
            new Attendee { Email = proposer.Email }
        };

        var eventDav = new EventDav
        {
            UID = eventDetail.Uid,
            Start = request.ProposedStartDate,
            End = request.ProposedEndDate,
            Status = Statuses.TENTATIVE,
            Attendees = attendees
        };

        if (!string.IsNullOrEmpty(request.Comment))
        {
            eventDav.Comments = new() { request.Comment };
        }

        var calendarMsg = new CalendarDav
        {
            Method = Method.COUNTER,
            Events = new() { eventDav }
        };

        var owner = _contactRepository.Get(eventDetail.OrganizerId.Value, dbContext);
        var ownerUser = _userService.Get(eventDetail.OwnerId);

        var html = CreateCounterProposalHtml(eventDetail, request, ownerUser, proposer.FullName);

        // The subject is fixed text rather than a template. The calendar object is handed to the
        // builder with the HTML body.
        var mimeMessage = _mimeMessageBuilder.Create(
            "Предложение нового времени",
            "",
            html,
            new MailboxAddress(proposer.FullName, proposer.Email),
            new MailboxAddress(owner.FullName, owner.Email),
            calendarMsg);

        var sendUser = _userEmailService.GetUserEmails(proposer.Email).FirstOrDefault();

        if (sendUser == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Email not found " + proposer.Email);
        }

        _emailMessageOutboxService.EnqueueSmtpSend(
            mimeMessage,
            new EnqueueSmtpSendRequest
            {
                EmailId = sendUser.Id,
                Type = EmailMessageSendType.UserEmail
            });
    }

    private string CreateCounterProposalHtml(EventDetail eventData, Storage.Server.Services.Events.Entities.CounterInvitationRequest request, User user, string proposerFullName)
    {
        const string templateKey = "Email.EventProposalDate|BodyHtml";
        var culture = !string.IsNullOrWhiteSpace(user.Culture) ? user.Culture : CultureConst.Default;
        var cultureInfo = culture.TryGetUserCultureInfo();
        var timeZone = _userSettingsService.GetTimeZone(user);
        var isAllDay = eventData.IsAllDay == true;
        var currentEnd = Storage.Server.Services.Impl.Events.EventTools.GetEventEndDateUtc(eventData.StartDate, eventData.DurationInSeconds, isAllDay);
        var eventDate = EmailTools.FormatEmailDateRange(eventData.StartDate, currentEnd, isAllDay, cultureInfo, timeZone);
        var requestedDate = EmailTools.FormatEmailDateRange(request.ProposedStartDate, request.ProposedEndDate, false, cultureInfo, timeZone);

        var emailTemplate = _messageSettingsService.GetByKey(templateKey, culture)
                            ?? _messageSettingsService.GetByKey(templateKey)
                            ?? string.Empty;

        return emailTemplate
               .Replace("@ownername", EncodeHtml(proposerFullName))
               .Replace("@eventname", EncodeHtml(eventData.Name))
               .Replace("@eventdate", Storage.Server.Services.Impl.Events.CalendarEventNotificationDispatcher.EncodeEmailHtmlValue(eventDate))
               .Replace("@eventproposeddate", Storage.Server.Services.Impl.Events.CalendarEventNotificationDispatcher.EncodeEmailHtmlValue(requestedDate))
               .Replace("@comment", EncodeHtml(request.Comment));
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so placeholders are never filled with null.
    /// </summary>
    private static string EncodeHtml(string? value)
    {
        return Storage.Server.Services.Impl.Events.CalendarEventNotificationDispatcher.EncodeEmailHtmlValue(value ?? string.Empty);
    }
}
