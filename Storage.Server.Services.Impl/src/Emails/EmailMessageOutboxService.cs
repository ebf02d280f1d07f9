/*
 * Moves stored email messages and raw MIME messages into a send pipeline backed by database rows
 * and RabbitMQ notifications. A stored message is either queued for delayed sending, by writing a
 * time-sent row and publishing a plan message, or turned directly into a send item whose Id is
 * published as an append notification. The batch EnqueueSend later converts due time-sent rows
 * into send items, and CancelSend removes both kinds of row. Every path that changes a stored
 * message first takes a per-message lock through the time-sent repository inside a ReadCommitted
 * transaction. Notifications are published only after that transaction commits.
 */
using System.Data;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using MimeKit;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Consts;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Dal.Emails;

namespace Storage.Server.Services.Impl.Emails;

public sealed class EmailMessageOutboxService : IEmailMessageOutboxService
{
    private readonly IEmailFolderService _emailFolderService;
    private readonly ISystemClock _clock;

    private readonly ISessionProvider _sessionProvider;
    private readonly ITransactionalSessionProvider _transactionalSessionProvider;
    private readonly ILogger _logger;
    private readonly IEmailFolderRepository _emailFolderRepository;
    private readonly IEmailMessageRepository _emailMessageRepository;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly IEmailTimeSentRepository _emailTimeSentRepository;

