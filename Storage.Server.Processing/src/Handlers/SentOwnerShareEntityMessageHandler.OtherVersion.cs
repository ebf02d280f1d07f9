/*
 * Builds and queues owner notification emails when a project is shared. Handle ignores every
 * entity type but Project. It uses the customer's configured notification mailbox as sender and
 * the requesting user as recipient. It then asks GetMessagesToSend for one MIME message per shared
 * id and puts each message in the outbox service instead of sending it directly. GetMessagesToSend
 * fills a configured HTML template with the logo, the recipients' display addresses, a folder
 * link, the project name and the rights label from GetRigths. Any exception is logged, followed by
 * a short pause, and rethrown to the caller.
 */
using System.Net;

using Microsoft.Extensions.Logging;

using MimeKit;

using Storage.Server.Common;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Projects;
using Storage.Server.Processing.Handlers.Notifications;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers;

public sealed class SentOwnerShareEntityMessageHandler(IMessageSettingsService messageSettingsService,
    ILoggerFactory loggerFactory,
    IProjectRepository projectRepository,
    IEmailMessageOutboxService emailService,
    IEmailNotifyService emailNotifyService,
    IUserService userService
    )
    : Bsa.Msa.Common.Services.MessageHandling.IMessageHandler<ShareEntityMessage>
{
    /// <summary>
    /// The logger category is taken from ShareEntityMessageHandler, so entries from this handler
    /// appear under that category.
    /// </summary>
    private readonly ILogger _logger = loggerFactory.CreateLogger<ShareEntityMessageHandler>();

    private List<MimeMessage> GetMessagesToSend(ShareEntityMessage message, MailboxAddress from, MailboxAddress to)
    {
        List<MimeMessage> result = new List<MimeMessage>(0);
        var request = message.Request;

        var userIds = request.UserIds;
        if(userIds != null)
        {
            // Duplicate ids are removed so a user listed twice is named once; for example [5, 5,
            // 7] becomes [5, 7].
            userIds = userIds.Distinct().ToList();
        }

        var projectsLogo = EmailTemplatesHelper.GetProjectsLogo(messageSettingsService);

        var users = new List<string>();
        if (userIds != null)
        {
            foreach (var userId in userIds)
            {
                var user = userService.Get(userId, false);
                // Users that are not found, or that have a blank email, are skipped without error,
                // so the list can end up empty.
                if (user is not null && !string.IsNullOrWhiteSpace(user.Email))
                {
                    // Each entry is a display address such as "Full Name" <mail>; the joined list
                    // is HTML-encoded later, so the quotes and angle brackets show as literal text
                    // in the body.
                    users.Add($"\"{user.Contact.GetFullName()}\" <{user.Email}>");
                }
            }
        }

        // One message is built per shared id, all to the same recipient; an empty Ids list gives
        // an empty result and nothing is queued.
        foreach (var id in message.Request.Ids)
        {
            // The entity type name is the fallback label; when the repository finds a project with
            // this id, its name replaces it.
            var type = message.Request.EntityType.ToString();

            var url = messageSettingsService.GetDefault(
                MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault);
            // The link is the configured projects base URL plus the folder path; for example id 42
            // gives <base>/folders/42.
            url = $"{url}/folders/{id}";
            var entity = projectRepository
                .GetByIds(new List<long>{id})
                .FirstOrDefault();
            if (entity is not null)
            {
                type = entity.Name;
            }

            string keySubject = "Notification.AcceptProject.Subject";
            // A missing template falls back to a text that names the missing key, so a
            // misconfigured key shows up in the email instead of raising an error.
            string subjectTemplate = messageSettingsService.GetDefault(keySubject, "Ключ не найден " + keySubject);
            string keyBody = "Notification.AcceptProject.Html";
            string body = messageSettingsService.GetDefault(keyBody, "Ключ не найден " + keyBody);

            // The subject gets the raw name, while the HTML body gets the encoded form below.
            subjectTemplate = subjectTemplate.Replace("{{type}}", type);

            var htmlType = WebUtility.HtmlEncode(type);
            body = body.Replace("{{logo}}", projectsLogo);
            body = body.Replace("{{name}}",
                $"(Данный пользователь {WebUtility.HtmlEncode(string.Join(",", users.Select(l => l)))} получил доступ к вашему проекту {htmlType})");
            // The URL is inserted as it is, without HTML encoding.
            body = body.Replace("{{url}}", url);
            body = body.Replace("{{entityname}}", htmlType);
            var rigths = GetRigths(request);
            body = body.Replace("{{rigths}}", rigths);

            var bodyBuilder = new BodyBuilder
            {
                HtmlBody = body,
            };

            var mime = new MimeMessage
            {
                Subject = subjectTemplate,
                Body = bodyBuilder.ToMessageBody()
            };
            mime.From.Add(from);
            mime.To.Add(to);

            result.Add(mime);
        }

        return result;
    }

    /// <summary>
    /// Maps the access type to a configurable label with a built-in Russian default; a value
    /// outside the five listed cases keeps its enum name from the ToString above.
    /// </summary>
    private string GetRigths(ShareEntityRequest request)
    {
        var rigths = request.Type.ToString();
        switch (request.Type)
        {
            case Contracts.AccessType.Read:
                rigths = messageSettingsService.GetDefault("AccessType.Read", "Доступ на чтение");
                break;
            case Contracts.AccessType.Comment:
                rigths = messageSettingsService.GetDefault("AccessType.Comment", "Доступ на комментирование");
                break;
            case Contracts.AccessType.Write:
                rigths = messageSettingsService.GetDefault("AccessType.Write", "Доступ на запись");
                break;
            case Contracts.AccessType.Delete:
                rigths = messageSettingsService.GetDefault("AccessType.Delete", "Доступ на удаление");
                break;
            case Contracts.AccessType.Full:
                rigths = messageSettingsService.GetDefault("AccessType.Full", "Полный доступ");
                break;
        }

        return rigths;
    }

    public void Handle(ShareEntityMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        try
        {
            // Only project shares produce owner mail; for other entity types the message is
            // handled without sending anything.
            if (message.Request.EntityType != Contracts.EntityTypes.Project)
                return;
            var user = message.Request.User;
            var userNotification = emailNotifyService.GetSendUser(user.CustomerId);
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "SentOwnerShareEntityMessage fo user email {UserEmail}",
                    message.Request.User.Email);
            }

            // Without a notification mailbox for the customer, an error is logged and the handler
            // returns instead of throwing, so the message counts as handled.
            if(userNotification == null)
            {
                _logger.LogError(
                    "Please setup notification user for customerId{UserCustomerId};SentOwnerShareEntityMessage fo email {UserEmail}",
                    message.Request.User.CustomerId,
                    message.Request.User.Email);
                return;
            }

            if (user is null)
            {
                _logger.LogError("Not user");
                return;
            }

            var mailFrom = new MailboxAddress(userNotification.Name, userNotification.Email);

            var mailTo = new MailboxAddress(user.Contact.GetFullName(), user.Email);

            var mimeMessages = GetMessagesToSend(message, mailFrom, mailTo);

            foreach (var mimeMessage in mimeMessages)
            {
                // Each message goes into the outbox with the notification mailbox id and the
                // customer id; the SMTP send happens later, not here.
                emailService.EnqueueSmtpSend(mimeMessage, new EnqueueSmtpSendRequest()
                {
                    EmailId = userNotification.Id,
                    CustomerId = message.Request.User.CustomerId,
                    Type = EmailMessageSendType.AdminNotifyMessage
                });
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "{EMessage}", e.Message);
            // A 200 ms pause on the handler thread comes before the rethrow, so the failure
            // reaches the message-handling caller only after this delay.
            Thread.Sleep(200);
            throw;
        }
    }
}
