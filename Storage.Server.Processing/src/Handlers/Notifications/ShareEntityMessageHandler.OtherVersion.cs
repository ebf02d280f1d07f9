/*
 * Emails every recipient of a ShareEntityMessage about each shared item. Handle resolves the
 * customer's notification sender and gathers recipients from the explicit user ids plus the
 * members of the listed roles. It removes duplicates, loads the users and skips those without an
 * email. For each recipient, GetMimeMessages builds one HTML MimeMessage per shared id, filling
 * localized templates with the item name, a link, the logo and a rights description from
 * GetRigths. Each message is then queued in the SMTP outbox under the sender's email id.
 */
using System.Net;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using MimeKit;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Events;
using Storage.Server.Services.Impl.Helpers;

namespace Storage.Server.Processing.Handlers.Notifications;

/// <summary>
/// Обработчик сообщения приглашения
/// </summary>
public sealed class ShareEntityMessageHandler : IMessageHandler<ShareEntityMessage>
{
    /// <summary>
    /// Supplies base URLs, logo markup, subject and body templates, and the localized rights texts
    /// used by GetRigths.
    /// </summary>
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IDocumentService _documentService;
    private readonly IProjectRepository _projectRepository;
    /// <summary>
    /// Resolves event names for the Event entity type.
    /// </summary>
    private readonly ICalendarService _calendarService;
    /// <summary>
    /// Expands each role id in the request into its member user ids.
    /// </summary>
    private readonly IRoleService _roleService;
    private readonly IDirectoryService _directoryService;
    private readonly IEmailNotifyService _emailNotifyService;
    private readonly ILogger _logger;
    private readonly IEmailMessageOutboxService _emailMessageOutboxService;
    /// <summary>
    /// Resolves the address shown for the ManualMailersList entity type.
    /// </summary>
    private readonly IUserEmailService _userEmailService;
    /// <summary>
    /// Loads the recipient users from the merged and de-duplicated id list.
    /// </summary>
    private readonly IUserRepository _userRepository;

    

    public ShareEntityMessageHandler(
        IMessageSettingsService messageSettingsService,
        ILoggerFactory loggerFactory,
        IDocumentService documentService,
        IProjectRepository projectRepository,
        ICalendarService calendarService,
        IRoleService roleService,
        IDirectoryService directoryService,
        IEmailNotifyService emailNotifyService,
        IEmailMessageOutboxService emailMessageOutboxService,
        IUserEmailService userEmailService,
        IUserRepository userRepository)
    {
        _messageSettingsService = messageSettingsService;
        _documentService = documentService;
        _projectRepository = projectRepository;
        _calendarService = calendarService;
        _roleService = roleService;
        _directoryService = directoryService;
        _emailNotifyService = emailNotifyService;
        _emailMessageOutboxService = emailMessageOutboxService;
        _userEmailService = userEmailService;
        _userRepository = userRepository;
        _logger = loggerFactory.CreateLogger<ShareEntityMessageHandler>();
    }
    
