/*
 * Handles a document mention request by emailing and creating a task for each listed user who can
 * read the document. Handle resolves the document, then builds the document link and serializes
 * the request once. It loads the users, keeps those with read rights, and resolves the customer's
 * default sender. For each remaining user it queues an SMTP message when the user has an email
 * address, and always saves a SendNotificationEmail task.
 */
using System.Net;
using Bsa.Msa.Common.Services.MessageHandling;
using MimeKit;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Dal.Emails.Filters;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Processing.Handlers.Notifications;

#pragma warning disable CS1591

/// <summary>
/// Обработчик ассинхронного события отправки разрешения доступа
/// </summary>
public sealed class DocumentServerActionMessageHandler : IMessageHandler<DocumentServerActionRequest>
{
    private readonly IEmailNotifyService _emailNotifyService;
    private readonly IEmailMessageOutboxService _emailService;
    private readonly IUserRepository _userRepository;
    private readonly IDocumentService _documentService;
    private readonly ITaskRepository _taskRepository;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IMimeMessageBuilder _mimeMessageBuilder;
    
    public DocumentServerActionMessageHandler(
        IEmailNotifyService emailNotifyService,
        IEmailMessageOutboxService emailService,
        IUserRepository userRepository,
        IDocumentService documentService,
        ITaskRepository taskRepository,
        IMessageSettingsService messageSettingsService,
        IMimeMessageBuilder mimeMessageBuilder)
    {
        _emailNotifyService = emailNotifyService;
        _emailService = emailService;
        _userRepository = userRepository;
        _documentService = documentService;
        _taskRepository = taskRepository;
        _messageSettingsService = messageSettingsService;
        _mimeMessageBuilder = mimeMessageBuilder;
    }

    public void Handle(DocumentServerActionRequest message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // The single-id list is reused for the per-user rights check below.
        var docIds = new List<long>() { message.DocumentId };
        
        var doc = _documentService.GetDocuments(docIds).FirstOrDefault();

        // A missing document fails the whole message before any user is looked up.
        if (doc == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Document not found {message.DocumentId}");
        }
        
        // The configured site URL, or its default, with /doc.html?id= and the document id
        // appended; document 42 gives .../doc.html?id=42.
        var subDomain = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault) + $"/doc.html?id={doc.Id}";
        // Serialized once, so every user's task stores the same JSON of the full request.
        var jsonObj = JsonConvert.SerializeObject(message);

        // Users without read rights to this document get neither an email nor a task.
        var users = _userRepository.GetByIds(message.UserIds)
            .Where(x => _documentService.HasRightsToDocuments(x, AccessType.Read, docIds).Contains(doc.Id))
            .ToList();
        // One sender mailbox per customer is used as the From address and as EmailId for every
        // queued email.
        var defaultEmailSender = _emailNotifyService.GetSendUser(message.User.CustomerId);
        
        var taskList = new List<UserTask>();
        foreach (var user in users)
        {
            // A blank email skips only the mail; the task below is still saved for that user.
            if (!string.IsNullOrWhiteSpace(user.Email))
            {
                // Each of body text, HTML body and subject comes from message settings when
                // configured, otherwise from a built-in fallback.
                var body = _messageSettingsService.GetByKey($"{MessageSettingsTypeEnum.DocumentMentionNotification}|BodyText") ?? message.Message;
                // The fallback HTML encodes the comment text, link and document name so they
                // cannot break the markup.
                var bodyHtml = _messageSettingsService.GetByKey($"{MessageSettingsTypeEnum.DocumentMentionNotification}|BodyHtml") ?? $"<html><body><p>{WebUtility.HtmlEncode(message.Message)}</p><br><p><a href='{WebUtility.HtmlEncode(subDomain)}'>{WebUtility.HtmlEncode(doc.Name)}</a></p></body></html>";

                var subject = _messageSettingsService.GetByKey($"{MessageSettingsTypeEnum.DocumentMentionNotification}|Subject") ?? "Добавлен комментарий к документу";
                // Sender and recipient are given empty display names.
                var msg = _mimeMessageBuilder.Create(subject, body, bodyHtml, new MailboxAddress(string.Empty, defaultEmailSender.Email), new MailboxAddress(string.Empty, user.Email));
                
                // The mail is queued in the outbox for SMTP sending rather than sent here, tagged
                // with customer and send type.
                _emailService.EnqueueSmtpSend(msg, new EnqueueSmtpSendRequest
                {
                    EmailId = defaultEmailSender.Id,
                    CustomerId = message.User.CustomerId,
                    Type = EmailMessageSendType.DocumentMentionNotification
                });
            }
            
            //создаем задание на отправку
            taskList.Add(_taskRepository.Save(new UserTask()
            {
                OwnerId = message.User.Id,
                Type = UserTaskType.SendNotificationEmail,
                Status = UserTaskStatus.NotStarted,
                Json = jsonObj,
                UserId = user.Id
            }));
        }
    }
}
