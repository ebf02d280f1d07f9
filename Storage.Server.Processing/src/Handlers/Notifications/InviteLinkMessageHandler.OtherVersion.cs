/*
 * Turns an InviteLinkMessage into one HTML invite email and queues it for SMTP delivery. Handle
 * first resolves the notification sender for the inviting user's customer, and without one it logs
 * an error and stops. GetSendEmailMessage then chooses a template key and a link from the linked
 * entity's type and looks up the entity's display name. It fills the localized subject and body
 * templates and returns the message. Handle converts each returned message through the MIME
 * builder and enqueues it under the sender's email id.
 */
using System.Net;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using MimeKit;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Impl.Helpers;

namespace Storage.Server.Processing.Handlers.Notifications;

/// <summary>
/// Обработчик приглашения исполнителя
/// </summary>
public sealed class InviteLinkMessageHandler : IMessageHandler<InviteLinkMessage>
{
    /// <summary>
    /// Supplies the site and projects base URLs, the logo markup and the localized subject and body
    /// templates read by GetSendEmailMessage.
    /// </summary>
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IDocumentService _documentService;
    private readonly IProjectRepository _projectRepository;
    private readonly IDirectoryService _directoryService;
    private readonly IEmailNotifyService _emailNotifyService;
    private readonly IEmailMessageOutboxService _emailMessageOutboxService;
    /// <summary>
    /// Converts the built EmailMessage into a MimeMessage in Handle, just before it is enqueued.
    /// </summary>
    private readonly IMimeMessageBuilder _mimeMessageBuilder;
    private readonly ILogger _logger;

    

    public InviteLinkMessageHandler(
        IMessageSettingsService messageSettingsService,
        ILoggerFactory loggerFactory,
        IDocumentService documentService,
        IProjectRepository projectRepository,
        IDirectoryService directoryService,
        IEmailNotifyService emailNotifyService,
        IEmailMessageOutboxService emailMessageOutboxService,
        IMimeMessageBuilder mimeMessageBuilder)
    {
        _messageSettingsService = messageSettingsService;
        _documentService = documentService;
        _projectRepository = projectRepository;
        _directoryService = directoryService;
        _emailNotifyService = emailNotifyService;
        _emailMessageOutboxService = emailMessageOutboxService;
        _mimeMessageBuilder = mimeMessageBuilder;
        // The logger is created from the factory with this handler's type as its category.
        _logger = loggerFactory.CreateLogger<InviteLinkMessageHandler>();
    }
    
    /// <summary>
    /// Builds one invite email for the link item, addressed from the customer's notification user to
    /// ToUser (else the inviting user); the list always holds exactly one message.
    /// </summary>
    private List<EmailMessage> GetSendEmailMessage(InviteLinkMessage message, UserEmail customerUser)
    {
        List<EmailMessage> resultMessages = new List<EmailMessage>();

        // The inviting user gives the template culture, the name shown in the body and the
        // recipient used when ToUser is null.
        var user = message.User;
        
        // Built from the customer's notification user and assigned to From below, so the invite is
        // sent from that mailbox.
        var to = new EmailMessageAddress(customerUser.Email) { Name = customerUser.Name};
        // Default logo markup, which the Project case replaces with the projects logo.
        var logo = EmailTemplatesHelper.EmailLogo(_messageSettingsService);
        
            // The enum name is the fallback display name when the entity lookup returns nothing or
            // the type has no case below.
            var typeName = message.LinkItem.EntityType.ToString();
            var url = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);
            
            
           
            // For any entity type other than Folder, Document or Project, the keys stay
            // Notification.ShareDefault and the link stays the bare site URL.
            var group = "Notification";
            var keyType = "ShareDefault";

