/*
 * Builds and queues owner notification emails after a project is shared. Handle only acts on
 * project shares that name a sharing user, and it looks up the customer's configured sender
 * mailbox. It then asks GetMessagesToSend for one MIME message per shared id, each sent from that
 * sender to the sharing user. Each message is enqueued through the outbox service as a notify-type
 * send. GetMessagesToSend fills localized templates by plain placeholder replacement, and
 * GetRigths supplies the access-level text. Any exception is logged, followed by a short pause,
 * and then rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using MimeKit;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers
{
    /// <inheritdoc />
    public sealed class SentOwnerShareEntityMessageHandler : IMessageHandler<ShareEntityMessage>
    {
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IProjectRepository _projectRepository;
        private readonly IEmailMessageOutboxService _emailService;
        private readonly IEmailNotifyService _emailNotifyService;
        private readonly IUserService _userService;
        private readonly ILogger _logger;

        public SentOwnerShareEntityMessageHandler(
            IMessageSettingsService messageSettingsService,
            ILoggerFactory loggerFactory,
            IProjectRepository projectRepository,
            IEmailMessageOutboxService emailService,
            IEmailNotifyService emailNotifyService,
            IUserService userService)
        {
            _messageSettingsService = messageSettingsService;
            _projectRepository = projectRepository;
            _emailService = emailService;
            _emailNotifyService = emailNotifyService;
            _userService = userService;
            // The logger category comes from Notifications.ShareEntityMessageHandler, so entries
            // written here appear under that type's name rather than this class's.
            _logger = loggerFactory.CreateLogger<Notifications.ShareEntityMessageHandler>();
        }

        /// <summary>
        /// Produces one message per entry in Request.Ids, in order. The granted-user list is built
        /// once and repeated in every message, so two ids and three users give two emails that both
        /// name the same three users.
        /// </summary>
        private List<MimeMessage> GetMessagesToSend(ShareEntityMessage message, MailboxAddress from, MailboxAddress to, string culture)
        {
            var messages = new List<MimeMessage>();
            var request = message.Request;
            var userIds = request.UserIds;
            var logo = EmailTemplatesHelper.GetProjectsLogo(_messageSettingsService);
            var recipients = new List<string>();

            if (userIds != null)
            {
                // Duplicate ids are removed so a user listed twice appears once in the recipient
                // text. Users that are not found, or that have no non-blank email, are silently
                // left out.
                userIds = userIds.Distinct().ToList();
                foreach (var userId in userIds)
                {
                    var grantedUser = _userService.Get(userId, false);
                    if (grantedUser != null && !string.IsNullOrWhiteSpace(grantedUser.Email))
                    {
                        // Each entry has the form "Full Name" <email>. The entries are later
                        // joined with commas and HTML-encoded as one string.
                        recipients.Add($"\"{grantedUser.Contact.GetFullName()}\" <{grantedUser.Email}>");
                    }
                }
            }

            foreach (var id in message.Request.Ids)
            {
                // The entity type name stays as the subject and body text when no project matches
                // the id.
                var entityName = message.Request.EntityType.ToString();
                var url = _messageSettingsService.GetDefault(MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault, null);
                // The link is the configured projects URL with /folders/{id} appended, so id 42
                // yields ".../folders/42". The link is inserted into the HTML unencoded.
                url = $"{url}/folders/{id}";

                // One repository lookup is made per id. A missing project leaves the type name in
                // place instead of failing.
                var project = _projectRepository.GetByIds(new List<long> { id }).FirstOrDefault();
                if (project != null)
                {
                    entityName = project.Name;
                }

                var key = "Notification.AcceptProject.Subject";
                // If the key has no stored value, the fallback text contains the key name itself,
                // so a missing template shows visibly in the email rather than as an empty one.
                var subject = _messageSettingsService.GetDefault(key, "Ключ не найден " + key, culture);
                key = "Notification.AcceptProject.Html";
                var html = _messageSettingsService.GetDefault(key, "Ключ не найден " + key, culture);

                // The subject gets the raw name while the body gets the HTML-encoded one, since
                // only the body is HTML.
                subject = subject.Replace("{{type}}", entityName);
                html = html.Replace("{{logo}}", logo);

                // In the format, {0} receives the comma-joined recipient list and {1} receives the
                // project name; both are HTML-encoded before insertion.
                var grantedFormat = _messageSettingsService.GetLocalized(
                    "Notification.AcceptProject.UserGranted",
                    culture,
                    "(Данный пользователь {0} получил доступ к вашему проекту {1})",
                    "(User {0} has been granted access to your project {1})");

                var encodedEntityName = WebUtility.HtmlEncode(entityName);
                html = html.Replace("{{name}}", string.Format(CultureInfo.InvariantCulture, grantedFormat, WebUtility.HtmlEncode(string.Join(",", recipients)), encodedEntityName));
                html = html.Replace("{{url}}", url);
                html = html.Replace("{{entityname}}", encodedEntityName);

                // The rights text depends only on the request, so it is identical in every message
                // even though it is recomputed for each id.
                var rights = GetRigths(request, culture);
                // The placeholder is spelled {{rigths}}, and the stored template must use that
                // same spelling for the replacement to happen.
                html = html.Replace("{{rigths}}", rights);

                var bodyBuilder = new BodyBuilder { HtmlBody = html };
                var mimeMessage = new MimeMessage { Subject = subject, Body = bodyBuilder.ToMessageBody() };
                mimeMessage.From.Add(from);
                mimeMessage.To.Add(to);
                messages.Add(mimeMessage);
            }

            return messages;
        }

        /// <summary>
        /// Maps the request's access type to localized text. Any value outside the five listed
        /// cases keeps the enum's own name, which is set on the first line.
        /// </summary>
        private string GetRigths(ShareEntityRequest request, string culture)
        {
            var result = request.Type.ToString();
            switch (request.Type)
            {
                case AccessType.Read:
                    result = _messageSettingsService.GetDefault("AccessType.Read", "Доступ на чтение", culture);
                    break;
                case AccessType.Comment:
                    result = _messageSettingsService.GetDefault("AccessType.Comment", "Доступ на комментирование", culture);
                    break;
                case AccessType.Write:
                    result = _messageSettingsService.GetDefault("AccessType.Write", "Доступ на запись", culture);
                    break;
                case AccessType.Delete:
                    result = _messageSettingsService.GetDefault("AccessType.Delete", "Доступ на удаление", culture);
                    break;
                case AccessType.Full:
                    result = _messageSettingsService.GetDefault("AccessType.Full", "Полный доступ", culture);
                    break;
            }

            return result;
        }

        /// <inheritdoc />
        public void Handle(ShareEntityMessage message)
        {
            // A null message throws before the try block, so it is not logged and does not trigger
            // the pause below.
            ArgumentNullException.ThrowIfNull(message, $"{nameof(message)}");
            try
            {
                // Only project shares produce owner notifications. Other entity types return
                // without doing any work and without logging.
                if (message.Request.EntityType != EntityTypes.Project)
                {
                    return;
                }

                var user = message.Request.User;
                if (user == null)
                {
                    _logger.LogError("Not user");
                    return;
                }

                // The sender mailbox is configured per customer. The information log below runs
                // even when no sender is found.
                var sendUser = _emailNotifyService.GetSendUser(user.CustomerId);
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("SentOwnerShareEntityMessage fo user email {UserEmail}", user.Email);
                }

                if (sendUser == null)
                {
                    _logger.LogError(
                        "Please setup notification user for customerId{UserCustomerId};SentOwnerShareEntityMessage fo email {UserEmail}",
                        user.CustomerId,
                        user.Email);
                    return;
                }

                var from = new MailboxAddress(sendUser.Name, sendUser.Email);
                // The notification goes to the user who performed the share and is rendered in
                // that user's culture.
                var to = new MailboxAddress(user.Contact.GetFullName(), user.Email);

                foreach (var mimeMessage in GetMessagesToSend(message, from, to, user.Culture))
                {
                    // Mail is queued rather than sent directly. EmailId ties each queued message
                    // to the sender record used for From.
                    _emailService.EnqueueSmtpSend(mimeMessage, new EnqueueSmtpSendRequest
                    {
                        EmailId = sendUser.Id,
                        CustomerId = user.CustomerId,
                        Type = EmailMessageSendType.Notify,
                    });
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{EMessage}", e.Message);
                // Blocks the handling thread for 200 ms before the exception propagates to the
                // caller.
                Thread.Sleep(200);
                throw;
            }
        }
    }
}
