/*
 * Builds localized sharing emails together with a readable description of the access rights
 * granted. GetMimeMessages creates one MIME message per shared id, choosing the template suffix,
 * link and display name from the request's entity type. It fills the template placeholders and
 * calls GetRigths for the access text, and every message uses the same sender, recipient and
 * culture passed in. GetRigths maps an access type to localized text, listing each set flag for
 * combined values. Handle throws ArgumentNullException on a null message and does nothing further.
 */
using System.Net;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using MimeKit;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Events;
using Storage.Server.Services.Impl.Helpers;

namespace Storage.Server.Processing.Handlers.Notifications;

public sealed class ShareEntityMessageHandler(IMessageSettingsService messageSettingsService, ILoggerFactory loggerFactory,
    IDocumentService documentService, IProjectRepository projectRepository, ICalendarService calendarService, 
    IRoleService roleService, IDirectoryService directoryService, IEmailNotifyService emailNotifyService,
    IEmailMessageOutboxService emailMessageOutboxService, IUserEmailService userEmailService, IUserRepository userRepository
    ) : IMessageHandler<ShareEntityMessage>
{
    private readonly IMessageSettingsService _messageSettingsService = messageSettingsService;
    private readonly IDocumentService _documentService = documentService;
    private readonly IProjectRepository _projectRepository = projectRepository;
    private readonly ICalendarService _calendarService = calendarService;
    private readonly IRoleService _roleService = roleService;
    private readonly IDirectoryService _directoryService = directoryService;
    private readonly IEmailNotifyService _emailNotifyService = emailNotifyService;
    private readonly ILogger _logger = loggerFactory.CreateLogger<ShareEntityMessageHandler>();
    private readonly IEmailMessageOutboxService _emailMessageOutboxService = emailMessageOutboxService;
    private readonly IUserEmailService _userEmailService = userEmailService;
    private readonly IUserRepository _userRepository = userRepository;

    /// <summary>
    /// Returns one message per id in Request.Ids, so an empty id list gives an empty list.
    /// EntityType belongs to the request, so every iteration takes the same switch branch. The
    /// logo, set once before the loop, is replaced by the projects logo at the first project id and
    /// stays that way.
    /// </summary>
    private List<MimeMessage> GetMimeMessages(ShareEntityMessage message, MailboxAddress from, MailboxAddress to, string culture)
    {
        List<MimeMessage> list = new();

        ShareEntityRequest request = message.Request;

        User user = request.User;

        string emailLogo = EmailTemplatesHelper.EmailLogo(_messageSettingsService);

        foreach (long id in message.Request.Ids)
        {
            // These are the per-id defaults: the enum name as display name, the site URL as link
            // and the ShareDefault template. They are kept when the type matches no case or the
            // entity is not found.
            string entityTypeName = message.Request.EntityType.ToString();
            string url = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);

            string prefix = "Notification";
            string suffix = "ShareDefault";
            switch (message.Request.EntityType)
            {
                case EntityTypes.Calendar:
                    // Calendars keep the ShareDefault template and link to the calendar URL
                    // setting itself, without the id. The name comes from the first calendar
                    // returned for the id, or stays the enum name.
                    url = _messageSettingsService.GetDefault(MessageKeys.CalendarUrl, MessageKeys.CalendarUrlDefault);
                    entityTypeName = _calendarService.GetByIds(new List<long> { id}).FirstOrDefault()?.Name ?? entityTypeName;
                    break;
                case EntityTypes.Directory:
                    suffix = "ShareFolder";
                    // For id 42 the link becomes {site}/docs/42. A missing directory keeps the
                    // enum name.
                    url = $"{url}/docs/{id}";
                    entityTypeName = _directoryService.GetDirectory(id)?.Name ?? entityTypeName;
                    break;
                case EntityTypes.Document:
                    suffix = "ShareDocument";
                    // For id 42 the link becomes {site}/doc.html?id=42.
                    url = $"{url}/doc.html?id={id}";
                    DocumentInfo? doc = _documentService.GetDocuments(new List<long> { id }).FirstOrDefault();
                    if (doc != null)
                    {
                        entityTypeName = doc.Name;
                    }
                    break;
                case EntityTypes.Project:
                    suffix = "ShareProject";
                    emailLogo = EmailTemplatesHelper.GetProjectsLogo(_messageSettingsService);
                    // The ProjectsUrl setting replaces the site URL, giving
                    // {projects}/folders/{id}.
                    url = _messageSettingsService.GetDefault(MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault);
                    url = $"{url}/folders/{id}";
                    Project? project = _projectRepository.GetByIds(new List<long> { id }).FirstOrDefault();
                    if (project != null)
                    {
                        entityTypeName = project.Name;
                    }
                    break;
                case EntityTypes.UserEmail:
                    // The mailbox address as display name and the mail URL are used only when the
                    // mailbox is found. Otherwise the site URL and the enum name remain, still
                    // under ShareDefault.
                    UserEmail? userEmail = _userEmailService.GetEmail(id);
                    if (userEmail != null)
                    {
                        entityTypeName = userEmail.Email;
                        url = _messageSettingsService.GetDefault(MessageKeys.MailUrl, MessageKeys.MailUrlDefault);
                    }
                    break;
            }

            // Keys follow the pattern Notification.{suffix}.Subject and .Html, for example
            // Notification.ShareDocument.Html. A missing key yields a fallback text naming the
            // key.
            string subjectKey = prefix + "." + suffix + ".Subject";
            string subject = _messageSettingsService.GetDefault(subjectKey, "Ключ не найден " + subjectKey, culture);

            string bodyKey = prefix + "." + suffix + ".Html";
            string body = _messageSettingsService.GetDefault(bodyKey, "Ключ не найден " + bodyKey, culture);

            // The subject takes the raw entity name, while the name values placed in the HTML body
            // are encoded. The logo and URL go in unencoded.
            subject = subject.Replace("{{type}}", entityTypeName);

            body = body.Replace("{{logo}}", emailLogo);
            body = body.Replace("{{name}}", WebUtility.HtmlEncode(user.Contact.GetFullName()));
            body = body.Replace("{{url}}", url);
            body = body.Replace("{{entityname}}", WebUtility.HtmlEncode(entityTypeName));

            // The rights text depends only on the request and the culture, so it is the same for
            // every id. It fills the {{rigths}} placeholder.
            string rigths = GetRigths(request, culture);
            body = body.Replace("{{rigths}}", rigths);

            // Every message gets the same from and to mailboxes and a body built as HTML only.
            MimeMessage mimeMessage = new MimeMessage();
            mimeMessage.Subject = subject;
            mimeMessage.From.Add(from);
            mimeMessage.To.Add(to);
            BodyBuilder builder = new() { HtmlBody = body };
            mimeMessage.Body = builder.ToMessageBody();
            
            list.Add(mimeMessage);
        }

        return list;
    }

    /// <summary>
    /// Returns the access description. A single-valued type maps to its localized text, and the
    /// default branch handles combined or other values, with the enum's ToString as the last
    /// fallback.
    /// </summary>
    private string GetRigths(ShareEntityRequest request, string culture)
    {
        string rigths = request.Type.ToString();
        switch (request.Type)
        {
            // These cases match only an exact value, so a combined value such as Read with Write
            // falls through to the default branch.
            case AccessType.FreeBusy:
                rigths = _messageSettingsService.GetDefault("AccessType.FreeBusy", "Просмотр занятости", culture);
                break;
            case AccessType.Read:
                rigths = _messageSettingsService.GetDefault("AccessType.Read", "Доступ на чтение", culture);
                break;
            case AccessType.Comment:
                rigths = _messageSettingsService.GetDefault("AccessType.Comment", "Доступ на комментирование", culture);
                break;
            case AccessType.Write:
                rigths = _messageSettingsService.GetDefault("AccessType.Write", "Доступ на запись", culture);
                break;
            case AccessType.Delete:
                rigths = _messageSettingsService.GetDefault("AccessType.Delete", "Доступ на удаление", culture);
                break;
            case AccessType.Full:
                rigths = _messageSettingsService.GetDefault("AccessType.Full", "Полный доступ", culture);
                break;
            default:
                // Collects one entry per set flag, in a fixed order. Full, Read, Comment, Write
                // and Delete use localized texts, and the other flags use their enum names. For
                // Read combined with Write, the result is the localized Read and Write texts
                // joined by a comma with no space.
                List<string> strings = new List<string>();
                if (request.Type.HasFlag(AccessType.OnlyUpload))
                {
                    strings.Add("OnlyUpload");
                }
                if (request.Type.HasFlag(AccessType.Full))
                {
                    strings.Add(_messageSettingsService.GetDefault("AccessType.Full", "Полный доступ", culture));
                }
                if (request.Type.HasFlag(AccessType.Read))
                {
                    strings.Add(_messageSettingsService.GetDefault("AccessType.Read", "Доступ на чтение", culture));
                }
                if (request.Type.HasFlag(AccessType.Comment))
                {
                    strings.Add(_messageSettingsService.GetDefault("AccessType.Comment", "Доступ на комментирование", culture));
                }
                if (request.Type.HasFlag(AccessType.Write))
                {
                    strings.Add(_messageSettingsService.GetDefault("AccessType.Write", "Доступ на запись", culture));
                }
                if (request.Type.HasFlag(AccessType.Delete))
                {
                    strings.Add(_messageSettingsService.GetDefault("AccessType.Delete", "Доступ на удаление", culture));
                }
                if (request.Type.HasFlag(AccessType.FullInternal))
                {
                    strings.Add("FullInternal");
                }

                // The lock-family flags are checked only when the numeric value is at least Lock,
                // which relies on the enum's ordering.
                if (request.Type >= AccessType.Lock)
                {
                    if (request.Type.HasFlag(AccessType.Lock))
                    {
                        strings.Add("Lock");
                    }
                    if (request.Type.HasFlag(AccessType.Deny))
                    {
                        strings.Add("Deny");
                    }
                    if (request.Type.HasFlag(AccessType.LockCopy))
                    {
                        strings.Add("LockCopy");
                    }
                    if (request.Type.HasFlag(AccessType.LockDownload))
                    {
                        strings.Add("LockDownload");
                    }
                    if (request.Type.HasFlag(AccessType.LockPrint))
                    {
                        strings.Add("LockPrint");
                    }
                }
                
                // When none of the checked flags is set, the list stays empty and the ToString
                // value is returned.
                if (strings.FastAny())
                {
                    rigths = string.Join(",", strings);
                }
                break;
        }

        return rigths;
    }

    public void Handle(ShareEntityMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
    }
}
