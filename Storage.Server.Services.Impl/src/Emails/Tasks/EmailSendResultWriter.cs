/*
 * Persists the outcome of one send attempt and the mailbox connection state. SaveResult first
 * decides whether an event-reminder item is finished, then returns early when nothing changed. For
 * reminders and for new items with a stored message, it opens a read-committed transaction; new
 * items also lock the message and re-read the send item. Message folder and flags, reminder
 * completion, the send item and event statuses are then written before commit. Thread updates for
 * delivered replies run afterwards outside that transaction, and their failure is only logged.
 * SaveConnectionStatus writes a holder's connection status when SMTP status changed, or when IMAP
 * send status changed and the holder is not yet handled.
 */
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using EventReminderStatus = Storage.Server.Contracts.Notifications.EventReminderStatus;

namespace Storage.Server.Services.Impl.Emails.Tasks;

/// <summary>
/// Сохранение результатов отправки и статусов подключения по email в хранилище.
/// </summary>
public sealed class EmailSendResultWriter
{
    private readonly IEventReminderRepository _eventReminderRepository;
    private readonly EmailTasksOptions _options;
    private readonly ITransactionalSessionProvider _transactionalSessionProvider;
    private readonly IEmailTimeSentRepository _emailTimeSentRepository;
    private readonly IEmailMessageSendItemsRepository _sendItemsRepository;
    private readonly IEmailMessageRepository _emailMessageRepository;
    private readonly IEmailMessageService _emailMessageService;
    private readonly IEventRepository _eventRepository;
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly ISystemClock _clock;
    private readonly ILogger<EmailSendResultWriter> _logger;

    public EmailSendResultWriter(
        IEmailMessageSendItemsRepository sendItemsRepository,
        IEmailMessageRepository emailMessageRepository,
        IEmailMessageService emailMessageService,
        IEventRepository eventRepository,
        IUserEmailRepository userEmailRepository,
        ISystemClock clock,
        ILogger<EmailSendResultWriter> logger,
        ITransactionalSessionProvider transactionalSessionProvider,
        IEmailTimeSentRepository emailTimeSentRepository,
        IEventReminderRepository eventReminderRepository,
        EmailTasksOptions options)
    {
        _sendItemsRepository = sendItemsRepository;
        _emailMessageRepository = emailMessageRepository;
        _emailMessageService = emailMessageService;
        _eventRepository = eventRepository;
        _userEmailRepository = userEmailRepository;
        _clock = clock;
        _logger = logger;
        _transactionalSessionProvider = transactionalSessionProvider;
        _emailTimeSentRepository = emailTimeSentRepository;
        _eventReminderRepository = eventReminderRepository;
        _options = options;
    }

