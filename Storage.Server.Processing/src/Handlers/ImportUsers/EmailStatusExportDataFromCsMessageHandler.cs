/*
 * Walks every user from the community server repository, exports each one for the configured
 * customer, then pages through that user's email message info and marks matching local Inbox
 * messages as read. Handle drives the per-user loop and the paging. Process turns one page into
 * external ids and asks the message service to mark the still-unread local copies. Each user runs
 * inside its own try/catch. The incoming message is only null-checked, and its contents are not
 * read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Import;
using Storage.Server.Services.Emails;
using Storage.Server.Services.ExportUsers;

namespace Storage.Server.Processing.Handlers.ImportUsers;

public sealed class EmailStatusExportDataFromCsMessageHandler : IMessageHandler<EmailStatusExportDataFromCsMessage>
{
    private readonly ICommunityServerRepository _communityServerRepository;
    private readonly IEmailService _emailService;
    private readonly IExportUsersService _exportUsersService;
    private readonly IEmailFolderService _emailFolderService;
    private readonly IEmailMessageService _emailMessageService;
    private readonly IEmailMessageRepository _emailMessageRepository;
    private readonly ILogger _logger;
    /// <summary>
    /// Customer id used for every user export, read once at construction from the handler settings
    /// under the "customer" attribute.
    /// </summary>
    private readonly int _customerId;

    public EmailStatusExportDataFromCsMessageHandler(
        ICommunityServerRepository communityServerRepository,
        IEmailService emailService,
        IExportUsersService exportUsersService,
        IEmailFolderService emailFolderService,
        IEmailMessageRepository emailMessageRepository,
        ILoggerFactory loggerFactory,
        ISingleRmqBus bus,
        IEmailMessageService emailMessageService,
        ISettings settings)
    {
        _communityServerRepository = communityServerRepository;
        _emailService = emailService;
        _exportUsersService = exportUsersService;
        _emailFolderService = emailFolderService;
        _emailMessageRepository = emailMessageRepository;
        _emailMessageService = emailMessageService;
        _logger = loggerFactory.CreateLogger<EmailStatusExportDataFromCsMessageHandler>();
        _customerId = MessageHandlerSettingsHelper.GetAttIntValue(settings, "customer", 1);
    }


    public void Handle(EmailStatusExportDataFromCsMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        foreach (var userInfo in _communityServerRepository.GetUserInfoAll())
        {
            try
            {
                var messageId = 0;
                // The user is exported before its messages are read, and the returned local user
                // is what Process uses to find the Inbox and mark messages.
                var user = _exportUsersService.ExportUser(UserExportData.MapUser(userInfo), _customerId);
                var messages = _communityServerRepository.GetEmailMessageInfo(userInfo.ExternalId);
                // Pages through the user's messages and stops when the repository returns null or
                // an empty page.
                while (messages != null && messages.Count > 0)
                {
                    Process(user, messages);
                    if (messages.FastAny())
                    {
                        // The next page is requested after the largest Id seen; for example, a
                        // page holding Ids 10 to 59 makes the next call pass 59.
                        messageId = messages.Max(x => x.Id);
                        messages = _communityServerRepository.GetEmailMessageInfo(userInfo.ExternalId, messageId);

                    }
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("{UserId};count: {MessagesCount}", user.Id, messages.Count);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a non-numeric Uidl in Process, ends this user's
                // processing; the error is logged and the outer loop continues with the next user.
                _logger.LogError(ex, "Calendar:{Email};ExternalId:{ExternalId};{EMessage}", userInfo.Email, userInfo.ExternalId, ex.Message);
            }
        }
    }

    private void Process(User user, List<Dal.Import.Entities.ExportEmailMessageInfo> messages)
    {
        var messagesIds = new List<long>();
        var messagesRemovedIds = new List<long>();
        var folder = _emailFolderService.GetEmailFolders(EmailFolderType.Inbox, user).FirstOrDefault();

        foreach (var messageInfo in messages)
        {
            var uidl = messageInfo.Uidl.Split("-");
            if (uidl.Length != 0)
            {
                // The external id is the text before the first "-" in Uidl, so "123-x" gives 123;
                // long.Parse throws if that text is not a number.
                var externalId = long.Parse(uidl[0]);
                // Removed messages and messages already read at the source both count as read,
                // while messages still unread there are left alone.
                if (messageInfo.IsRemoved == 1)
                {
                    messagesIds.Add(externalId);
                    messagesRemovedIds.Add(externalId);
                }
                else if (messageInfo.Unread == 0)
                {
                    messagesIds.Add(externalId);
                }
            }
        }
        // Only local messages in the first Inbox folder that are not yet read are passed on, so
        // copies that are already read are not marked again.
        var messageEntities = _emailMessageRepository.GetByExternalId(folder.Id, messagesIds).Where(x => x.WasRead == false);
        if (messagesIds.FastAny())
            _emailMessageService.MarkAsRead(messageEntities.Select(x => x.Id).ToArray(), folder.Id, user, true);
    }
}
