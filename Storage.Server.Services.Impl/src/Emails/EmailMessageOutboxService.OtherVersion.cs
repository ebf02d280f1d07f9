/*
 * Queues outgoing email for delivery. A user's message is moved into an Outbox or ScheduleOutbox
 * folder and then either registered as a send item at once or given a planned send time that is
 * stored and announced on the RabbitMQ bus. MIME messages built elsewhere are serialized into send
 * items, but only while the SendBySendingService setting is on. Register is the shared end point:
 * it inserts send items in their own session and only then publishes their ids. Re-queueing,
 * rescheduling and cancelling all reset the failed-send state of the message, and CancelSend moves
 * a message back to Draft and removes its planned time.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using MimeKit;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails;

public sealed class EmailMessageOutboxService : IEmailMessageOutboxService
{
    private readonly IEmailFolderService _emailFolderService;
    private readonly ISystemClock _clock;
    private readonly ISessionProvider _sessionProvider;
    private readonly ILogger _logger;
    private readonly IEmailFolderRepository _emailFolderRepository;
    private readonly IEmailMessageRepository _emailMessageRepository;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly IEmailTimeSentRepository _emailTimeSentRepository;
    private readonly IEmailMessageSendItemsRepository _emailMessageSendItemsRepository;
    private readonly IEmailMessageService _emailMessageService;
    private readonly IMimeMessageBuilder _mimeMessageBuilder;
    private readonly bool _sendBySendingService;
    /// <summary>
    /// Seconds added to the current UTC time for a normal, non-immediate send, so a call at time T
    /// is planned for T plus 10 seconds.
    /// </summary>
    private readonly int _delayBeforeSend = 10;

    public EmailMessageOutboxService(ILoggerFactory factory,
        ISessionProvider sessionProvider,
        ISystemClock clock,
        IEmailFolderService emailFolderService,
        IEmailFolderRepository emailFolderRepository,
        IEmailMessageRepository emailMessageRepository,
        ISingleRmqBus singleRmqBus,
        IEmailTimeSentRepository emailTimeSentRepository,
        IEmailMessageSendItemsRepository emailMessageSendItemsRepository,
        IEmailMessageService emailMessageService,
        IMimeMessageBuilder mimeMessageBuilder,
        IConfiguration configuration)
    {
        _logger = factory.CreateLogger<EmailMessageOutboxService>();
        _sessionProvider = sessionProvider;
        _clock = clock;
        _emailFolderService = emailFolderService;
        _emailFolderRepository = emailFolderRepository;
        _emailMessageRepository = emailMessageRepository;
        _singleRmqBus = singleRmqBus;
        _emailTimeSentRepository = emailTimeSentRepository;
        _emailMessageSendItemsRepository = emailMessageSendItemsRepository;
        _emailMessageService = emailMessageService;
        _mimeMessageBuilder = mimeMessageBuilder;
        // The setting defaults to true when the key is missing. When it is false, EnqueueSmtpSend
        // checks the request and then does nothing.
        _sendBySendingService = configuration.GetValue("EmailMessageOutboxService:SendBySendingService", true);
    }

    /// <summary>
    /// The message is always saved to Outbox first, and then one of three paths runs. If a send
    /// item already exists for it, this is a resend: the failed state is cleared and the existing
    /// item id is republished with no new item. If immediately is true, a new send item is
    /// registered now. Otherwise the send is scheduled after _delayBeforeSend.
    /// </summary>
    public void EnqueueSend(EmailMessage message, User user, bool immediately = false)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(user);

        using (var session = _sessionProvider.Get())
        {
            _emailMessageService.Save(message, user, EmailFolderType.Outbox, session);
            // The lookup and every later step use message.Id as it stands after the save.
            var sendItem = _emailMessageSendItemsRepository.GetByEmailMessageId(message.Id, session);
            if (sendItem != null)
            {
                ClearFailedSendState(message.Id, session);
                var resendMessage = new AppendEmailMessagesToSendMessage();
                resendMessage.Ids = new([sendItem.Id]);
                _singleRmqBus.Publish(resendMessage);
                return;
            }

            if (immediately)
            {
                // This path skips the folder move, the local uid and the time-sent record that
                // PutEmailToSendQueue writes. Register opens its own session while the outer one
                // is still open.
                EnqueueSend([message.Id]);
                return;
            }

            var scheduleDate = _clock.UtcNow.UtcDateTime.AddSeconds(_delayBeforeSend);
            PutEmailToSendQueue(message.Id, scheduleDate, user, PlanSendEmailType.Send);
        }
    }

    /// <summary>
    /// message is checked for null only when sending by the sending service. ParticipantIds are
    /// joined with commas, so [3, 7] becomes "3,7", and null stays null. NeedImapSave is false,
    /// unlike items created from stored messages.
    /// </summary>
    public void EnqueueSmtpSend(MimeMessage message, EnqueueSmtpSendRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        if (_sendBySendingService)
        {
            ArgumentNullException.ThrowIfNull(message);
            var item = new EmailMessageSendItem
            {
                NeedImapSave = false,
                UserEmailId = request.EmailId,
                CustomerId = request.CustomerId,
                Type = request.Type,
                Message = _mimeMessageBuilder.MessageToString(message),
                ParticipantIds = request.ParticipantIds == null ? null : string.Join(',', request.ParticipantIds),
            };

            Register([item]);
        }
    }

    /// <summary>
    /// Every id becomes a Message-type send item with NeedImapSave set. An empty collection still
    /// reaches Register, which then publishes an empty Ids list.
    /// </summary>
    public void EnqueueSend(ICollection<long> messageIds)
    {
        List<EmailMessageSendItem> items = [];
        foreach (var messageId in messageIds)
        {
            var item = new EmailMessageSendItem
            {
                NeedImapSave = true,
                EmailMessageId = messageId,
                Type = EmailMessageSendType.Message
            };
            items.Add(item);
        }

        Register(items);
    }

    /// <summary>
    /// The move to Draft happens only when the message, its folder and that mailbox's Draft folder
    /// all exist and the folder is not Trash; from Trash the method only logs. Whether or not
    /// anything was moved, the planned send time is deleted and the failed state is cleared. The
    /// message itself is read without the session.
    /// </summary>
    public void CancelSend(long messageId, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        using (var session = _sessionProvider.Get())
        {
            var message = _emailMessageRepository.Get([messageId]).FirstOrDefault();
            if (message != null)
            {
                var sourceFolder = _emailFolderRepository.GetById(message.FolderId, session);
                if (sourceFolder != null)
                {
                    if (sourceFolder.Type == EmailFolderType.Trash)
                    {
                        _logger.LogWarning(
                            "CancelSend не переносит письмо из Trash в Draft. UserId={UserId}; MessageId={MessageId}; FromFolderId={FromFolderId}; UserEmailId={UserEmailId}",
                            user.Id,
                            message.Id,
                            sourceFolder.Id,
                            sourceFolder.UserEmailId);
                    }
                    else
                    {
                        var draftFolder = _emailFolderService.GetSpecialFolder(sourceFolder.UserEmailId, EmailFolderType.Draft, session);
                        if (draftFolder != null)
                        {
                            _logger.LogWarning(
                                "CancelSend переносит письмо в Draft. UserId={UserId}; MessageId={MessageId}; FromFolderId={FromFolderId}; TargetFolderId={TargetFolderId}; FromFolderType={FromFolderType}; Reason={Reason}",
                                user.Id,
                                message.Id,
                                sourceFolder.Id,
                                draftFolder.Id,
                                sourceFolder.Type,
                                nameof(CancelSend));

                            // Only the folder column is written, as selected by the FolderId flag.
                            _emailMessageRepository.SaveData([new EmailMessageData
                            {
                                Id = message.Id, FolderId = draftFolder.Id
                            }], EmailMessageDataItems.FolderId, session);
                        }
                    }
                }
            }

            _emailTimeSentRepository.Delete(messageId, session);
            ClearFailedSendState(messageId, session);
        }
    }

    /// <summary>
    /// A user-chosen time with the ScheduleSend type, which puts the message in the ScheduleOutbox
    /// folder rather than Outbox.
    /// </summary>
    public void ScheduleEmailSent(long messageId, DateTime scheduledDate, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        PutEmailToSendQueue(messageId, scheduledDate, user, PlanSendEmailType.ScheduleSend);
    }

    /// <summary>
    /// An unknown message id makes this a no-op. Otherwise the message moves to the special folder
    /// of its mailbox and gets a local uid. Its failed state is cleared, a time-sent record is
    /// stored, and a PlanSendEmailMessage with the same id, user, time and type is published.
    /// </summary>
    private void PutEmailToSendQueue(long messageId, DateTime scheduledDate, User user, PlanSendEmailType type)
    {
        var message = _emailMessageRepository.Get([messageId]).FirstOrDefault();
        if (message != null)
        {
            using (var session = _sessionProvider.Get())
            {
                // folderId actually holds the mailbox id (UserEmailId) of the message's current
                // folder, looked up with Write access for the user, which is what GetSpecialFolder
                // takes.
                var folderId = _emailFolderService.GetFolder(message.FolderId, user, AccessType.Write).UserEmailId;
                var folderType = type == PlanSendEmailType.ScheduleSend ? EmailFolderType.ScheduleOutbox : EmailFolderType.Outbox;
                var folder = _emailFolderService.GetSpecialFolder(folderId, folderType, session);

                var dataItems = new List<EmailMessageData>
                {
                    new()
                    {
                        Id = messageId, FolderId = folder.Id, Uid = GetLocalUid(message)
                    }
                };

                _emailMessageRepository.SaveData(dataItems, EmailMessageDataItems.FolderId | EmailMessageDataItems.Uid, session);
                ClearFailedSendState(messageId, session);

                var timeItem = new EmailTimeSentItem
                {
                    MessageId = messageId,
                    UserId = user.Id,
                    SendTime = scheduledDate,
                    Type = type
                };

                _emailTimeSentRepository.Save(timeItem, session);
                _singleRmqBus.Publish(new PlanSendEmailMessage
                {
                    MessageId = messageId, UserId = user.Id, SendTime = scheduledDate, Type = type
                });
            }
        }
    }

    /// <summary>
    /// A uid that is already negative, or any uid on a message without a positive id, is kept as
    /// is. Otherwise the uid becomes the negated id. For example, Id 42 with Uid 1005 gives -42, Id
    /// 42 with Uid -42 stays -42, and Id 0 with Uid 7 gives 7. Scheduling the same message again
    /// therefore leaves its uid unchanged.
    /// </summary>
    private static long GetLocalUid(EmailMessage message)
    {
        if (message.Id <= 0)
        {
            return message.Uid;
        }

        if (message.Uid < 0)
        {
            return message.Uid;
        }

        return -message.Id;
    }

    /// <summary>
    /// Messages without a positive id have no stored send item to reset, so they are skipped.
    /// </summary>
    private void ClearFailedSendState(long messageId, ISessionContext session)
    {
        if (messageId <= 0)
        {
            return;
        }

        _emailMessageSendItemsRepository.ResetFailedStateByEmailMessageId(messageId, session);
    }

    /// <summary>
    /// The insert session is disposed before publishing, so the items are stored before any
    /// consumer is told about them. Only items with a positive Id after Insert are published. A
    /// publish failure is logged with the ids and swallowed, and the inserted items stay stored.
    /// </summary>
    private void Register(List<EmailMessageSendItem> sendItems)
    {
        using (var session = _sessionProvider.Get())
        {
            _emailMessageSendItemsRepository.Insert(sendItems, session);
        }

        var publishMessage = new AppendEmailMessagesToSendMessage
        {
            Ids = sendItems.Where(x => x.Id > 0).Select(x => x.Id).ToList()
        };

        try
        {
            _singleRmqBus.Publish(publishMessage);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e,
                "Не удалось опубликовать уведомление outbox в RabbitMQ. SendItemIds:{SendItemIds}",
                publishMessage.Ids);
        }
    }
}