    private readonly IEmailMessageSendItemsRepository _emailMessageSendItemsRepository;
    private readonly IEmailMessageService _emailMessageService;
    private readonly IMimeMessageBuilder _mimeMessageBuilder;
    /// <summary>
    /// Delay in seconds added to the current UTC time for ordinary, cancellable sends; both the
    /// new-message and the existing-message paths of EnqueueSend use it.
    /// </summary>
    private readonly int _delayBeforeSend;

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
        IConfiguration configuration,
        ITransactionalSessionProvider transactionalSessionProvider)
    {
        _logger = factory.CreateLogger<EmailMessageOutboxService>();
        _sessionProvider = sessionProvider;
        _transactionalSessionProvider = transactionalSessionProvider;
        _clock = clock;
        _emailFolderService = emailFolderService;
        _emailFolderRepository = emailFolderRepository;
        _emailMessageRepository = emailMessageRepository;
        _singleRmqBus = singleRmqBus;
        _emailTimeSentRepository = emailTimeSentRepository;
        _emailMessageSendItemsRepository = emailMessageSendItemsRepository;
        _emailMessageService = emailMessageService;
        _mimeMessageBuilder = mimeMessageBuilder;
        // Falls back to 31 seconds when the key is absent, and a configured value of zero or less
        // stops construction with ArgumentOutOfRangeException.
        _delayBeforeSend = configuration.GetValue<int>("EmailMessageOutboxService:CancellableDelaySeconds", 31);
        if (_delayBeforeSend <= 0)
            throw new ArgumentOutOfRangeException(nameof(configuration), "Задержка отменяемой отправки должна быть положительной.");
    }

    /// <summary>
    /// Queues a user's message. With immediately false it becomes a time-sent row due after the
    /// delay; with immediately true it becomes a send item at once. A previously failed send item
    /// is reset and re-announced instead of creating a new one.
    /// </summary>
    public void EnqueueSend(EmailMessage message, User user, bool immediately = false)
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(user);

        // Captured before the draft save below, so the flag still describes the incoming message
        // even if Save gives it an Id.
        var isNewMessage = message.Id <= 0;

        if (isNewMessage)
        {
            // The draft is saved and its session disposed before the transaction opens, so the
            // draft exists even if a later step throws.
            using (var sessionContext = _sessionProvider.Get(null))
            {
                _emailMessageService.Save(message, user, EmailFolderType.Draft, sessionContext);
            }
            if (!immediately)
            {
                // Delayed new message: PutEmailToSendQueue moves it to Outbox, schedules it and
                // publishes, and its returned folder Id is copied back onto the caller's object.
                message.FolderId = PutEmailToSendQueue(message.Id, _clock.UtcNow.UtcDateTime.AddSeconds(_delayBeforeSend), user, PlanSendEmailType.SendOnly);
                return;
            }
        }

        using var transaction = _transactionalSessionProvider.BeginTransaction(
            ConstsRepositories.StorageServerConnection, IsolationLevel.ReadCommitted);

        if (message.Id > 0)
        {
            // The lock serialises this call with CancelSend, the batch EnqueueSend and
            // PutEmailToSendQueue, which lock the same message Id before reading its state.
            _emailTimeSentRepository.LockMessage(message.Id, transaction);
            var existingMessage = _emailMessageRepository.GetByIds([message.Id], false, transaction).FirstOrDefault();
            // The WasSent check applies only to delayed sends; an immediate send of an
            // already-sent message passes this point.
            if (!immediately && existingMessage?.WasSent == true)
                throw new ApiException(ApiStatusCode.Conflict, "Письмо уже отправлено.");
        }

        var currentOutbox = message.Id > 0
            ? _emailMessageSendItemsRepository.GetByEmailMessageId(message.Id, transaction)
            : null;
        // Together with the next check, only a send item in Failed state whose SMTP status is not
        // Delivered may be retried; any other existing item is a conflict.
        if (currentOutbox != null && currentOutbox.Status != EmailMessageSendState.Failed)
            throw new ApiException(ApiStatusCode.Conflict, "Письмо уже передано на отправку.");
        if (currentOutbox != null && currentOutbox.SmtpStatus == EmailMessageSmtpStatus.Delivered)
            throw new ApiException(ApiStatusCode.Conflict, "Письмо уже доставлено SMTP-серверу.");

        // An existing message is re-saved straight into the Outbox folder inside the transaction.
        // A new one only has its folder and Uid rewritten, because its content was saved as a
        // draft above.
        if (!isNewMessage)
            _emailMessageService.Save(message, user, EmailFolderType.Outbox, transaction);
        else
        {
            // The Outbox is looked up for the same mailbox (UserEmailId) as the draft folder the
            // message was just saved into.
            var draftFolder = _emailFolderRepository.GetById(message.FolderId, transaction);
            var outboxFolder = _emailFolderService.GetSpecialFolder(draftFolder.UserEmailId, EmailFolderType.Outbox, transaction);
            _emailMessageRepository.SaveData(new List<EmailMessageData>
            {
                new()
                {
                    Id = message.Id,
                    FolderId = outboxFolder.Id,
                    Uid = GetLocalUid(message)
                }
            }, EmailMessageDataItems.FolderId | EmailMessageDataItems.Uid, transaction);
            message.FolderId = outboxFolder.Id;
        }

        // The send item is read again after the save, so the retry branch sees the row that passed
        // the checks above.
        var existingSendItem = _emailMessageSendItemsRepository.GetByEmailMessageId(message.Id, transaction);
        if (existingSendItem != null)
        {
            // Retry path: the failed item is reset and its existing Id is republished after commit
            // instead of inserting a duplicate row.
            ClearFailedSendState(message.Id, transaction);
            transaction.Commit();
            var appendMessage = new AppendEmailMessagesToSendMessage
            {
                Ids = [existingSendItem.Id]
            };
            _singleRmqBus.Publish(appendMessage);
            return;
        }

        // Immediate sends skip the time-sent table. NeedImapSave is true because the item refers
        // to a stored message rather than carrying its own MIME text.
        if (immediately)
        {
            var folder = _emailFolderRepository.GetById(message.FolderId, null);
            var sendItem = new EmailMessageSendItem
            {
                NeedImapSave = true,
                EmailMessageId = message.Id,
                Type = EmailMessageSendType.None,
                UserEmailId = folder.UserEmailId,
            };
            _emailMessageSendItemsRepository.Insert([sendItem], transaction);
            transaction.Commit();
            // Published only after commit; a publish failure is logged inside
            // PublishSmtpSendBatch, and the committed item stays.
            PublishSmtpSendBatch([sendItem.Id]);
            return;
        }

        // Existing message, delayed send: the schedule is written in the same transaction as the
        // folder move, and the plan message is published after commit.
        var sendTime = _clock.UtcNow.UtcDateTime.AddSeconds(_delayBeforeSend);
        var planSend = SaveSendSchedule(message.Id, sendTime, user, PlanSendEmailType.SendOnly, transaction);
        transaction.Commit();
        _singleRmqBus.Publish(planSend);
    }

    /// <summary>
    /// Queues an unstored MIME message. It is serialised into the send item itself, with
    /// NeedImapSave false, and participant Ids are joined with commas, e.g. [3, 8] becomes "3,8".
    /// </summary>
    public void EnqueueSmtpSend(MimeMessage message, EnqueueSmtpSendRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(message);

        var sendItem = new EmailMessageSendItem
        {
            NeedImapSave = false,
            UserEmailId = request.EmailId,
            CustomerId = request.CustomerId,
            Type = request.Type,
            Message = _mimeMessageBuilder.MessageToString(message),
            ParticipantIds = request.ParticipantIds == null ? null : string.Join(',', request.ParticipantIds),
        };
        Register([sendItem]);
    }

    /// <summary>
    /// Создаёт MIME-очередь SMTP без внешнего RabbitMQ-побочного эффекта.
    /// </summary>
    public IReadOnlyCollection<long> SaveSmtpSendBatch(IReadOnlyCollection<MimeMessage> messages, EnqueueSmtpSendRequest request)
    {
        // Uses its own session, so the rows are written independently of any caller transaction;
        // neither overload publishes anything.
        using var sessionContext = _sessionProvider.Get(null);
        return InsertSmtpSendBatch(messages, request, items => _emailMessageSendItemsRepository.InsertBatch(items, sessionContext));
    }

    /// <summary>
    /// Создаёт MIME-очередь SMTP внутри уже открытой транзакции вызывающего кода.
    /// </summary>
    public IReadOnlyCollection<long> SaveSmtpSendBatch(IReadOnlyCollection<MimeMessage> messages, EnqueueSmtpSendRequest request, ITransactionalSessionContext transaction)
    {
        // For callers that publish the returned Ids with PublishSmtpSendBatch only after
        // committing their own transaction.
        ArgumentNullException.ThrowIfNull(transaction);
        return InsertSmtpSendBatch(messages, request, items => _emailMessageSendItemsRepository.InsertBatch(items, transaction));
    }

    private IReadOnlyCollection<long> InsertSmtpSendBatch(IReadOnlyCollection<MimeMessage> messages, EnqueueSmtpSendRequest request, Action<IReadOnlyCollection<EmailMessageSendItem>> insert)
    {
        ArgumentNullException.ThrowIfNull(messages);
        ArgumentNullException.ThrowIfNull(request);
        // An empty batch returns an empty array without calling the insert delegate.
        if (messages.Count == 0) return [];

        var items = messages.Select(message => new EmailMessageSendItem
        {
            NeedImapSave = false,
            UserEmailId = request.EmailId,
            CustomerId = request.CustomerId,
            Type = request.Type,
            Message = _mimeMessageBuilder.MessageToString(message),
            ParticipantIds = request.ParticipantIds == null ? null : string.Join(',', request.ParticipantIds),
        }).ToList();
        insert(items);
        // Relies on the insert setting each item's Id. Items left with Id zero or less are left
        // out, so the result can be shorter than the input.
        return items.Where(x => x.Id > 0).Select(x => x.Id).ToArray();
    }

    /// <summary>
    /// Announces already stored send items; an empty collection publishes nothing, and a bus
    /// failure is only logged, leaving the rows unannounced.
    /// </summary>
    public void PublishSmtpSendBatch(IReadOnlyCollection<long> outboxIds)
    {
        ArgumentNullException.ThrowIfNull(outboxIds);
        if (outboxIds.Count == 0) return;
        try
        {
            _singleRmqBus.Publish(new AppendEmailMessagesToSendMessage { Ids = outboxIds.ToList() });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Не удалось опубликовать batch-уведомление outbox в RabbitMQ. SendItemIds:{SendItemIds}",
                outboxIds);
        }
    }

    /// <summary>
    /// Converts due time-sent rows into send items, one transaction per message, and announces the
    /// created items in one batch.
    /// </summary>
    public void EnqueueSend(ICollection<long> messageIds)
    {
        var insertedOutboxItems = new List<EmailMessageSendItem>();
        try
        {
            // Duplicates are removed and Ids are handled in ascending order, e.g. [5, 3, 5]
            // processes 3 then 5, so concurrent callers take the per-message locks in the same
            // order.
            foreach (var messageId in messageIds.Distinct().OrderBy(id => id))
            {
                using var transaction = _transactionalSessionProvider.BeginTransaction(
                    ConstsRepositories.StorageServerConnection, IsolationLevel.ReadCommitted);
                _emailTimeSentRepository.LockMessage(messageId, transaction);
                var timeSentItem = _emailTimeSentRepository
                    .GetItems(new[] { messageId }, transaction)
                    .FirstOrDefault();
                // Missing or cancelled rows, and rows whose SendTime is still after the current
                // UTC time, are skipped; the transaction is left uncommitted.
                if (timeSentItem == null || timeSentItem.IsCancelled || timeSentItem.SendTime > _clock.UtcNow.UtcDateTime)
                    continue;

                var message = _emailMessageRepository.GetByIds([messageId], false, transaction).FirstOrDefault();
                var folder = message == null ? null : _emailFolderRepository.GetById(message.FolderId, transaction);
                // A message that no longer exists or has left Outbox and ScheduledToSend loses its
                // schedule row and is not sent.
                if (folder == null || (folder.Type != EmailFolderType.Outbox && folder.Type != EmailFolderType.ScheduledToSend))
                {
                    _emailTimeSentRepository.Delete(messageId, transaction);
                    transaction.Commit();
                    continue;
                }
                var sendItem = new EmailMessageSendItem
                {
                    NeedImapSave = true,
                    EmailMessageId = messageId,
                    UserEmailId = folder.UserEmailId,
                    Type = EmailMessageSendType.None
                };

                // Deleting the schedule row and inserting the send item commit together, so a
                // message cannot hold both after this step.
                _emailTimeSentRepository.Delete(messageId, transaction);
                _emailMessageSendItemsRepository.Insert([sendItem], transaction);
                transaction.Commit();
                insertedOutboxItems.Add(sendItem);
            }
        }
        finally
        {
            // Runs even when a later message throws, so items committed in earlier iterations are
            // still announced.
            PublishSmtpSendBatch(insertedOutboxItems.Where(item => item.Id > 0).Select(item => item.Id).ToArray());
        }
    }

    /// <summary>
    /// Withdraws a pending send. Once a send item is Processing or Delivered the call is refused;
    /// otherwise the message returns to Draft unless it is in Trash.
    /// </summary>
    public void CancelSend(long messageId, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        using var transaction = _transactionalSessionProvider.BeginTransaction(
            ConstsRepositories.StorageServerConnection, IsolationLevel.ReadCommitted);

        _emailTimeSentRepository.LockMessage(messageId, transaction);

        var sendItem = _emailMessageSendItemsRepository.GetByEmailMessageId(messageId, transaction);
        if (sendItem != null &&
            (sendItem.Status == EmailMessageSendState.Processing ||
             sendItem.SmtpStatus == EmailMessageSmtpStatus.Delivered))
        {
            throw new ApiException(ApiStatusCode.Conflict, "Доставка письма уже началась; отмена невозможна.");
        }

        var message = _emailMessageRepository.GetByIds([messageId], false, transaction).FirstOrDefault();
        if (message != null)
        {
            var currentFolder = _emailFolderRepository.GetById(message.FolderId, transaction);
            if (currentFolder != null)
            {
                // The returned folder is not used; the call is made for its write-access check on
                // the current folder.
                _emailFolderService.GetFolder(currentFolder.Id, user, AccessType.Write);
                if (currentFolder.Type is not EmailFolderType.Outbox
                    and not EmailFolderType.Draft
                    and not EmailFolderType.ScheduledToSend
                    and not EmailFolderType.Trash)
                {
                    throw new ApiException(ApiStatusCode.Conflict, "Письмо не ожидает отправки.");
                }

                // A trashed message stays in Trash; only the log records it, and its send rows are
                // still removed below.
                if (currentFolder.Type == EmailFolderType.Trash)
                {
                    _logger.LogWarning(
                        "CancelSend не переносит письмо из Trash в Draft. UserId={UserId}; MessageId={MessageId}; FromFolderId={FromFolderId}; UserEmailId={UserEmailId}",
                        user.Id, message.Id, currentFolder.Id, currentFolder.UserEmailId);
                }
                else
                {
                    // Without a Draft folder the call throws before anything is deleted, so the
                    // schedule and send item survive.
                    var draftFolder = _emailFolderService.GetSpecialFolder(currentFolder.UserEmailId, EmailFolderType.Draft, transaction);
                    if (draftFolder == null)
                        throw new ApiException(ApiStatusCode.Conflict,
                            "Папка черновиков недоступна; отправка не отменена.");

                    if (draftFolder != null)
                    {
                        _logger.LogWarning(
                            "CancelSend переносит письмо в Draft. UserId={UserId}; MessageId={MessageId}; FromFolderId={FromFolderId}; TargetFolderId={TargetFolderId}; FromFolderType={FromFolderType}; Reason={Reason}",
                            user.Id,
                            message.Id,
                            currentFolder.Id,
                            draftFolder.Id,
                            currentFolder.Type,
                            "CancelSend");

                        _emailMessageRepository.SaveData([new EmailMessageData { Id = message.Id, FolderId = draftFolder.Id }], EmailMessageDataItems.FolderId, transaction);
                    }
                }
            }
        }

        // Runs even when the message or its folder was not found, removing any schedule row and
        // send item for the Id.
        _emailTimeSentRepository.Delete(messageId, transaction);
        _emailMessageSendItemsRepository.DeleteByEmailMessageId(messageId, transaction);
        transaction.Commit();
    }

    /// <inheritdoc />
    public void ScheduleEmailSent(long messageId, DateTime scheduledDate, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        // The target folder Id returned by PutEmailToSendQueue is discarded here.
        PutEmailToSendQueue(messageId, scheduledDate, user, PlanSendEmailType.ScheduledSend);
    }

    /// <summary>
    /// Moves a stored message into Outbox (SendOnly) or ScheduledToSend (ScheduledSend), writes its
    /// schedule and publishes the plan after commit. It returns the target folder Id and throws
    /// NotFound when no message has this Id.
    /// </summary>
    private long PutEmailToSendQueue(long messageId, DateTime scheduledDate, User user, PlanSendEmailType type)
    {
        using var transaction = _transactionalSessionProvider.BeginTransaction(
            ConstsRepositories.StorageServerConnection, IsolationLevel.ReadCommitted);

        _emailTimeSentRepository.LockMessage(messageId, transaction);

        var message = _emailMessageRepository.GetByIds([messageId], false, transaction).FirstOrDefault();

        if (message != null)
        {
            // An existing send item blocks rescheduling regardless of its state, unlike
            // EnqueueSend, which allows retrying failed items.
            if (_emailMessageSendItemsRepository.GetByEmailMessageId(messageId, transaction) != null)
                throw new ApiException(ApiStatusCode.Conflict, "Письмо уже передано на отправку.");

            // AccessType.Write is passed here, so this lookup finds the mailbox and checks write
            // access.
            var userEmailId = _emailFolderService.GetFolder(message.FolderId, user, AccessType.Write).UserEmailId;
            var targetFolderType = type == PlanSendEmailType.ScheduledSend
                ? EmailFolderType.ScheduledToSend
                : EmailFolderType.Outbox;
            var targetFolder = _emailFolderService.GetSpecialFolder(userEmailId, targetFolderType, transaction);

            var dataItems = new List<EmailMessageData>
            {
                new()
                {
                    Id = messageId,
                    FolderId = targetFolder.Id,
                    Uid = GetLocalUid(message)
                }
            };

            _emailMessageRepository.SaveData(dataItems, EmailMessageDataItems.FolderId | EmailMessageDataItems.Uid, transaction);
            // The schedule row commits with the folder and Uid change, and the plan message is
            // built from the same values.
            var planSend = SaveSendSchedule(messageId, scheduledDate, user, type, transaction);
            transaction.Commit();
            _singleRmqBus.Publish(planSend);
            return targetFolder.Id;
        }

        throw new ApiException(ApiStatusCode.NotFound, "Письмо для регистрации отправки не найдено.");
    }

    /// <summary>
    /// Writes the time-sent row for the message and returns a plan message with identical fields,
    /// which callers publish only after committing the session.
    /// </summary>
    private PlanSendEmailMessage SaveSendSchedule(long messageId, DateTime sendTime, User user,
        PlanSendEmailType type, ISessionContext session)
    {
        _emailTimeSentRepository.Save(
            new Storage.Server.Dal.Emails.Entities.EmailTimeSentItem { MessageId = messageId, UserId = user.Id, SendTime = sendTime, Type = type },
            session);
        return new PlanSendEmailMessage { MessageId = messageId, UserId = user.Id, SendTime = sendTime, Type = type };
    }

    /// <summary>
    /// Picks the Uid a message gets when moved. Unstored messages and negative Uids are kept;
    /// otherwise the negated Id is used, e.g. Id 42 with Uid 1001 gives -42, and Id 42 with Uid -7
    /// keeps -7, so repeated moves keep the same value.
    /// </summary>
    private static long GetLocalUid(EmailMessage message)
    {
        if (message.Id <= 0) return message.Uid;
        if (message.Uid < 0) return message.Uid;
        return -message.Id;
    }

    /// <summary>
    /// Ids of zero or less are ignored, since no send item can belong to an unstored message.
    /// </summary>
    private void ClearFailedSendState(long messageId, ISessionContext session)
    {
        if (messageId <= 0) return;
        _emailMessageSendItemsRepository.ResetFailedStateByEmailMessageId(messageId, session);
    }

    /// <summary>
    /// Inserts send items in a separate session and then publishes their positive Ids. Unlike
    /// PublishSmtpSendBatch, it publishes even when that list is empty.
    /// </summary>
    private void Register(List<EmailMessageSendItem> sendItems)
    {
        using (var sessionContext = _sessionProvider.Get(null))
        {
            _emailMessageSendItemsRepository.Insert(sendItems, sessionContext);
        }

        var sendMessage = new AppendEmailMessagesToSendMessage
        {
            Ids = sendItems.Where(x => x.Id > 0).Select(x => x.Id).ToList()
        };

        // A bus failure is logged and not rethrown, so the caller sees success while the inserted
        // rows wait unannounced.
        try
        {
            _singleRmqBus.Publish(sendMessage);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Не удалось опубликовать уведомление outbox в RabbitMQ. SendItemIds:{SendItemIds}",
                sendMessage.Ids);
        }
    }
}