    /// <summary>
    /// Сохранить `result` отправки items с выбором записи в БД.
    /// </summary>
    public void SaveResult(EmailMessageSendData data, ISessionContext ctx)
    {
        ArgumentNullException.ThrowIfNull(data);

        bool isEventReminderEmail = data.Item.Type == EmailMessageSendType.EventReminderNotify;
        EventReminderStatus? reminderStatus = null;

        if (isEventReminderEmail)
        {
            bool smtpOk = data.Item.SmtpStatus == EmailMessageSmtpStatus.Success;
            // A reminder is given up when SMTP did not succeed and the item is already marked for
            // deletion or failed, or has used min(MaxSmtpTryCount, 3) tries, or its Timestamp is
            // 30 minutes old. With MaxSmtpTryCount 5 the third try ends it; with 2, the second
            // does.
            bool giveUp = !smtpOk && (data.NeedDelete
                || data.Item.Status == EmailMessageSendState.Failed
                || data.Item.SmtpTryCount >= Math.Min(_options.MaxSmtpTryCount, 3)
                || data.Item.Timestamp.AddMinutes(30) <= Now());
            if (smtpOk || giveUp)
            {
                reminderStatus = smtpOk ? EventReminderStatus.Success : EventReminderStatus.Failed;
                // Either outcome finishes the reminder: the item is deleted, and SmtpStatusChanged
                // is forced so the no-change check below cannot skip the save.
                data.NeedDelete = true;
                data.SmtpStatusChanged = true;
                if (giveUp)
                    _logger.LogWarning("Event reminder email failed. SendItemId:{SendItemId}; Error:{Error}",
                        data.Item.Id, data.Item.LastSmtpError);
            }
        }

        if (!data.ImapStatusChanged && !data.SmtpStatusChanged && !data.StatusChanged)
            return;

        // Транзакция: для напоминаний о событиях и для новых писем с сохранённым сообщением.
        using ITransactionalSessionContext? tx = (isEventReminderEmail
            || (data.Item.Type == EmailMessageSendType.New && data.Item.EmailMessageId > 0))
            ? _transactionalSessionProvider.BeginTransaction(ConstsRepositories.StorageServerConnection, IsolationLevel.ReadCommitted)
            : null;
        // From here all writes use the transaction context; other item types keep the caller's
        // ctx.
        if (tx != null)
        {
            ctx = tx;
            if (data.Item.Type == EmailMessageSendType.New)
            {
                // Locks by EmailMessageId, which the transaction condition guarantees is above 0.
                _emailTimeSentRepository.LockMessage(data.Item.EmailMessageId!.Value, ctx);
                // Проверяем актуальность записи после блокировки. Если запись была изменена —
                // другой параллельный воркер уже обрабатывает неё.
                EmailMessageSendItem? current = _sendItemsRepository.GetById(data.Item.Id, ctx);
                // Returning here leaves the transaction uncommitted; the using declaration
                // disposes it, so nothing of this result is written.
                if (current == null || current.StatusTimestamp != data.Item.StatusTimestamp) return;
            }
        }

        if (_logger.IsEnabled(LogLevel.Trace))
            _logger.LogTrace("Send result: Id={Id}, Type={Type}, Status={Status}", data.Item.Id, data.Item.Type, data.Item.Status);

        // Runs before the send item is deleted or updated, inside the same transaction when there
        // is one.
        if (data.Item.Type == EmailMessageSendType.New)
            UpdateSendMessageStatus(data, ctx);

        // Only set for reminders decided above; an undecided reminder just has its send item
        // updated for another try.
        if (reminderStatus != null)
            _eventReminderRepository.CompleteEmail(data.Item.Id, reminderStatus.Value, ctx);

        // Удаляем или обновляем элемент отправки
        if (data.Item.Status == EmailMessageSendState.Success || data.NeedDelete)
            _sendItemsRepository.Delete([data.Item.Id], ctx);
        else
            _sendItemsRepository.Update(data.Item, ctx);

        switch (data.Item.Type)
        {
            // Обновляем статусы уведомлений участникам событий и письма
            case EmailMessageSendType.EventNotify:
                UpdateParticipantNotificationStatus(data, ctx);
                break;

            case EmailMessageSendType.EventResponseNotify:
                UpdateEventResponseStatus(data, ctx);
                break;
        }

        // Commit happens only after every write above succeeds; an exception before it leaves the
        // transaction to be disposed uncommitted.
        if (tx != null)
            tx.Commit();

        tx?.Dispose();

        // Дополнительные обновления (не критичные — не в транзакции основного письма)
        if (data.Item.Type == EmailMessageSendType.New && data.Item.ImapStatus == EmailMessageImapStatus.Success)
        {
            // This runs after commit; when a transaction was used, null is passed instead of its
            // context. Any exception is logged so the committed result stands.
            try { UpdateThread(data, tx == null ? ctx : null); }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Результат отправки сохранён, но цепочку обновить не удалось. EmailMessageId={EmailMessageId}",
                    data.Item.EmailMessageId);
            }
        }
    }

    public void SaveConnectionStatus(UserEmailStatusHolder? holder, ISessionContext ctx)
    {
        // SMTP changes are always saved, but IMAP-only changes are saved only while Handled is
        // false. Handled stays true after a save, so a later IMAP-only change on the same holder
        // is not written, while an SMTP change still is.
        if (holder == null) return;
        if (!holder.SmtpStatusChanged)
        {
            if (!holder.ImapSendStatusChanged || holder.Handled) return;
        }
        holder.Handled = true;
        _userEmailRepository.UpdateConnectionStatus(holder, ctx);
        // Flags are cleared only after the update returns; if it throws, they stay set while
        // Handled is already true.
        holder.ResetStatusChanged();
    }

    /// <summary>
    /// Обновить статус письма и копии IMAP после отправки или SMTP без копии в папке.
    /// </summary>
    private void UpdateSendMessageStatus(EmailMessageSendData item, ISessionContext ctx)
    {
        // Items without a stored message, or whose message was not loaded, leave message data
        // untouched.
        if (!item.Item.EmailMessageId.HasValue || item.EmailMessage == null) return;

        var messageData = new EmailMessageData { Id = item.Item.EmailMessageId.Value };
        // On IMAP success, Uid, WasSent and FolderId are saved together. The in-memory message
        // gets the same folder, so later uses of EmailMessage in this save, such as UpdateThread,
        // see it.
        if (item.Item.ImapStatus == EmailMessageImapStatus.Success)
        {
            messageData.Uid = item.Item.Uid;
            messageData.WasSent = true;
            messageData.FolderId = item.SentFolderId;
            item.EmailMessage.FolderId = item.SentFolderId;
            _emailMessageRepository.SaveData([messageData], EmailMessageDataItems.Uid | EmailMessageDataItems.WasSent | EmailMessageDataItems.FolderId, ctx);
        }
        else if (item.Item.SmtpStatus == EmailMessageSmtpStatus.Success && item.Item.NeedImapSave
            && item.SentFolderId > 0 && item.EmailMessage.FolderId != item.SentFolderId)
        {
            // When SMTP delivered but the IMAP copy is still pending, the message is moved to the
            // sent folder without a Uid. This is skipped when SentFolderId is 0 or the message is
            // already there.
            messageData.WasSent = true;
            messageData.FolderId = item.SentFolderId;
            item.EmailMessage.FolderId = item.SentFolderId;
            _emailMessageRepository.SaveData([messageData], EmailMessageDataItems.WasSent | EmailMessageDataItems.FolderId, ctx);
            _logger.LogInformation(
                "Письмо доставлено по SMTP и перенесено в «Отправленные» до записи копии в IMAP. EmailMessageId={EmailMessageId}; ImapStatus={ImapStatus}",
                item.Item.EmailMessageId, item.Item.ImapStatus);
        }
        else if (item.Item.Status == EmailMessageSendState.Failed)
        {
            // Если письмо находится в папке запланированных - переместим его в исходящие.
            if (item.EmailMessage.FolderId == item.SheduledFolderId)
            {
                // Only the stored folder changes; the in-memory EmailMessage keeps the scheduled
                // folder id.
                messageData.FolderId = item.OutboxFolderId;

                _emailMessageRepository.SaveData([messageData], EmailMessageDataItems.FolderId, ctx);
            }
        }
    }

    /// <summary>
    /// Обновить статус ответного письма и создать цепочку переписки.
    /// </summary>
    private void UpdateThread(EmailMessageSendData item, ISessionContext ctx)
    {
        // Null when the message is not a reply or the reply-to lookup found nothing, so there is
        // no thread to update.
        if (item.ReplyToMessage == null) return;

        // The replied-to message is marked WasReplied before the service updates the thread from
        // the sent message, its References and the item's UserEmailId.
        _emailMessageRepository.SaveData(
            [new EmailMessageData { Id = item.ReplyToMessage.Id, WasReplied = true }],
            EmailMessageDataItems.WasReplied, ctx);

        _emailMessageService.UpdateThread(item.EmailMessage!, item.References, item.Item.UserEmailId, ctx);
    }

    /// <summary>
    /// Обновить `NotifyStatus` участников события по результату отправки.
    /// </summary>
    private void UpdateParticipantNotificationStatus(EmailMessageSendData item, ISessionContext ctx)
    {
        if (!item.Item.ParticipantIds.FastAny(null)) return;

        // Any state other than Success or Failed maps to Partial.
        EventNotifySendStatus sendStatus = item.Item.Status switch
        {
            EmailMessageSendState.Success => EventNotifySendStatus.Success,
            EmailMessageSendState.Failed => EventNotifySendStatus.Failed,
            _ => EventNotifySendStatus.Partial,
        };

        // ParticipantIds holds comma-separated ids, so "12,15" gives [12, 15]. A non-numeric or
        // empty segment makes long.Parse throw, and the exception leaves SaveResult before commit.
        List<long> participantIds = [.. item.Item.ParticipantIds.Split(',').Select(long.Parse)];

        _eventRepository.UpdateParticipantNotifyStatus(sendStatus, Now(), participantIds, ctx);
    }

    /// <summary>
    /// Обновить статус письма ответа на событие.
    /// </summary>
    private void UpdateEventResponseStatus(EmailMessageSendData item, ISessionContext ctx)
    {
        // Unlike participant notifications, every state other than Success is reported as Failed,
        // and only the two response-status fields are written.
        EventDetail eventDetail = new()
        {
            Id = item.Item.EventId,
            ResponseSendStatus = item.Item.Status == EmailMessageSendState.Success
                ? EventNotifySendStatus.Success : EventNotifySendStatus.Failed,
            ResponseSendStatusTimestamp = Now()
        };

        _eventRepository.UpdateResponseStatus(eventDetail, Dal.Events.EventFields.ResponseSendStatus | Dal.Events.EventFields.ResponseSendStatusTimestamp, ctx);
    }

    private DateTime Now() => _clock.UtcNow.UtcDateTime;
}
