/*
 * Builds and queues notification emails: email confirmation links, password-reset links,
 * credentials for imported users, event reminders and calendar counter-proposals. Each path loads
 * a culture-specific template from _messageSettingsService, fills its @-placeholders, picks an
 * SMTP sender and hands a MimeKit message to the outbox service. GetSendUser resolves a customer's
 * sender from the customer SMTP settings. When those are incomplete it falls back to email-server
 * integration settings or a stored notification mailbox, and writes what it finds back into the
 * customer settings. Reminders run inside a database transaction that re-checks the event, task
 * and reminder rows under locks, writes the outbox row and the task status together, and publishes
 * only after the commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using DevGroup.iCalendar;
using DevGroup.iCalendar.Components;
using DevGroup.iCalendar.Enums;
using global::Storage.Server.Common;
using global::Storage.Server.Common.Consts;
using global::Storage.Server.Common.Exceptions;
using global::Storage.Server.Common.Extensions;
using global::Storage.Server.Contracts;
using global::Storage.Server.Contracts.Chat.Entities;
using global::Storage.Server.Contracts.Chat.Repositories;
using global::Storage.Server.Contracts.Chat.V2;
using global::Storage.Server.Contracts.Chat.V2.Contacts;
using global::Storage.Server.Contracts.Emails;
using global::Storage.Server.Contracts.Entities;
using global::Storage.Server.Contracts.Entities.Calendar;
using global::Storage.Server.Contracts.Events;
using global::Storage.Server.Contracts.Helpers;
using global::Storage.Server.Contracts.Models;
using global::Storage.Server.Contracts.Notifications;
using global::Storage.Server.Dal;
using global::Storage.Server.Dal.Contacts;
using global::Storage.Server.Dal.Emails.Entities;
using global::Storage.Server.Dal.Events;
using global::Storage.Server.Dal.Events.Entities;
using global::Storage.Server.Dal.Notifications;
using global::Storage.Server.Services.Auth;
using global::Storage.Server.Services.Customers;
using global::Storage.Server.Services.Emails;
using global::Storage.Server.Services.Emails.Entities;
using global::Storage.Server.Services.Events;
using global::Storage.Server.Services.Events.Entities;
using global::Storage.Server.Services.Impl.Customers;
using global::Storage.Server.Services.Impl.Events;
using global::Storage.Server.Services.Impl.Helpers;
using global::Storage.Server.Services.Impl.Notifications;
using global::Storage.Server.Services.Notifications;
using global::Storage.Server.Services.Settings;
using global::Storage.Server.Services.Settings.Entities;
using global::Storage.Server.Services.Settings.Entities.CustomerSetting;
using global::Storage.Server.Services.UserActions;
using global::Storage.Server.Services.Users;
using MimeKit;
using Newtonsoft.Json;

using Microsoft.Extensions.Logging;

namespace Storage.Server.Services.Impl.Emails
{
    /// <summary>
    /// All fields are readonly injected dependencies, so any state kept between calls lives in the
    /// settings, confirm-request, notification and outbox stores behind them.
    /// </summary>
    public sealed class EmailNotifyService : IEmailNotifyService
    {
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly ICustomersService _customersService;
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
        private readonly IXssProtectionService _xssProtectionService;
        private readonly ITransactionalSessionProvider _transactionalSessionProvider;
        private readonly IEventNotificationRepository _eventNotificationRepository;
        private readonly IEventRepository _eventRepository;

        /// <summary>
        /// LoadReminderEvents starts its recurring-event queries this many days before NotifyAt;
        /// for example, a NotifyAt on the 10th gives a query start on the 8th.
        /// </summary>
        private const int ReminderLookbehindDays = 2;

        public EmailNotifyService(
            ICustomerSettingsService customerSettingsService,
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
            IMimeMessageBuilder mimeMessageBuilder,
            IXssProtectionService xssProtectionService,
            ICustomersService customersService,
            ITransactionalSessionProvider transactionalSessionProvider,
            IEventNotificationRepository eventNotificationRepository,
            IEventRepository eventRepository)
        {
            _customerSettingsService = customerSettingsService;
            _messageSettingsService = messageSettingsService;
            // The logger is created with EmailNotifyService as its category.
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
            _xssProtectionService = xssProtectionService;
            _customersService = customersService;
            _transactionalSessionProvider = transactionalSessionProvider;
            _eventNotificationRepository = eventNotificationRepository;
            _eventRepository = eventRepository;
        }

        /// <summary>
        /// Picks the culture used to look up templates. The user's own culture goes through the
        /// ResolveCulture extension, with the customer's culture as the fallback. The customer
        /// lookup is wrapped in a delegate, so it runs only if ResolveCulture invokes it, and a
        /// missing customer yields null to that resolver. A null user gets CultureConst.Default.
        /// </summary>
        private string ResolveUserCulture(User user)
        {
            if (user != null)
            {
                return user.Culture.ResolveCulture(
                    () => _customersService?.GetById(user.CustomerId)?.Culture);
            }

            return CultureConst.Default;
        }

        public bool SendEmailConfirmation(User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            string culture = ResolveUserCulture(user);

            var userId = user.Id;

            // The subject is looked up for the resolved culture first and then under the empty
            // culture. If both are blank, ApiException 55006 is thrown outside the try block, so
            // it reaches the caller instead of being turned into false.
            var subject = _messageSettingsService.GetByKey("EmailConfirm.Html|Subject", culture);

            if (string.IsNullOrWhiteSpace(subject))
            {
                subject = _messageSettingsService.GetByKey("EmailConfirm.Html|Subject", string.Empty);
            }

            if (string.IsNullOrWhiteSpace(subject))
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    55006,
                    "NotExistsEmailConfirmTemplate");
            }

            try
            {
                // The token is the SHA-1 of the user id and a fresh GUID, so every call produces a
                // new token, even for the same user.
                var hashChange = StringHelper.GetSha1Hash($"{userId}|{Guid.NewGuid()}");

                // Earlier email-confirmation requests are cleared before the email check. A user
                // without an email therefore still loses any outstanding confirmation link, and
                // the method returns false.
                _confirmRequestsRepository.Clear(new ConfirmRequestClear
                {
                    NameKey = "Email",
                    UserId = userId,
                });

                if (string.IsNullOrEmpty(user.Email))
                {
                    _logger.LogWarning("User {UserId} don't have email", userId);

                    return false;
                }

                // A null sender means no notification mailbox could be resolved; GetSendUser has
                // already logged why, so this only returns false.
                var sendUser = GetSendUser(user.CustomerId);

                if (sendUser == null)
                {
                    return false;
                }

                // The link is the configured admin URL (or its default) followed by
                // /confirm-email/ and the token.
                var confirmUrl = $"{_messageSettingsService.GetDefault(MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault)}/confirm-email/{hashChange}";

                var message = _messageSettingsService.GetByKey("EmailConfirm.Html|BodyHtml", culture);

                if (string.IsNullOrWhiteSpace(message))
                {
                    message = _messageSettingsService.GetByKey("EmailConfirm.Html|BodyHtml", string.Empty);
                }

                // The @confirmUrl and @eventimage placeholders in the HTML template receive the
                // link and the logo markup.
                message = new StringBuilder(message)
                    .Replace("@confirmUrl", confirmUrl)
                    .Replace("@eventimage", EmailTemplatesHelper.EmailLogo(_messageSettingsService))
                    .ToString();

                // Plain-text alternative body carrying the same link.
                var body = $"Confirm email:{confirmUrl}";

                var mimeMessage = _mimeMessageBuilder.Create(subject, body, message, new MailboxAddress(sendUser.Name, sendUser.Email),
                    new List<MailboxAddress> { new MailboxAddress(user.Name, user.Email) });
                // The outbox request names the sender mailbox by id and marks the message as
                // EmailNotify for the user's customer.
                _emailMessageOutboxService.EnqueueSmtpSend(mimeMessage, new EnqueueSmtpSendRequest
                {
                    EmailId = sendUser.Id,
                    CustomerId = user.CustomerId,
                    Type = EmailMessageSendType.EmailNotify
                });

                // The new request is stored only after the enqueue call returns. If any step in
                // the try block throws, the catch logs the error and returns false, and no new
                // request is saved, although the older ones were already cleared.
                _confirmRequestsRepository.Add(new ConfirmRequestsAdd
                {
                    UserId = userId,
                    NameKey = "Email",
                    HashKey = hashChange,
                    Value = user.Email,
                });

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Don't send email for {UserEmail}, {ExMessage}", user.Email, ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Loads the user by id and returns false when none exists; otherwise it behaves exactly
        /// like SendEmailConfirmation, including that method's exception for a missing subject
        /// template.
        /// </summary>
        public bool ReSendEmailConfirmation(long userId)
        {
            var user = _userService
                .GetByIds(new List<long> { userId })
                .FirstOrDefault();

            if (user == null)
            {
                return false;
            }

            return SendEmailConfirmation(user);
        }

        /// <summary>
        /// Returns the reset link, or an empty string when additionalEmail is given but does not
        /// match the address stored for the user.
        /// </summary>
        public string ResetPasswordByUser(User user, string additionalEmail)
        {
            var userId = user.Id;
            var userEmail = user.Email;

            if (!string.IsNullOrWhiteSpace(additionalEmail))
            {
                var normalAdditionalEmail = string.Empty;

                if (!string.IsNullOrWhiteSpace(user.Contact.Json))
                {
                    var contactAdditional = JsonConvert.DeserializeObject<ContactAdditional>(user.Contact.Json);

                    normalAdditionalEmail = contactAdditional.AdditionalEmail;
                }

                if (!string.Equals(normalAdditionalEmail, additionalEmail, StringComparison.Ordinal))
                {
                    return string.Empty;
                }

                userEmail = additionalEmail;
            }

            // The target address is part of the hashed input, together with the user id and a
            // fresh GUID.
            var hashChange = StringHelper.GetSha1Hash($"{user.Id}|{userEmail}|{Guid.NewGuid()}");
            // Removes any earlier reset request for this user, so only the request added below
            // remains.
            _confirmRequestsRepository.GetAndDelete("ResetPaswordByUser", userId);
            string link = GetResetPasswordByUserLink(hashChange);
            var sendUser = GetSendUser(user.CustomerId);

            // Sending problems are only logged; the method goes on to store the request and return
            // the link either way.
            if (sendUser != null && !string.IsNullOrEmpty(userEmail))
            {
                try
                {
                    // The subject and body are looked up with user.Culture as it stands, not
                    // through ResolveUserCulture. An empty body template means nothing is
                    // enqueued.
                    var subject = _messageSettingsService.GetByKey("ResetPassword.Html|Subject", user.Culture);

                    var message = _messageSettingsService.GetDefault("ResetPassword.Html|BodyHtml", string.Empty, user.Culture);

                    if (!string.IsNullOrEmpty(message))
                    {
                        message = new StringBuilder(message)
                            .Replace("@passwordUrl", link)
                            .Replace("@eventimage", EmailTemplatesHelper.EmailLogo(_messageSettingsService))
                            .ToString();

                        var mimeMessage = _mimeMessageBuilder.Create(subject, null, message, new MailboxAddress(null, sendUser.Email),
                            new List<MailboxAddress> { new MailboxAddress(null, userEmail) });
                        _emailMessageOutboxService.EnqueueSmtpSend(mimeMessage, new EnqueueSmtpSendRequest
                        {
                            EmailId = sendUser.Id,
                            CustomerId = user.CustomerId,
                            Type = EmailMessageSendType.EmailNotify
                        });
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Can not sent notification customerId:{UserCustomerId}, Message:{EMessage}",
                        user.CustomerId, ex.Message);
                }
            }
            else
            {
                _logger.LogWarning("Don't configuration send email settings for {UserCustomerId}", user.CustomerId);
            }

            // The request is stored whatever happened with sending and expires one day after now
            // (UTC). The caller receives the link, so it remains usable even if no email went out.
            _confirmRequestsRepository.Add(new ConfirmRequestsAdd
            {
                UserId = userId,
                NameKey = "ResetPaswordByUser",
                HashKey = hashChange,
                Value = string.Empty,
                Expired = DateTime.UtcNow.AddDays(1),
            });

            return link;
        }

        /// <summary>
        /// All checks run before anything is built or queued, and each failure throws an
        /// ApiException with BadRequest, so a failed call leaves the outbox untouched.
        /// </summary>
        public void SendImportedUserCredentials(User user, string login, string generatedPassword, string portalName)
        {
            ArgumentNullException.ThrowIfNull(user);

            if (string.IsNullOrWhiteSpace(user.Email))
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    "IMPORTED_USER_EMAIL_REQUIRED");
            }

            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(generatedPassword))
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    "IMPORTED_USER_CREDENTIALS_INVALID");
            }

            if (string.IsNullOrWhiteSpace(portalName))
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    "IMPORTED_USER_PORTAL_NAME_REQUIRED");
            }

            string culture = ResolveUserCulture(user);
            // Each of the three templates must exist for the user's culture or for the empty
            // culture; otherwise GetRequiredTemplate throws.
            string subjectTemplate = GetRequiredTemplate(
                "ImportedUserCredentials.Html|Subject", culture);
            string bodyTextTemplate = GetRequiredTemplate(
                "ImportedUserCredentials.Html|BodyText", culture);
            string bodyHtmlTemplate = GetRequiredTemplate(
                "ImportedUserCredentials.Html|BodyHtml", culture);
            // The login URL is the admin URL setting or its default; the check below throws if the
            // result is blank.
            string loginUrl = _messageSettingsService.GetDefault(
                MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault);
            if (string.IsNullOrWhiteSpace(loginUrl))
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    "IMPORTED_USER_LOGIN_URL_NOT_CONFIGURED");
            }

            var sendUser = GetSendUser(user.CustomerId);
            // A sender without an address is treated like a missing sender and throws instead of
            // returning.
            if (sendUser == null || string.IsNullOrWhiteSpace(sendUser.Email))
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    "IMPORTED_USER_EMAIL_SENDER_NOT_CONFIGURED");
            }

            // When the user has no name, the login serves as both the greeting name and the
            // recipient display name.
            string userName = string.IsNullOrWhiteSpace(user.Name) ? login : user.Name;
            // CR and LF become spaces only for the subject, so the header stays on one line; for
            // example, "Main\r\nPortal" becomes "Main  Portal". The bodies receive the unchanged
            // portal name.
            string safePortalName = portalName.Replace("\r", " ").Replace("\n", " ");
            string subject = subjectTemplate.Replace("@portalName", safePortalName);
            string body = ReplaceImportedUserCredentials(
                bodyTextTemplate, userName, portalName, login, generatedPassword, loginUrl,
                htmlEncode: false);
            // The HTML body gets HTML-encoded values. @eventimage is replaced afterwards with the
            // logo markup, encoded as well, and a null logo becomes an empty string.
            string htmlBody = ReplaceImportedUserCredentials(
                    bodyHtmlTemplate, userName, portalName, login, generatedPassword, loginUrl,
                    htmlEncode: true)
                .Replace(
                    "@eventimage",
                    WebUtility.HtmlEncode(EmailTemplatesHelper.EmailLogo(_messageSettingsService) ?? string.Empty));

            var mimeMessage = _mimeMessageBuilder.Create(
                subject,
                body,
                htmlBody,
                new MailboxAddress(sendUser.Name, sendUser.Email),
                new List<MailboxAddress> { new MailboxAddress(userName, user.Email) });

            _emailMessageOutboxService.EnqueueSmtpSend(mimeMessage, new EnqueueSmtpSendRequest
            {
                EmailId = sendUser.Id,
                CustomerId = user.CustomerId,
                Type = EmailMessageSendType.EmailNotify
            });
        }

        /// <summary>
        /// Builds one message per credential, saves them all through one outbox batch call, and
        /// returns the outbox ids without publishing them. An empty input returns an empty array
        /// with no lookups at all.
        /// </summary>
        public IReadOnlyCollection<long> SaveImportedUserCredentials(
            IReadOnlyCollection<ImportedUserCredentials> credentials)
        {
            ArgumentNullException.ThrowIfNull(credentials);
            if (credentials.Count == 0)
            {
                return Array.Empty<long>();
            }

            // The first item is validated early because it supplies the customer, culture and
            // portal name that every item is compared against; the loop then validates every item,
            // the first included.
            var first = credentials.First();
            ValidateImportedUserCredentials(first);
            int customerId = first.User.CustomerId;
            string culture = ResolveUserCulture(first.User);
            string portalName = first.PortalName;
            foreach (var item in credentials)
            {
                ValidateImportedUserCredentials(item);
                // One set of templates, one sender and one outbox request serve the whole batch,
                // so any item with a different customer, resolved culture or portal name throws
                // InvalidOperationException before any message is built.
                if (item.User.CustomerId != customerId
                    || !string.Equals(ResolveUserCulture(item.User), culture, StringComparison.Ordinal)
                    || !string.Equals(item.PortalName, portalName, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Пакет импортированных пользователей должен относиться к одному порталу и культуре.");
                }
            }

            var subjectTemplate = GetRequiredTemplate(
                "ImportedUserCredentials.Html|Subject", culture);
            var bodyTextTemplate = GetRequiredTemplate(
                "ImportedUserCredentials.Html|BodyText", culture);
            var bodyHtmlTemplate = GetRequiredTemplate(
                "ImportedUserCredentials.Html|BodyHtml", culture);
            var loginUrl = _messageSettingsService.GetDefault(
                MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault);
            if (string.IsNullOrWhiteSpace(loginUrl))
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    "IMPORTED_USER_LOGIN_URL_NOT_CONFIGURED");
            }

            var sendUser = GetSendUser(customerId);
            if (sendUser == null || string.IsNullOrWhiteSpace(sendUser.Email))
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    "IMPORTED_USER_EMAIL_SENDER_NOT_CONFIGURED");
            }

            // The logo is fetched and encoded once for the batch instead of once per message.
            var logoHtml = WebUtility.HtmlEncode(
                EmailTemplatesHelper.EmailLogo(_messageSettingsService) ?? string.Empty);
            // Messages are added in the order of the input collection, one per credential.
            var messages = new List<MimeMessage>(credentials.Count);
            foreach (var item in credentials)
            {
                var userName = string.IsNullOrWhiteSpace(item.User.Name) ? item.Login : item.User.Name;
                var safePortalName = item.PortalName.Replace("\r", " ").Replace("\n", " ");
                var subject = subjectTemplate.Replace("@portalName", safePortalName);
                var body = ReplaceImportedUserCredentials(
                    bodyTextTemplate, userName, item.PortalName, item.Login,
                    item.GeneratedPassword, loginUrl, htmlEncode: false);
                var htmlBody = ReplaceImportedUserCredentials(
                        bodyHtmlTemplate, userName, item.PortalName, item.Login,
                        item.GeneratedPassword, loginUrl, htmlEncode: true)
                    .Replace(
                        "@eventimage",
                        logoHtml);

                messages.Add(_mimeMessageBuilder.Create(
                    subject,
                    body,
                    htmlBody,
                    new MailboxAddress(sendUser.Name, sendUser.Email),
                    new List<MailboxAddress> { new MailboxAddress(userName, item.User.Email) }));
            }

            // Nothing is sent here; the caller passes the returned ids to
            // PublishImportedUserCredentials, the same save-then-publish split that
            // SendUserEventNotification uses around its transaction.
            return _emailMessageOutboxService.SaveSmtpSendBatch(
                messages,
                new EnqueueSmtpSendRequest
                {
                    EmailId = sendUser.Id,
                    CustomerId = customerId,
                    Type = EmailMessageSendType.EmailNotify
                });
        }

        /// <summary>
        /// Pass-through to the outbox service for ids obtained from SaveImportedUserCredentials.
        /// </summary>
        public void PublishImportedUserCredentials(IReadOnlyCollection<long> outboxIds)
        {
            _emailMessageOutboxService.PublishSmtpSendBatch(outboxIds);
        }

        /// <summary>
        /// Applies the same checks and error codes as SendImportedUserCredentials, plus
        /// ArgumentNullException for a null item or a null user.
        /// </summary>
        private static void ValidateImportedUserCredentials(
            ImportedUserCredentials credentials)
        {
            ArgumentNullException.ThrowIfNull(credentials);
            ArgumentNullException.ThrowIfNull(credentials.User);
            if (string.IsNullOrWhiteSpace(credentials.User.Email))
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    "IMPORTED_USER_EMAIL_REQUIRED");
            }
            if (string.IsNullOrWhiteSpace(credentials.Login)
                || string.IsNullOrWhiteSpace(credentials.GeneratedPassword))
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    "IMPORTED_USER_CREDENTIALS_INVALID");
            }
            if (string.IsNullOrWhiteSpace(credentials.PortalName))
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    "IMPORTED_USER_PORTAL_NAME_REQUIRED");
            }
        }

        /// <summary>
        /// Looks up a template for the culture, retries under the empty culture when the result is
        /// blank, and throws the imported-user template error when both are blank.
        /// </summary>
        private string GetRequiredTemplate(string key, string culture)
        {
            var result = _messageSettingsService.GetByKey(key, culture);
            if (string.IsNullOrWhiteSpace(result))
            {
                result = _messageSettingsService.GetByKey(key, string.Empty);
            }
            if (string.IsNullOrWhiteSpace(result))
            {
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    "IMPORTED_USER_EMAIL_TEMPLATE_NOT_FOUND");
            }
            return result;
        }

        /// <summary>
        /// Fills the imported-credential placeholders; the values are HTML-encoded only when
        /// htmlEncode is true.
        /// </summary>
        private static string ReplaceImportedUserCredentials(
            string template,
            string userName,
            string portalName,
            string login,
            string generatedPassword,
            string loginUrl,
            bool htmlEncode)
        {
            // Local helper, so one replacement chain serves both the plain-text and the HTML body.
            string Prepare(string value)
            {
                return htmlEncode ? WebUtility.HtmlEncode(value) : value;
            }

            // @loginUrl must be replaced before @login, because "@login" is a prefix of it. In the
            // reverse order, "@loginUrl" would become the login value followed by "Url", for
            // example "user1Url".
            return new StringBuilder(template)
                .Replace("@userName", Prepare(userName))
                .Replace("@portalName", Prepare(portalName))
                .Replace("@loginUrl", Prepare(loginUrl))
                .Replace("@login", Prepare(login))
                .Replace("@generatedPassword", Prepare(generatedPassword))
                .ToString();
        }

        /// <summary>
        /// Looks up the stored reset request for the user and builds the link from that request's
        /// Value; returns an empty string when no request exists.
        /// </summary>
        public string GetResetPasswordByUserLink(User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            var repository = _confirmRequestsRepository.GetByKey("ResetPaswordByUser", user.Id);

            if (repository == null)
            {
                return string.Empty;
            }

            return GetResetPasswordByUserLink(repository.Value);
        }

        /// <summary>
        /// Link format: the admin URL (or its default), then /password-reset/, then the token.
        /// </summary>
        private string GetResetPasswordByUserLink(string hashChange)
        {
            return $"{_messageSettingsService.GetDefault(MessageKeys.AdminUrl, MessageKeys.AdminUrlDefault)}/password-reset/{hashChange}";
        }

        /// <summary>
        /// Resolves the SMTP sender for a customer, or returns null after logging when none can be
        /// found. The order is: customer SMTP settings that have Email and SmtpServer; otherwise
        /// the notification mailbox named by Smtp.EmailId, whose details are copied into the
        /// settings and saved. When no EmailId exists, one is first looked for among the customer's
        /// email servers.
        /// </summary>
        public UserEmail GetSendUser(int customerId)
        {
            var settings = _customerSettingsService.Get(customerId);
            var smtpSettings = settings?.Smtp;

            var emailId = smtpSettings?.EmailId;

            // Without an EmailId, InitSmtpFromEmailServer may fill and save one; its return value
            // is ignored, and the settings are reread instead.
            if (emailId == null)
            {
                InitSmtpFromEmailServer(customerId, settings);

                // If the reread returns null, the earlier in-memory settings are kept.
                settings = _customerSettingsService.Get(customerId) ?? settings;
                smtpSettings = settings?.Smtp;

                emailId = smtpSettings?.EmailId;

                if (emailId == null)
                {
                    _logger.LogWarning("Not set notifications email for customer {CustomerId}", customerId);

                    return null;
                }
            }

            // Guarantees non-null settings and SMTP objects, so the copy-and-save step further
            // down can write into them.
            settings ??= new CustomerSettingDataModel();
            smtpSettings ??= settings.Smtp ?? new EmailSettingsSerialize();
            settings.Smtp = smtpSettings;

            // Complete inline SMTP settings are used directly, without touching the stored
            // mailbox.
            if (!string.IsNullOrWhiteSpace(smtpSettings.Email) &&
                !string.IsNullOrWhiteSpace(smtpSettings.SmtpServer))
            {
                return MapUserEmail(customerId, smtpSettings);
            }

            // Otherwise the mailbox named by EmailId must exist and must have an SMTP server, or
            // null is returned.
            var notificationEmail = _userEmailService.GetEmail(emailId.Value);

            if (notificationEmail == null)
            {
                _logger.LogError("Email not found please set set notifications email for customer {CustomerId}", customerId);
                return null;
            }

            if (string.IsNullOrWhiteSpace(notificationEmail.EmailServer?.SmtpServer))
            {
                _logger.LogError("Not found notification email server for email  Id:{AdminEmailId} email:{AdminEmailEmail}",
                    notificationEmail.Id, notificationEmail.Email);
                return null;
            }

            // The mailbox owner is loaded only to supply a display name; a missing user leaves
            // Name null.
            User user = _userService.GetByIds(new List<long> { notificationEmail.UserId }).FirstOrDefault();

            if (string.IsNullOrWhiteSpace(smtpSettings.Email) ||
                string.IsNullOrWhiteSpace(smtpSettings.SmtpServer))
            {
                // Copies the mailbox's address, login and server details into the customer
                // settings and encrypts the password, then saves. Later calls for this customer
                // therefore take the direct path above.
                smtpSettings.Email = notificationEmail.Email;
                smtpSettings.Login = notificationEmail.Login;
                smtpSettings.SmtpPort = notificationEmail.EmailServer.SmtpPort;
                smtpSettings.SmtpConnectionType = notificationEmail.EmailServer.SmtpConnectionType;
                smtpSettings.SmtpLoginType = notificationEmail.EmailServer.SmtpLoginType;
                smtpSettings.SmtpServer = notificationEmail.EmailServer.SmtpServer;
                smtpSettings.Password = _csCryptoStorageService.Encrypt(notificationEmail.Password);
                smtpSettings.Name = user?.Contact.GetFullName();

                _customerSettingsService.Save(customerId, settings);
            }

            return MapUserEmail(customerId, smtpSettings);
        }

        /// <summary>
        /// Builds an in-memory UserEmail from SMTP settings. UserId is the negated customer id
        /// (customer 42 gives -42), and the server name is "Generate-" plus the customer id.
        /// </summary>
        private UserEmail MapUserEmail(int customerId, EmailSettingsSerialize smtp)
        {
            var sendUser = new UserEmail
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

            // A password flagged as not yet encrypted is encrypted here, so the returned object
            // carries it in encrypted form.
            if (smtp.IsNotPasswordEncrypted)
            {
                sendUser.Password = _csCryptoStorageService.Encrypt(sendUser.Password);
            }

            return sendUser;
        }

        /// <summary>
        /// Scans the customer's email servers in the order returned. The first one whose
        /// integration settings have an SMTP EmailId is mapped into settings.Smtp and saved, and
        /// the method returns true. Null settings, or no such server, return false without saving
        /// anything.
        /// </summary>
        private bool InitSmtpFromEmailServer(int customerId, CustomerSettingDataModel settings)
        {
            if (settings != null)
            {
                var servers = _emailService.GetServers(customerId);

                foreach (var server in servers)
                {
                    var integrationSettings = server.GetEmailServerIntegrationSettings();

                    if (integrationSettings?.Smtp?.EmailId != null)
                    {
                        settings.Smtp = _customerSettingsService.MapSettingsSmtp(integrationSettings.Smtp);

                        _customerSettingsService.Save(customerId, settings);

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Only UserEventNotification entities trigger any work. Every branch, the default
        /// included, returns FinalSmtpSendSuccess, even when the reminder was skipped internally;
        /// exceptions from SendUserEventNotification propagate to the caller.
        /// </summary>
        public EventNotificationStatus SendEventNotification(EventNotification notification, User user)
        {
            ArgumentNullException.ThrowIfNull(notification);

            switch (notification.EntityType)
            {
                case EntityTypes.CalendarEvent:
                case EntityTypes.CalendarEventProposalDate:
                    return EventNotificationStatus.FinalSmtpSendSuccess;
                case EntityTypes.Comment:
                    return EventNotificationStatus.FinalSmtpSendSuccess;
                case EntityTypes.UserEventNotification:
                    SendUserEventNotification(notification, user);
                    return EventNotificationStatus.FinalSmtpSendSuccess;
                case EntityTypes.ContactCard:
                case EntityTypes.EmailMessage:
                case EntityTypes.TimesheetRecord:
                    return EventNotificationStatus.FinalSmtpSendSuccess;
                default:
                    return EventNotificationStatus.FinalSmtpSendSuccess;
            }
        }

        /// <summary>
        /// Sends one reminder email. It loads the reminder and its event, picks the occurrence,
        /// fills the template, and then, under a transaction, re-checks state, updates the
        /// reminder, writes the outbox row and closes the task. A missing occurrence or a missing
        /// sender closes the task as skipped instead.
        /// </summary>
        private void SendUserEventNotification(EventNotification eventNotification, User user)
        {
            // The task's EntityId is the reminder id; a missing reminder throws ServerError.
            var notification = _userEventNotificationsRepository.Get(eventNotification.EntityId);

            if (notification == null)
            {
                throw new ApiException(ApiStatusCode.ServerError,
                    $"Cannot find user event notification with entityId: {eventNotification.EntityId}");
            }

            // When no user is passed, the reminder owner is loaded; a missing owner throws.
            if (user == null)
            {
                user = _userService.GetByIds(new List<long> { notification.OwnerId }).FirstOrDefault();
                if (user == null)
                {
                    throw new ApiException(ApiStatusCode.ServerError, "User is null");
                }
            }

            var events = LoadReminderEvents(notification, user);
            var root = events.FirstOrDefault();

            if (root == null)
            {
                throw new ApiException(ApiStatusCode.ServerError, "Event is null");
            }

            // A non-recurring event is used as is, while a recurring one needs the occurrence that
            // FindCurrent matches to this reminder.
            var eventData = root.Recurring == null
                ? root
                : UserEventNotificationOccurrences.FindCurrent(events, notification);

            if (eventData == null)
            {
                // No matching occurrence, for example a deleted or cancelled repeat, closes the
                // task as skipped instead of throwing.
                SkipMissingOccurrence(eventNotification, notification, events);
                return;
            }

            var userCulture = ResolveUserCulture(user);
            var viewCultureInfo = CultureExtensions.TryGetUserCultureInfo(userCulture);

            // Subject and body come from the resolved culture only, with no empty-culture fallback
            // as in the confirmation path.
            var subject = _messageSettingsService.GetByKey("Email.OneHour|Subject", userCulture);
            var message = _messageSettingsService.GetByKey("Email.OneHour|BodyHtml", userCulture);
            var timeZone = _userSettingsService.GetTimeZone(user);

            var htmlMessage = new StringBuilder(message);
            htmlMessage.Replace("@eventname", EmailTemplatesHelper.EncodeHtml(eventData.Name));

            // All-day events show only the date, with no time-zone shift. Timed events shift the
            // UTC start by the user's offset; for example, 10:00 UTC with an offset of 180 minutes
            // shows 13:00, and a missing time zone means no shift.
            var date = eventData.IsAllDay.GetValueOrDefault()
                ? eventData.StartDate?.ToString("dd MMMM yyyy", viewCultureInfo)
                : eventData.StartDate?.AddMinutes(timeZone?.UtcOffsetMinutes ?? 0).ToString(viewCultureInfo);

            // An untitled event gets a localized placeholder in the subject, while the body's
            // @eventname receives the encoded, possibly empty, name.
            var displayEventName = string.IsNullOrWhiteSpace(eventData.Name)
                ? _messageSettingsService.GetLocalized("Email.Event.NoTitle", userCulture, "(Нет заголовка)", "(No title)")
                : eventData.Name;

            if (!string.IsNullOrEmpty(subject))
            {
                // The subject template takes the name as {0} and the formatted date as {1};
                // invariant culture applies only to the format call, since the date is already a
                // string.
                subject = string.Format(CultureInfo.InvariantCulture, subject, displayEventName, date);
            }

            htmlMessage.Replace("@eventdate", date);
            // The description goes through _xssProtectionService.Sanitize instead of the HTML
            // encoding used for the other fields.
            htmlMessage.Replace("@eventdescription", _xssProtectionService.Sanitize(eventData.Description));
            htmlMessage.Replace("@eventplace",
                EmailTemplatesHelper.EncodeHtml(eventData.Address));
            // The owner's email is loaded per message and HTML-encoded.
            htmlMessage.Replace("@owneremail", EmailTemplatesHelper.EncodeHtml(_userService.Get(eventData.OwnerId).Email));

            var participants = string.Empty;

            // Each participant email is encoded and followed by <br>; no participants leave an
            // empty string.
            if (eventData.Participants != null && eventData.Participants.FastAny())
            {
                var builder = new StringBuilder();

                foreach (var participant in eventData.Participants)
                {
                    builder.Append(
                        CultureInfo.InvariantCulture, $"{EmailTemplatesHelper.EncodeHtml(participant.Email)}<br>");
                }

                participants = builder.ToString();
            }

            htmlMessage.Replace("@participantsemails", participants);
            htmlMessage.Replace("@eventimage", EmailTemplatesHelper.EmailLogo(_messageSettingsService));
            // @eventview receives the event link built from the event id and the occurrence start.
            htmlMessage.Replace("@eventview", UserActionsHelper.GetEventUrl(_messageSettingsService, eventData.Id, eventData.StartDate));

            message = htmlMessage.ToString();

            var sendUser = GetSendUser(user.CustomerId);

            if (sendUser == null)
            {
                // Without a notification sender the task is closed as skipped, so it is not
                // picked up again.
                using var skipTransaction = _transactionalSessionProvider.BeginTransaction(
                    ConstsRepositories.StorageServerConnection, IsolationLevel.ReadCommitted);

                // The same locked re-check as on the send path applies. If it fails, nothing is
                // updated, and disposing the transaction without a commit discards it.
                var skippedState = LockReminderState(eventNotification, notification, eventData, skipTransaction);
                if (skippedState != null)
                {
                    // UpdateRecurring returning true sets the reminder to Waiting; false sets it
                    // to Expired.
                    skippedState.Status = _userEventNotificationsService.UpdateRecurring(events, skippedState)
                        ? UserEventNotificationStatus.Waiting
                        : UserEventNotificationStatus.Expired;

                    _userEventNotificationsRepository.Update(skippedState);

                    _eventNotificationRepository.UpdateStatus(
                        eventNotification.Id, EventNotificationStatus.FinalSmtpSendSkipped);

                    skipTransaction.Commit();

                    LogReminderSkipped(eventNotification, notification,
                        "не настроен отправитель уведомлений");
                }

                return;
            }

            // From is the user's own name and address; the actual SMTP account is chosen by
            // EmailId in the outbox request below.
            var mimeMessage = _mimeMessageBuilder.Create(subject, null, message, new MailboxAddress(user.Name, user.Email), new List<MailboxAddress>
            {
                new MailboxAddress(string.Empty, user.Email),
            });

            // Обновление состояния напоминания, задачи и запись письма в outbox
            // живут в одной транзакции: если хоть один шаг сорвётся, коммита не будет.
            using var transaction = _transactionalSessionProvider.BeginTransaction(
                ConstsRepositories.StorageServerConnection, IsolationLevel.ReadCommitted);

            // A null result means the event, task or reminder changed since it was read; the
            // method returns without a commit, so nothing is written.
            var notificationState = LockReminderState(eventNotification, notification, eventData, transaction);
            if (notificationState == null)
            {
                // Транзакция закрывается без коммита, состояние не менялось.
                return;
            }

            notificationState.Status = _userEventNotificationsService.UpdateRecurring(events, notificationState)
                ? UserEventNotificationStatus.Waiting
                : UserEventNotificationStatus.Expired;

            _userEventNotificationsRepository.Update(notificationState);

            // The outbox row is written inside the same transaction as the reminder and task
            // updates.
            var outboxIds = _emailMessageOutboxService.SaveSmtpSendBatch(new[] { mimeMessage }, new EnqueueSmtpSendRequest
            {
                EmailId = sendUser.Id,
                CustomerId = user.CustomerId,
                Type = EmailMessageSendType.EmailNotify
            }, transaction);

            // Exactly one positive id is expected. Throwing here skips the commit, so the reminder
            // state and the task status stay as they were.
            if (outboxIds.Count != 1 || outboxIds.First() <= 0)
            {
                throw new InvalidOperationException("Event notification email was not saved to outbox");
            }

            _eventNotificationRepository.UpdateStatus(eventNotification.Id, EventNotificationStatus.FinalSmtpSendSuccess);

            // The reminder state, the outbox row and the task status become visible together here.
            transaction.Commit();

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Письмо-напоминание записано в outbox. TaskId: {TaskId}, NotificationId: {NotificationId}, EventId: {EventId}, OccurrenceStart: {OccurrenceStart}, OutboxId: {OutboxId}",
                    eventNotification.Id,
                    notification.Id,
                    eventData.Id,
                    eventData.StartDate,
                    outboxIds.First());
            }

            // Publishing happens only after the commit, so the outbox row it refers to is already
            // stored; a failure here leaves the committed row in place.
            _emailMessageOutboxService.PublishSmtpSendBatch(outboxIds);
        }

        /// <summary>
        /// Загружает событие напоминания. Для повторяющегося события окно
        /// поиска расширяется, пока не найдётся следующее вхождение ряда.
        /// </summary>
        private List<EventDataModel> LoadReminderEvents(UserEventNotification notification, User user)
        {
            // The first query has no date range; for a non-recurring event its result is final.
            var events = _eventService.GetEvents(new EventDataRequest
            {
                EventIds = new List<long> { notification.EventId },
                User = user
            });

            var root = events.FirstOrDefault();
            // A null root, meaning the event was not found, also falls through to the windowed
            // queries; if they find nothing, the caller throws "Event is null".
            if (root != null && root.Recurring == null)
            {
                return events;
            }

            // The scheduled time is NotifyAt plus the reminder interval; for example, NotifyAt
            // 09:00 with a one-hour interval gives 10:00.
            var scheduledAt = notification.NotifyAt + notification.IntervalType.ToTimeSpan(notification.IntervalCount);

            // Windows end 8, 62, 400 and then 1500 days after the scheduled time. The loop stops
            // at the first window in which FindNext sees an occurrence; otherwise the last
            // window's events are returned.
            foreach (int days in ReminderLookaheadDays)
            {
                events = _eventService.GetEvents(new EventDataRequest
                {
                    EventIds = new List<long> { notification.EventId },
                    User = user,
                    StartDate = notification.NotifyAt.Value.AddDays(-ReminderLookbehindDays),
                    EndDate = scheduledAt.Value.AddDays(days)
                });

                if (UserEventNotificationOccurrences.FindNext(events, notification) != null)
                {
                    break;
                }
            }

            return events;
        }

        /// <summary>
        /// Закрывает задачу как пропущенную, когда вхождение ряда не найдено,
        /// и обновляет состояние напоминания в той же транзакции.
        /// </summary>
        private void SkipMissingOccurrence(EventNotification eventNotification, UserEventNotification notification,
            List<EventDataModel> events)
        {
            using var transaction = _transactionalSessionProvider.BeginTransaction(
                ConstsRepositories.StorageServerConnection, IsolationLevel.ReadCommitted);

            // The caller only gets here after finding a root, so events holds at least one entry,
            // and its modification date drives the lock check.
            var notificationState = LockReminderState(eventNotification, notification, events.First(), transaction);
            if (notificationState == null)
            {
                return;
            }

            notificationState.Status = _userEventNotificationsService.UpdateRecurring(events, notificationState)
                ? UserEventNotificationStatus.Waiting
                : UserEventNotificationStatus.Expired;

            _userEventNotificationsRepository.Update(notificationState);

            // The task is closed as skipped in the same transaction as the reminder update.
            _eventNotificationRepository.UpdateStatus(
                eventNotification.Id, EventNotificationStatus.FinalSmtpSendSkipped);

            transaction.Commit();

            LogReminderSkipped(eventNotification, notification,
                "повтор удалён или отменён");
        }

        /// <summary>
        /// Повторно проверяет под блокировкой, что напоминание еще применимо:
        /// событие, задача и настройка напоминания не изменились.
        /// </summary>
        private UserEventNotification LockReminderState(EventNotification eventNotification,
            UserEventNotification notification, EventDataModel eventModel,
            ITransactionalSessionContext transaction)
        {
            // An occurrence carries its series id in OriginalId; the series row is the one whose
            // modification date is compared.
            var masterId = eventModel.OriginalId > 0 ? eventModel.OriginalId : eventModel.Id;
            // The stored modification date, read under a shared lock, must equal the one loaded
            // with the event; a missing row or any difference returns null.
            var modifiedInDb = _eventRepository.GetLastModificationDateForShare(masterId, transaction);

            if (!modifiedInDb.HasValue || modifiedInDb.Value != eventModel.LastModificationDate)
            {
                LogReminderSkipped(eventNotification, notification, "событие изменилось");
                return null;
            }

            // The task row is locked for update and must still be in Wait with the same Date as
            // the task being processed.
            var eventNotificationState = _eventNotificationRepository.GetByIdForUpdate(eventNotification.Id, transaction);
            if (eventNotificationState == null || eventNotificationState.Status != EventNotificationStatus.Wait
                || eventNotificationState.Date != eventNotification.Date)
            {
                LogReminderSkipped(eventNotification, notification, "задача изменилась");
                return null;
            }

            // The reminder row is locked for update. It must still be Scheduled, every schedule
            // field must equal the snapshot, its NotifyAt must equal the task Date, and
            // MailNotificationId must point back to this task; any difference returns null.
            var notificationState = _userEventNotificationsRepository.GetByIdForUpdate(notification.Id, transaction);
            if (notificationState == null
                || notificationState.Status != UserEventNotificationStatus.Scheduled
                || notificationState.NotifyAt != notification.NotifyAt
                || notificationState.NotifyAt != eventNotificationState.Date
                || notificationState.EventId != notification.EventId
                || notificationState.IntervalType != notification.IntervalType
                || notificationState.IntervalCount != notification.IntervalCount
                || notificationState.AllDayInterval != notification.AllDayInterval
                || notificationState.MailNotificationId != eventNotificationState.Id)
            {
                LogReminderSkipped(eventNotification, notification, "настройка изменилась");
                return null;
            }

            return notificationState;
        }

        /// <summary>
        /// The Information check keeps the log call from running when that level is disabled.
        /// </summary>
        private void LogReminderSkipped(EventNotification eventNotification,
            UserEventNotification notification, string reason)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Письмо-напоминание не создано: {Reason}. TaskId: {TaskId}, NotificationId: {NotificationId}, EventId: {EventId}, NotifyAt: {NotifyAt}",
                    reason,
                    eventNotification.Id,
                    notification.Id,
                    notification.EventId,
                    notification.NotifyAt);
            }
        }

        /// <summary>
        /// Lookahead windows in days, in increasing size, for LoadReminderEvents.
        /// </summary>
        private static readonly int[] ReminderLookaheadDays = { 8, 62, 400, 1500 };

        /// <summary>
        /// Emails the organizer an iCalendar COUNTER proposing new dates for an event, sent from
        /// the proposer's own mailbox.
        /// </summary>
        public void SendCalendarEventCounter(
            EventDetail eventDetail,
            Contact proposer,
            CounterInvitationRequest request,
            ISessionContext dbContext)
        {
            ArgumentNullException.ThrowIfNull(proposer);
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(eventDetail);

            // The proposer is the only attendee in the counter-proposal.
            var attendees = new List<Attendee>
            {
                new Attendee
                {
                    Email = proposer.Email,
                }
            };

            // The UID is the original event's, which is how an iCalendar COUNTER refers to the
            // event it changes; the start and end are the proposed times.
            var calEvent = new EventDav
            {
                UID = eventDetail.Uid,
                Start = request.ProposedStartDate,
                End = request.ProposedEndDate,
                Status = Statuses.Counter,
                Attendees = attendees,
            };

            if (!string.IsNullOrEmpty(request.Comment))
            {
                calEvent.Comments = new List<string> { request.Comment };
            }

            var calendar = new CalendarDav
            {
                Method = Method.Counter,
                Events = new List<EventDav> { calEvent }
            };

            // The organizer contact is the recipient; OrganizerId is dereferenced with the
            // null-forgiving operator.
            var targetContact = _contactRepository.Get(eventDetail.OrganizerId!.Value, dbContext);

            // The organizer's user is found by the linked user id, or by email when no link
            // exists; either way it may be null.
            var targetUser = targetContact.UserId != null
                ? _userService.Get(targetContact.UserId.Value)
                : _userService.GetByEmail(targetContact.Email);

            // A null organizer user gives the default culture.
            var culture = ResolveUserCulture(targetUser);

            // Falls back to the event owner, whose time zone is then used for the dates in the
            // body.
            var eventOwnerUser = targetUser ?? _userService.Get(eventDetail.OwnerId);

            var htmlBody = CreateCounterProposalHtml(eventDetail, request, eventOwnerUser, proposer.FullName, culture);

            var subject = _messageSettingsService.GetByKey("Email.EventProposalDate|Subject", culture);
            // The event name is inserted into the subject and the result is normalized to plain
            // text for the header.
            subject = EmailTools.NormalizePlainText(
                EmailTools.FormatSafe(subject, eventDetail.Name ?? string.Empty));

            // The message goes from the proposer to the organizer, with the COUNTER calendar
            // attached.
            var mimeMessage = _mimeMessageBuilder.Create(subject, string.Empty, htmlBody,
                new MailboxAddress(proposer.FullName, proposer.Email),
                new MailboxAddress(targetContact.FullName, targetContact.Email), calendar);

            // The proposer's first registered mailbox supplies the EmailId. Without one,
            // BadRequest is thrown after the message is built but before anything is queued.
            var fromUserEmail = _userEmailService
                .GetUserEmails(proposer.Email)
                .FirstOrDefault();

            if (fromUserEmail == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Email not found " + proposer.Email);
            }

            // This request sets no CustomerId, unlike the notification emails above.
            _emailMessageOutboxService.EnqueueSmtpSend(mimeMessage, new EnqueueSmtpSendRequest
            {
                EmailId = fromUserEmail.Id,
                Type = EmailMessageSendType.EventCounter
            });
        }

        /// <summary>
        /// Renders the counter-proposal body, showing the event's current dates and the proposed
        /// dates in the recipient user's time zone.
        /// </summary>
        private string CreateCounterProposalHtml(
            EventDetail eventData,
            CounterInvitationRequest request,
            User user,
            string proposerFullName,
            string culture)
        {
            var templateKey = "Email.EventProposalDate|BodyHtml";

            var emailDateFormat = EmailDateFormat.Create(_messageSettingsService, culture);
            var timeZone = _userSettingsService.GetTimeZone(user);

            var isAllDay = eventData.IsAllDay.GetValueOrDefault();

            // The current end is derived from the UTC start and the duration in seconds, with the
            // all-day flag passed along.
            var currentEndUtc = EventTools.GetEventEndDateUtc(eventData.StartDate, eventData.DurationInSeconds, isAllDay);
            var currentEventDate = EmailTools.FormatEmailDateRange(
                eventData.StartDate,
                currentEndUtc,
                isAllDay,
                emailDateFormat,
                timeZone);

            // The proposed range is always formatted as timed, never as all-day.
            var proposedEventDate = EmailTools.FormatEmailDateRange(
                request.ProposedStartDate,
                request.ProposedEndDate,
                false,
                emailDateFormat,
                timeZone);

            // The fallback applies only to null; an empty culture-specific template is used as it
            // is.
            var message = _messageSettingsService.GetByKey(templateKey, culture)
                          ?? _messageSettingsService.GetByKey(templateKey)
                          ?? string.Empty;

            // Every inserted value, the comment included, is HTML-encoded.
            return message
                .Replace("@ownername",
                    EmailTemplatesHelper.EncodeHtml(proposerFullName))
                .Replace("@eventname",
                    EmailTemplatesHelper.EncodeHtml(eventData.Name))
                .Replace("@eventdate",
                    EmailTemplatesHelper.EncodeHtml(currentEventDate))
                .Replace("@eventproposeddate",
                    EmailTemplatesHelper.EncodeHtml(proposedEventDate))
                .Replace("@comment",
                    EmailTemplatesHelper.EncodeHtml(request.Comment));
        }
    }
}