    /// <summary>
    /// Builds one message per id in Request.Ids, each with the same from and to addresses. The type
    /// name, URL and keys are reset for each id, while the logo is kept across ids.
    /// </summary>
    private List<MimeMessage> GetMimeMessages(ShareEntityMessage message, MailboxAddress from, MailboxAddress to)
    {
        var resultMessages = new List<MimeMessage>();
        ShareEntityRequest request = message.Request;
        var user = request.User;
        // Declared outside the loop. All ids share one EntityType, so for projects every message
        // gets the projects logo once the first one sets it.
        var logo = EmailTemplatesHelper.EmailLogo(_messageSettingsService);
        foreach (long id in message.Request.Ids)
        {
            // The enum name is the fallback display name when the lookup finds nothing or the type
            // has no case below.
            var typeName = message.Request.EntityType.ToString();
            var url = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
            var group = "Notification";
            var keyType = "ShareDefault";

            switch (request.EntityType)
            {
                // Events keep the ShareDefault template and link to the calendar base URL without
                // the id.
                case EntityTypes.Event:
                    url = _messageSettingsService.GetDefault(MessageKeys.CalendarUrl, MessageKeys.CalendarUrlDefault);
                    typeName = _calendarService.GetByIds(new List<long> { id }).FirstOrDefault()?.Name ?? typeName;
                    break;
                case EntityTypes.Folder:
                    keyType = "ShareFolder";
                    // For folder id 42 the link becomes "<site url>/docs/42".
                    url = $"{url}/docs/{id}";
                    typeName = _directoryService.GetDirectory(id)?.Name ?? typeName;
                    break;
                case EntityTypes.Document:
                    keyType = "ShareDocument";
                    url = $"{url}/doc.html?id={id}";
                    // GetDocuments takes a list, so the id is wrapped, and a missing document
                    // leaves the fallback name in place.
                    var doc = _documentService.GetDocuments(new List<long> { id }).FirstOrDefault();
                    if (doc != null)
                    {
                        typeName = doc.Name;
                    }
                    break;
                case EntityTypes.Project:
                    keyType = "ShareProject";
                    // Project shares use the projects logo and a link such as "<projects
                    // url>/folders/42".
                    logo = EmailTemplatesHelper.GetProjectsLogo(_messageSettingsService);
                    url = _messageSettingsService.GetDefault(MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault);
                    url = $"{url}/folders/{id}";
                    var project = _projectRepository.GetByIds(new List<long> { id }).FirstOrDefault();
                    if (project != null)
                    {
                        typeName = project.Name;
                    }
                    break;
                // When the mailer list address is found, it becomes the displayed name and the
                // link becomes the mail URL. Otherwise both the enum name and the site URL remain,
                // with the ShareDefault template.
                case EntityTypes.ManualMailersList:
                    var email = _userEmailService.GetEmail(id);
                    if (email != null)
                    {
                        typeName = email.Email;
                        url = _messageSettingsService.GetDefault(MessageKeys.MailUrl, MessageKeys.MailUrlDefault);
                    }
                    break;
            }
            // For a document this yields "Notification.ShareDocument.Subject", and the variable is
            // then reused for the ".Html" key.
            var subject = $"{group}.{keyType}.Subject";
            // Поиск тем сообщения
            var titleMail = _messageSettingsService.GetDefault(subject, $"Ключ не найден {subject}");
            subject = $"{group}.{keyType}.Html";
            // Поиск шаблона сообщения
            var bodyMail = _messageSettingsService.GetDefault(subject, $"Ключ не найден {titleMail}");

            // Only {{type}} is filled in the subject. In the body the user name and entity name
            // are HTML-encoded, while the logo markup, URL and rights text are inserted as they
            // are.
            titleMail = titleMail.Replace("{{type}}", typeName);
            bodyMail = bodyMail.Replace("{{logo}}", logo);
            bodyMail = bodyMail.Replace("{{name}}", WebUtility.HtmlEncode(user.Contact.GetFullName()));
            bodyMail = bodyMail.Replace("{{url}}", url);
            bodyMail = bodyMail.Replace("{{entityname}}", WebUtility.HtmlEncode(typeName));
            // The rights text depends only on the request, so every message in this call carries
            // the same value.
            var rightsStr = GetRigths(request);
            // The placeholder is spelled {{rigths}}, so templates must use that exact token for
            // the rights text to appear.
            bodyMail = bodyMail.Replace("{{rigths}}", rightsStr);
            var mimeMessage = new MimeMessage();
            mimeMessage.Subject = titleMail;

            mimeMessage.From.Add(from);
            mimeMessage.To.Add(to);

            // The body is HTML only, assembled by MimeKit's BodyBuilder.
            var bodyBuilder = new BodyBuilder();

            bodyBuilder.HtmlBody = bodyMail;
            mimeMessage.Body = bodyBuilder.ToMessageBody();

            resultMessages.Add(mimeMessage);
        }
        


        return resultMessages;
    }

