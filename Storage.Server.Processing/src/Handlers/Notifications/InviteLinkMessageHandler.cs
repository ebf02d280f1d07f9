/*
 * Turns an invite-link message into one HTML email and queues it for SMTP sending from the
 * customer's notification mailbox. Handle looks up that sender mailbox first and stops with an
 * error log when none is configured. Otherwise GetSendEmailMessage picks the template, link and
 * display name from the linked entity's type, resolves the recipient's culture, fills the template
 * placeholders and returns a one-item list. Each built message is converted to MIME and queued
 * with the sender mailbox and customer ids. Any exception is logged and rethrown after a short
 * pause.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Impl.Helpers;
// ReSharper disable ArrangeMissingParentheses

namespace Storage.Server.Processing.Handlers.Notifications;

public sealed class InviteLinkMessageHandler(IMessageSettingsService messageSettingsService, ILoggerFactory loggerFactory,
    IDocumentService documentService, IProjectRepository projectRepository, IDirectoryService directoryService,
    IEmailNotifyService emailNotifyService, ICustomersService customersService,
    IEmailMessageOutboxService emailMessageOutboxService, IMimeMessageBuilder mimeMessageBuilder) : IMessageHandler<InviteLinkMessage>
{
    private readonly IMessageSettingsService _messageSettingsService = messageSettingsService;
    private readonly IDocumentService _documentService = documentService;
    private readonly IProjectRepository _projectRepository = projectRepository;
    private readonly IDirectoryService _directoryService = directoryService;
    private readonly IEmailNotifyService _emailNotifyService = emailNotifyService;
    private readonly ICustomersService _customersService = customersService;
    private readonly IEmailMessageOutboxService _emailMessageOutboxService = emailMessageOutboxService;
    private readonly IMimeMessageBuilder _mimeMessageBuilder = mimeMessageBuilder;

    private readonly ILogger _logger = loggerFactory.CreateLogger<InviteLinkMessageHandler>();

    /// <summary>
    /// Builds the invite email. The result always holds exactly one message, addressed to ToUser
    /// when it is set and otherwise to the inviting user.
    /// </summary>
    private List<EmailMessage> GetSendEmailMessage(InviteLinkMessage message, UserEmail customerUser)
    {
        List<EmailMessage> emailList = new();

        User user = message.User;

        // The sender is the customer's notification mailbox passed in by Handle, shown with its
        // stored display name.
        EmailMessageAddress from = new(customerUser.Email)
        {
            Name = customerUser.Name
        };
        string emailLogo = EmailTemplatesHelper.EmailLogo(_messageSettingsService);

        // These are the defaults used when the entity type matches no case or the entity is not
        // found: the enum name as display name, the site URL as link, and the ShareDefault
        // template.
        string entityTypeName = message.LinkItem.EntityType.ToString();
        string url = _messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault);

        string prefix = "Notification";
        string suffix = "ShareDefault";
        switch (message.LinkItem.EntityType)
        {
            case EntityTypes.Directory:
                suffix = "ShareFolder";
                url = $"{url}/docs/{message.LinkItem.EntityId}";
                // A missing directory leaves the enum name in place. For EntityId 42 the link
                // becomes {site}/docs/42.
                entityTypeName = _directoryService.GetDirectory(message.LinkItem.EntityId)?.Name ?? entityTypeName;
                break;
            case EntityTypes.Document:
                suffix = "ShareDocument";
                url = $"{url}/doc.html?id={message.LinkItem.EntityId}";
                DocumentInfo? doc = _documentService
                    .GetDocuments(new List<long> { message.LinkItem.EntityId }).FirstOrDefault();
                if (doc != null)
                {
                    entityTypeName = doc.Name;
                }

                break;
            case EntityTypes.Project:
                suffix = "ShareProject";
                emailLogo = EmailTemplatesHelper.GetProjectsLogo(_messageSettingsService);
                // Projects replace both the logo and the base URL, so the link is built on the
                // ProjectsUrl setting instead of the site URL, for example {projects}/folders/42.
                url = _messageSettingsService.GetDefault(MessageKeys.ProjectsUrl, MessageKeys.ProjectsDefault);
                url = $"{url}/folders/{message.LinkItem.EntityId}";
                Project? project = _projectRepository.GetByIds(new List<long> { message.LinkItem.EntityId })
                    .FirstOrDefault();
                if (project != null)
                {
                    entityTypeName = project.Name;
                }

                break;
        }

        // The recipient is the mail's addressee; his customer's culture serves as the last
        // fallback.
        User recipient = message.ToUser ?? user;

        // Культуру получателя письма определяем в порядке приоритета:
        // 1) явная культура предполагаемого получателя (если он уже зарегистрирован);
        // 2) культура владельца исходного адреса;
        // 3) культура клиента предполагаемого получателя.
        string culture = !string.IsNullOrWhiteSpace(message.ToUser?.Culture)
            ? message.ToUser!.Culture!
            : user.Culture.ResolveCulture(
                () =>
                {
                    // The customer lookup sits in a lambda, so it runs only if ResolveCulture
                    // invokes it. It uses the recipient's customer id, not the inviting user's.
                    return _customersService?.GetById(recipient.CustomerId)?.Culture;
                });
        // Template keys join prefix, suffix and part, for example Notification.ShareFolder.Subject
        // and Notification.ShareFolder.Html. A missing key yields a fallback text naming the key
        // instead of an error.
        string subjectKey = prefix + "." + suffix + ".Subject";
        string subject = _messageSettingsService.GetDefault(subjectKey, "Ключ не найден " + subjectKey, culture);

        string bodyKey = prefix + "." + suffix + ".Html";
        string body = _messageSettingsService.GetDefault(bodyKey, "Ключ не найден " + bodyKey, culture);

        // Because the body is sent as HtmlBody, the name values placed in it are HTML-encoded. The
        // subject gets the raw entity name, and the logo and URL go into the body unencoded.
        subject = subject.Replace("{{type}}", entityTypeName);

        body = body.Replace("{{logo}}", emailLogo);
        body = body.Replace("{{name}}", WebUtility.HtmlEncode(user.Contact.GetFullName()));
        body = body.Replace("{{url}}", url);
        body = body.Replace("{{entityname}}", WebUtility.HtmlEncode(entityTypeName));

        EmailMessage emailMessage = new EmailMessage
        {
            Subject = subject,
            HtmlBody = body,
            From = @from,
            To = new List<string> { recipient.Email }
        };

        emailList.Add(emailMessage);

        return emailList;
    }

    public void Handle(InviteLinkMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        try
        {
            UserEmail? customerUser = _emailNotifyService.GetSendUser(message.User.CustomerId);

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("ShareEntityMessage fo userId {UserEmail}", message.User.Email);
            }

            // With no sender configured, the handler logs an error and returns normally, so the
            // message ends without any email being queued.
            if (customerUser == null)
            {
                _logger.LogError(
                    "Please setup notification user for customerId{UserCustomerId};ShareEntityMessage fo userId {UserEmail}",
                    message.User.CustomerId, message.User.Email);
                return;
            }

            foreach (EmailMessage emailMessage in GetSendEmailMessage(message, customerUser))
            {
                // Each message is converted to MIME before queuing. EmailId records the sender
                // mailbox and Type marks the email as a notification.
                _emailMessageOutboxService.EnqueueSmtpSend(_mimeMessageBuilder.ToMimeMessage(emailMessage), new EnqueueSmtpSendRequest
                {
                    EmailId = customerUser.Id,
                    CustomerId = message.User.CustomerId,
                    Type = EmailMessageSendType.Notify
                });
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and then, after a 200 ms pause, rethrown with its original
            // stack, so the caller still sees the failure.
            _logger.LogError(ex, "{EMessage}", ex.Message);
            Thread.Sleep(200);
            throw;
        }
    }
}
