/*
 * Notifies users about an action on a document by email and records a user task for each of them.
 * Handle loads the document and keeps only the requested users who may read it. For each such user
 * it builds a localized email from message settings, queues it for SMTP sending from the
 * customer's sending mailbox, and saves a SendNotificationEmail task holding the request as JSON.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Dal.Auth;
using Storage.Server.Contracts.Emails;
using System.Net;
using Newtonsoft.Json;
using Storage.Server.Common.Exceptions;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using DocumentAccess = Storage.Server.Contracts.AccessType;

namespace Storage.Server.Processing.Handlers.Notifications
{
    public sealed class DocumentServerActionMessageHandler : IMessageHandler<DocumentServerActionRequest>
    {
        private readonly IEmailNotifyService _emailNotifyService;
        private readonly IEmailMessageOutboxService _emailService;
        private readonly IUserRepository _userRepository;
        private readonly IDocumentService _documentService;
        private readonly ITaskRepository _taskRepository;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IMimeMessageBuilder _mimeMessageBuilder;

        public DocumentServerActionMessageHandler(IEmailNotifyService emailNotifyService,
            IEmailMessageOutboxService emailService,
            IUserRepository userRepository,
            IDocumentService documentService ,
            ITaskRepository taskRepository,
            IMessageSettingsService messageSettingsService,
            IMimeMessageBuilder mimeMessageBuilder)
        {
            _emailNotifyService = emailNotifyService;
            _emailService = emailService;  
            _userRepository = userRepository;
            _documentService = documentService;
            _messageSettingsService = messageSettingsService;
            _taskRepository = taskRepository;
            _mimeMessageBuilder = mimeMessageBuilder;
		}

        public void Handle(DocumentServerActionRequest message)
        {
            ArgumentNullException.ThrowIfNull(message);

            var docIds = new List<long> { message.DocumentId };
            var doc = _documentService.GetDocuments(docIds).FirstOrDefault();
            // A missing document aborts the whole message with a NotFound ApiException before any
            // user is looked at.
            if (doc == null) throw new ApiException(ApiStatusCode.NotFound, $"Document not found {message.DocumentId}");

            var siteUrl = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
            // For a document with id 42 the link is the configured site URL followed by
            // /doc.html?id=42; only the fallback HTML body uses it.
            var docLink = siteUrl + $"/doc.html?id={doc.Id}";
            // Serialized once and stored unchanged in every user's task.
            var jsonData = JsonConvert.SerializeObject(message);

            // Rights are checked per user against a one-item id list, and a user is kept only if
            // the returned ids contain this document; users without read access get neither an
            // email nor a task.
            var forUsers = _userRepository.GetByIds(message.UserIds)
                .Where(x => _documentService.HasRightsToDocuments(x, DocumentAccess.Read, docIds).Contains(doc.Id))
                .ToList();

            // The sender mailbox is chosen by the acting user's customer, not per recipient, and
            // its Id becomes the EmailId of every queued send.
            var user = _emailNotifyService.GetSendUser(message.User.CustomerId);

            var tasks = new List<UserTask>();
            foreach (var forUser in forUsers)
            {
                // Users without an email address skip only the email; the task below is still
                // saved for them.
                if (!String.IsNullOrWhiteSpace(forUser.Email))
                {
                    var culture = forUser.Culture;
                        
                    var bodyText = _messageSettingsService.GetByKey($"{MessageSettingsType.DocumentServerActionMessage}|BodyText", culture);
                    var bodyHtml = _messageSettingsService.GetByKey($"{MessageSettingsType.DocumentServerActionMessage}|BodyHtml", culture);
                    // Unlike the two bodies, the subject lookup is given fallback texts, so it
                    // never falls back to the message text.
                    var subject = _messageSettingsService.GetLocalized($"{MessageSettingsType.DocumentServerActionMessage}|Subject",culture, 
                        "Добавлен комментарий к документу","A comment was added to the document");
                        
                    // When no body settings exist, the plain text falls back to the raw message.
                    // The HTML falls back to a page with the message and document name
                    // HTML-encoded, so their content shows as text rather than markup.
                    bodyText ??= message.Message;
                    bodyHtml ??= @$"<html><body><p>{WebUtility.HtmlEncode(message.Message)}</p><br><p><a href='{docLink}'>{WebUtility.HtmlEncode(doc.Name)}</a></p></body></html>";

                    var mime = _mimeMessageBuilder.Create(
                        subject: subject,
                        plainText: bodyText,
                        htmlText: bodyHtml,
                        from: new MimeKit.MailboxAddress(string.Empty, user.Email),
                        to: new MimeKit.MailboxAddress(string.Empty, forUser.Email),
                        null);

                    _emailService.EnqueueSmtpSend(mime, new EnqueueSmtpSendRequest
                        {
                            EmailId = user.Id,
                            CustomerId = (long?)message.User.CustomerId,
                            Type = EmailMessageSendType.Message
                        });
                }

                tasks.Add(_taskRepository.Save(new UserTask()
                {
                    OwnerId = message.User.Id,
                    Type = UserTaskType.SendNotificationEmail,
                    Status = UserTaskStatus.New,
                    Json = jsonData,
                    UserId = forUser.Id,
                }));
            }
        }
    }
}