    /// <summary>
    /// Maps the request's access type to display text. A value equal to one of the six named cases
    /// gets that single localized text. Any other value, such as a combination of flags, goes to
    /// the default branch, which collects the text for each flag that HasFlag reports as set.
    /// </summary>
    private string GetRigths(ShareEntityRequest request)
    {
        string rightsStr;
        switch (request.Type)
        {
            case AccessType.Full:
                rightsStr = _messageSettingsService.GetDefault("AccessType.Full", "Полный доступ");
                break;
            case AccessType.Read:
                rightsStr = _messageSettingsService.GetDefault("AccessType.Read", "Доступ на чтение");
                break;
            case AccessType.Comment:
                rightsStr = _messageSettingsService.GetDefault("AccessType.Comment", "Доступ на комментирование");
                break;
            case AccessType.Write:
                rightsStr = _messageSettingsService.GetDefault("AccessType.Write", "Доступ на запись");
                break;
            case AccessType.Delete:
                rightsStr = _messageSettingsService.GetDefault("AccessType.Delete", "Доступ на удаление");
                break;
            case AccessType.FreeBusy:
                rightsStr = _messageSettingsService.GetDefault("AccessType.FreeBusy", "Просмотр занятости");
                break;
            default:
                List<string> rightsList = new List<string>();
                // OnlyUpload, FullInternal and the lock-group flags are added as literal names
                // rather than localized texts.
                if (request.Type.HasFlag(AccessType.OnlyUpload))
                {
                    rightsList.Add("OnlyUpload");
                }

                if (request.Type.HasFlag(AccessType.Full))
                {
                    rightsList.Add(_messageSettingsService.GetDefault("AccessType.Full", "Полный доступ"));
                }

                if (request.Type.HasFlag(AccessType.Read))
                {
                    rightsList.Add(_messageSettingsService.GetDefault("AccessType.Read", "Доступ на чтение"));
                }

                if (request.Type.HasFlag(AccessType.Comment))
                {
                    rightsList.Add(_messageSettingsService.GetDefault("AccessType.Comment", "Доступ на комментирование"));
                }

                if (request.Type.HasFlag(AccessType.Write))
                {
                    rightsList.Add(_messageSettingsService.GetDefault("AccessType.Write", "Доступ на запись"));
                }
                
                if (request.Type.HasFlag(AccessType.Delete))
                {
                    rightsList.Add(_messageSettingsService.GetDefault("AccessType.Delete", "Доступ на удаление"));
                }
                
                if (request.Type.HasFlag(AccessType.FullInternal))
                {
                    rightsList.Add("FullInternal");
                }
                
                // The lock-group flags are examined only when Type's numeric value is at least
                // that of Lock.
                if (request.Type >= AccessType.Lock)
                {
                    if (request.Type.HasFlag(AccessType.Lock))
                    {
                        rightsList.Add("Lock");
                    }
                    if (request.Type.HasFlag(AccessType.Deny))
                    {
                        rightsList.Add("Deny");
                    }
                    if (request.Type.HasFlag(AccessType.LockCopy))
                    {
                        rightsList.Add("LockCopy");
                    }
                    if (request.Type.HasFlag(AccessType.LockDownload))
                    {
                        rightsList.Add("LockDownload");
                    }
                    if (request.Type.HasFlag(AccessType.LockPrint))
                    {
                        rightsList.Add("LockPrint");
                    }
                }
                
                // The collected texts are joined with a comma and no space, e.g. two texts A and B
                // give "A,B". If none matched, the enum's own ToString is used.
                if (rightsList.FastAny())
                {
                    rightsStr = string.Join(",", rightsList);
                }
                else
                {
                    rightsStr = request.Type.ToString();
                }
                
                break;
        }

        return rightsStr;
    }

    /// <summary>
    /// <see cref="IMessageHandler{T}.Handle"/>
    /// </summary>
    public void Handle(ShareEntityMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        try
        {
            // The sender mailbox is resolved per customer of the user who made the share request.
            UserEmail? sendUser = _emailNotifyService.GetSendUser(message.Request.User.CustomerId);
            
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("ShareEntityMessage fo userId {UserEmail}", message.Request.User.Email);
            }

            // With no notification user configured, the handler logs an error and returns
            // normally, so no email is queued and nothing is thrown.
            if (sendUser is null)
            {
                _logger.LogError("Please setup notification user for customerId{UserCustomerId};ShareEntityMessage fo userId {UserEmail}", message.Request.User.CustomerId, message.Request.User.Email);
                return;
            }

            var from = new MailboxAddress(sendUser.Name, sendUser.Email);
            // Recipients start from UserIds, or from an empty list when UserIds is null, and the
            // members of each listed role are appended to them.
            var emailsByUser = message.Request.UserIds ?? new List<long>();
            if (message.Request.RoleIds != null)
            {
                foreach (long roleId in message.Request.RoleIds)
                {
                    emailsByUser.AddRange(_roleService.GetUserIds(roleId));
                }
            }

            // Distinct ensures that a user named directly and also through a role, or through two
            // roles, gets only one set of messages.
            emailsByUser = emailsByUser.Distinct().ToList();

            // The ids are resolved through the user repository to user records.
            var users = _userRepository.GetByIds(emailsByUser);
            
            foreach (var user in users)
            {
                // Null entries and users with a blank email are skipped without logging.
                if (user is not null && !string.IsNullOrWhiteSpace(user.Email))
                {
                    // Each recipient receives one message per shared id, e.g. two ids and three
                    // recipients queue six messages.
                    var mimeMessages = GetMimeMessages(message, from, new MailboxAddress(user.Contact.GetFullName(), user.Email));
            
                    foreach (MimeMessage email in mimeMessages)
                    {
                        // Messages are queued in the outbox with the sender's Id as EmailId, the
                        // customer id and the SharingNotification send type.
                        _emailMessageOutboxService.EnqueueSmtpSend(email, new EnqueueSmtpSendRequest
                        {
                            EmailId = sendUser.Id,
                            CustomerId = message.Request.User.CustomerId,
                            Type = EmailMessageSendType.SharingNotification
                        });                        
                    }
                }
            }
        }
        catch (Exception e)
        {
            // The exception is logged, the thread then pauses for 200 ms, and the exception is
            // rethrown so the caller still sees the failure.
            _logger.LogError(e, "{EMessage}", e.Message);
            Thread.Sleep(200);
            throw;
        }
    }
}