            switch (message.LinkItem.EntityType)
            {
                case EntityTypes.Folder:
                    keyType = "ShareFolder";
                    // For folder id 42 the link becomes "<site url>/docs/42", and the directory
                    // name replaces the fallback name when the directory is found.
                    url = $"{url}/docs/{message.LinkItem.EntityId}";
                    typeName = _directoryService.GetDirectory(message.LinkItem.EntityId)?.Name ?? typeName;
                    break;
                case EntityTypes.Document:
                    keyType = "ShareDocument";
                    url = $"{url}/doc.html?id={message.LinkItem.EntityId}";
                    // GetDocuments takes a list, so the single id is wrapped, and FirstOrDefault
                    // gives null when nothing matches.
                    var doc = _documentService.GetDocuments(new List<long> { message.LinkItem.EntityId }).FirstOrDefault();
                    if (doc != null)
                    {
                        typeName = doc.Name;
                    }
                    break;
                case EntityTypes.Project:
                    keyType = "ShareProject";
                    // Project invites use the projects logo and a link built from the projects
                    // base URL rather than the site URL, e.g. "<projects url>/folders/42".
                    logo = EmailTemplatesHelper.GetProjectsLogo(_messageSettingsService);
                    url = _messageSettingsService.GetDefault(MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault);
                    url = $"{url}/folders/{message.LinkItem.EntityId}";
                    var project = _projectRepository.GetByIds(new List<long> { message.LinkItem.EntityId }).FirstOrDefault();
                    if (project != null)
                    {
                        typeName = project.Name;
                    }
                    break;
            }
            // A null or empty Culture falls back to CultureConst.Default, and the chosen culture
            // is passed to both template lookups.
            var culture = string.IsNullOrEmpty(user.Culture) ? CultureConst.Default : user.Culture;
            // For a folder this yields "Notification.ShareFolder.Subject", and the same variable
            // is then reused to build the ".Html" key.
            var subject = $"{group}.{keyType}.Subject";
            // Поиск тем сообщения
            var titleMail = _messageSettingsService.GetDefault(subject, $"Ключ не найден {subject}", culture);
            subject = $"{group}.{keyType}.Html";
            // Поиск шаблона сообщения
            var bodyMail = _messageSettingsService.GetDefault(subject, $"Ключ не найден {titleMail}", culture);

            // Only {{type}} is filled in the subject, with the unencoded name. In the body the
            // user name and entity name are HTML-encoded, while the logo markup and URL are
            // inserted as they are.
            titleMail = titleMail.Replace("{{type}}", typeName);
            bodyMail = bodyMail.Replace("{{logo}}", logo);
            bodyMail = bodyMail.Replace("{{name}}", WebUtility.HtmlEncode(user.Contact.GetFullName()));
            bodyMail = bodyMail.Replace("{{url}}", url);
            bodyMail = bodyMail.Replace("{{entityname}}", WebUtility.HtmlEncode(typeName));
            // The recipient is ToUser's email when ToUser is set, otherwise the inviting user's
            // email.
            var emailMessage = new EmailMessage
            {
                Subject = titleMail,
                HtmlBody = bodyMail,
                From = to,
                To = new List<string> { (message.ToUser ?? user).Email }
            };
            
            resultMessages.Add(emailMessage);

        // The list holds the single message built above.
        return resultMessages;
    }

    /// <summary>
    /// <see cref="IMessageHandler{T}.Handle"/>
    /// </summary>
    public void Handle(InviteLinkMessage message)
    {
        // Each built message is queued for sending from the customer's notification user.
        ArgumentNullException.ThrowIfNull(message);

        // Any exception is logged, the thread then pauses for 200 ms, and the exception is
        // rethrown unchanged so the caller still sees the failure.
        try
        {
            // The sender mailbox is resolved per customer of the inviting user.
            UserEmail sendUser = _emailNotifyService.GetSendUser(message.User.CustomerId);
            
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("ShareEntityMessage fo userId {UserEmail}", message.User.Email);
            }

            // With no notification user configured, the handler logs an error and returns
            // normally, so no email is queued and nothing is thrown.
            if (sendUser == null)
            {
                _logger.LogError("Please setup notification user for customerId{UserCustomerId};ShareEntityMessage fo userId {UserEmail}", message.User.CustomerId, message.User.Email);
                return;
            }

            foreach (var emailMessage in GetSendEmailMessage(message, sendUser))
            {
                // Messages are queued through the outbox, not sent here, and are tagged with the
                // sender's Id as EmailId, the customer id and the Notify send type.
                _emailMessageOutboxService.EnqueueSmtpSend(_mimeMessageBuilder.ToMimeMessage(emailMessage), new EnqueueSmtpSendRequest
                {
                    EmailId = sendUser.Id,
                    CustomerId = message.User.CustomerId,
                    Type = EmailMessageSendType.Notify
                });
            }
            
        }
        catch (Exception e)
        {
            _logger.LogError(e, "{EMessage}", e.Message);
            Thread.Sleep(200);
            throw;
        }
    }
}
