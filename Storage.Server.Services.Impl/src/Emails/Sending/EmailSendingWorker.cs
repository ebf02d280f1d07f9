/*
 * Takes email send items queued to this worker through a bounded channel, sends each one over SMTP
 * and, when the item asks for it, stores a copy in the IMAP Sent folder, then passes the results
 * on through a posting channel supplied by the caller. StartSendingAsync binds the worker to an
 * EmailSession, clears IsIdle and queues the first item. While that session is held,
 * TryAddTaskAsync can queue more items for the same customer or mailbox. ExecuteAsync is the
 * consumer: it drains the channel through ProcessItemAsync, and once the channel is empty it
 * releases the session and sets IsIdle again. _session and IsIdle are shared between callers and
 * the consumer, and the add and release paths guard them with _sync.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;

using MailKit;
using MailKit.Net.Smtp;

using MimeKit;

using Storage.Server.Contracts.Emails;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails.Sending;

public sealed class EmailSendingWorker : IDisposable
{
    /// <summary>
    /// Used before an SMTP send of a stored message: TryStartSend must succeed, or the item is
    /// skipped.
    /// </summary>
    private readonly IEmailMessageSendItemsRepository _sendItemsRepository;
    /// <summary>
    /// Used when the matching configuration key is missing.
    /// </summary>
    private const int SendingChannelCapacityDefault = 64;
    private const int SmtpSendingRetriesCountDefault = 3;
    private const int ImapSavingRetriesCountDefault = 3;

    private readonly EmailSessionPool _sessionPool;
    private readonly ISystemClock _clock;
    /// <summary>
    /// Per-worker queue of items. ExecuteAsync is its only reader. StartSendingAsync and
    /// TryAddTaskAsync write to it.
    /// </summary>
    private readonly Channel<EmailMessageSendData> _sending;
    /// <summary>
    /// ProcessItemAsync writes mailbox status holders and processed items here for later handling.
    /// </summary>
    private readonly Channel<PostingTask> _posting;
    private readonly ILogger _logger;
    /// <summary>
    /// Called with the session's server key after an SMTP connect. It gets Ajar if the connection
    /// failed and Opened otherwise.
    /// </summary>
    private readonly Action<string, ServerStatus> _setSmtpServerConnectionStatus;
    private readonly IMimeMessageBuilder _mimeMessageBuilder;
    /// <summary>
    /// The session the worker currently holds, or null when it is idle. StartSendingAsync sets it,
    /// and ExecuteAsync clears it under _sync once the queue is empty.
    /// </summary>
    private EmailSession _session;
    private readonly object _sync = new();

    public EmailSendingWorker(int id, Channel<PostingTask> posting, EmailSessionPool sessionPool, ISystemClock clock, Microsoft.Extensions.Configuration.IConfiguration configuration, ILogger logger, Action<string, ServerStatus> setSmtpServerConnectionStatus, IMimeMessageBuilder mimeMessageBuilder, IEmailMessageSendItemsRepository sendItemsRepository)
    {
        Id = id;
        _posting = posting;
        _sessionPool = sessionPool;
        _clock = clock;
        _logger = logger;
        _setSmtpServerConnectionStatus = setSmtpServerConnectionStatus;
        _mimeMessageBuilder = mimeMessageBuilder;
        _sendItemsRepository = sendItemsRepository;

        // Starts signaled, so a new worker counts as free until StartSendingAsync resets the
        // event.
        IsIdle = new(true);
        var SendingChannelCapacity = configuration.GetValue("EmailMessageSendingWorker:SendingChannelCapacity", SendingChannelCapacityDefault);
        var smtpSendingRetriesCount = configuration.GetValue("EmailMessageSendingWorker:SmtpSendingRetriesCount", SmtpSendingRetriesCountDefault);
        var imapSavingRetriesCount = configuration.GetValue("EmailMessageSendingWorker:ImapSavingRetriesCount", ImapSavingRetriesCountDefault);

        // With FullMode Wait, TryWrite returns false when 64 items (the default) are waiting, and
        // WriteAsync waits for space instead of dropping anything.
        _sending = Channel.CreateBounded<EmailMessageSendData>(new BoundedChannelOptions(SendingChannelCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait, // Ждать, если очередь заполнена
            SingleReader = true, // Оптимизация: читает только наша фоновая задача
            SingleWriter = true  // Оптимизация: пишет только основной поток
        });
        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation(
                "Create EmailSendingWorker #{Id} with parameters:\r\nSendingChannelCapacity={SendingChannelCapacity}\r\nSmtpSendingRetriesCount={SmtpSendingRetriesCount}\r\nImapSavingRetriesCount={ImapSavingRetriesCount}",
                id, SendingChannelCapacity, smtpSendingRetriesCount, imapSavingRetriesCount);
    }
    /// <summary>
    /// Worker Id
    /// </summary>
    public int Id { get; }
    /// <summary>
    /// Свободен
    /// </summary>
    public ManualResetEvent IsIdle { get; }

    /// <summary>
    /// Upper bound on how long TryAddTaskAsync waits for space in a full channel, 20 seconds.
    /// </summary>
    const int AddTaskTimeoutMilliseconds = 20000;

    /// <summary>
    /// Returns true only if the item was written. A fast path runs under the lock. If the channel
    /// is full, the method waits for space and re-checks idleness and the session under the lock
    /// each time, because the worker may release its session during the wait. A timeout or
    /// cancellation gives false rather than an exception.
    /// </summary>
    public async Task<bool> TryAddTaskAsync(EmailMessageSendData item, long customerId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        lock (_sync)
        {
        // WaitOne(0) tests the event without blocking. A signaled event means the session is
        // released, so the item has to go through StartSendingAsync instead.
        if (IsIdle.WaitOne(0) || _session == null)
            return false;
        // The item fits if the customer or the mailbox matches. For example, with a session of
        // CustomerId 5 and UserEmailId 9, customer 5 with mailbox 12 is accepted, customer 7 with
        // mailbox 9 is accepted, and customer 7 with mailbox 12 is rejected. A customerId of 0 or
        // below is always rejected here.
        if (customerId <= 0 || (_session.CustomerId != customerId && _session.UserEmailId != item.Item.UserEmailId))
            return false;


        if (_sending.Writer.TryWrite(item))
        {
            if (_logger.IsEnabled(LogLevel.Trace))
                _logger.LogTrace("Item {Item} added to worker {Worker}, userEmailId:{UserEmailId}, customerId:{CustomerId}", item.Item.Id, Id, item.Item.UserEmailId, customerId);
            return true;
        }
        }

        using var timeoutCts = new CancellationTokenSource(AddTaskTimeoutMilliseconds);
        // Either the caller's token or the 20-second timer ends the wait, and both surface as
        // OperationCanceledException.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        try
        {
            // A true result means space may be free. Another writer can still take it first, so a
            // failed TryWrite just loops back to waiting.
            while (await _sending.Writer.WaitToWriteAsync(linkedCts.Token).ConfigureAwait(false))
            {
                lock (_sync)
                {
                    if (IsIdle.WaitOne(0) || _session == null)
                        return false;
                    if (_session.CustomerId != customerId && _session.UserEmailId != item.Item.UserEmailId)
                        return false;
                    if (_sending.Writer.TryWrite(item))
                    {
                        if (_logger.IsEnabled(LogLevel.Trace))
                            _logger.LogTrace("Item {Item} added to worker {Worker}, userEmailId:{UserEmailId}, customerId:{CustomerId}", item.Item.Id, Id, item.Item.UserEmailId, customerId);
                        return true;
                    }
                }
            }
            // WaitToWriteAsync returned false, meaning the writer was completed by ExecuteAsync.
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Binds the session and queues the first item. It does not check IsIdle or take the lock, so
    /// the caller must pick a worker that is free.
    /// </summary>
    public async Task StartSendingAsync(EmailSession session, EmailMessageSendData data, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(data);

        // Assigned before the item is written, because ProcessItemAsync reads _session as soon as
        // the item is dequeued.
        _session = session;
        if (_logger.IsEnabled(LogLevel.Debug))
            _logger.LogDebug("Worker {WorkerId} assigned to EmailId {EmailId}", Id, _session.UserEmailId);

        // Reset before the write, so TryAddTaskAsync accepts follow-up items for this session.
        IsIdle.Reset();
        data.ResetStatusChanges();

        // TryWrite avoids an await when there is room. WriteAsync waits for space or for ct.
        if (!_sending.Writer.TryWrite(data))
            await _sending.Writer.WriteAsync(data, ct).ConfigureAwait(false);
        if (_logger.IsEnabled(LogLevel.Trace))
            _logger.LogTrace("Item {Item} added to worker {Worker}, userEmailId:{UserEmailId}, customerId:{CustomerId}", data.Item.Id, Id, data.Item.UserEmailId, data.Item.CustomerId);
    }

    /// <summary>
    /// The single consumer loop. It processes every buffered item, then checks under the lock
    /// whether the queue is still empty before it gives up the session. Cancelling the token makes
    /// WaitToReadAsync throw out of this method.
    /// </summary>
    public async Task ExecuteAsync(CancellationToken token)
    {
        var reader = _sending.Reader;
        while (!token.IsCancellationRequested)
        {
            while (await reader.WaitToReadAsync(token).ConfigureAwait(false))
            {
                // Drains everything buffered right now before the idle check below.
                while (reader.TryRead(out var item))
                {
                    try
                    {
                        await ProcessItemAsync(item, token).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Reached only when something escapes ProcessItemAsync, such as a
                        // cancelled posting write. The item is marked Failed and the loop moves on
                        // to the next one.
                        item.SetStatus(Now(), Contracts.Entities.Email.EmailMessageSendState.Failed, ex.Message);
                        _logger.LogError(ex, "Worker {WorkerId} failed to process item for UserEmailId {UserEmailId}", Id, _session.UserEmailId);
                    }
                }

                // The lock stops TryAddTaskAsync from writing between the Count check and the
                // release. If an item arrived after the drain, Count is non-zero, the session is
                // kept, and WaitToReadAsync returns it on the next pass.
                lock (_sync)
                {
                if (reader.Count == 0)
                {
                    if (_session != null)
                    {
                        if (_logger.IsEnabled(LogLevel.Trace))
                            _logger.LogTrace("Release session {Session}", _session.Key);
                        _session.Release();
                        _session = null;
                    }
                    // Signals that the worker is free for a new StartSendingAsync call.
                    IsIdle.Set();
                }
                }
            }
        }

        // After Complete, TryWrite fails and WaitToWriteAsync returns false, so any later
        // TryAddTaskAsync returns false.
        _sending.Writer.Complete();
        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("Worker {WorkerId} finished. Channel closed.", Id);
    }

    /// <summary>
    /// Sets In-Reply-To and References from the replied-to message id. If the original's folder is
    /// known and IMAP is connected, it also reads that message's headers by UID and appends its
    /// References values, so the thread chain is kept.
    /// </summary>
    private static async Task AddReferences(EmailMessageSendData data, EmailSession session, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(data.ReplyToMessage.MessageId))
        {
            data.MimeMessage.InReplyTo = data.ReplyToMessage.MessageId;
            data.MimeMessage.References.Add(data.ReplyToMessage.MessageId);
        }
        // The folder is looked up by id among the session's folders. No match skips the IMAP
        // lookup, and only the message id is used.
        var folder = session.EmailFolders.FirstOrDefault(f => f.Id == data.ReplyToMessage.FolderId);
        if (folder != null && session.Imap?.Status == EmailProtocolConnectionStatus.Connected && session.Imap.GetFolder(folder.Path, ct) is IMailFolder imapFolder)
        {
            if (!imapFolder.IsOpen)
                await imapFolder.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
            // IMAP UIDs are 32-bit unsigned, hence the cast from the stored value.
            var messge = await imapFolder.GetHeadersAsync(new UniqueId((uint)data.ReplyToMessage.Uid), ct).ConfigureAwait(false);
            foreach (var headerItem in messge)
            {
                if (headerItem.Id == HeaderId.References)
                {
                    var referencesString = headerItem.Value;

                    if (!string.IsNullOrEmpty(referencesString))
                    {
                        // Each References header value is added whole, as one entry.
                        data.MimeMessage.References.Add(referencesString);
                        data.References ??= new();
                        data.References.Add(referencesString);
                    }
                }
            }
            // Closing with false does not expunge, and the folder was opened read-only.
            await imapFolder.CloseAsync(false, ct).ConfigureAwait(false);
        }


    }

    /// <summary>
    /// Timestamps come from the injected clock, in UTC.
    /// </summary>
    private DateTime Now() => _clock.UtcNow.UtcDateTime;

    /// <summary>
    /// Runs in two stages. The SMTP stage runs unless SMTP is already completed or 3 tries are used
    /// up. The IMAP stage runs only after SMTP has completed. Errors are logged and not rethrown.
    /// The finally block posts the mailbox status when it changed, and always posts the item,
    /// including after an early return.
    /// </summary>
    private async Task ProcessItemAsync(EmailMessageSendData item, CancellationToken token)
    {
        if (_logger.IsEnabled(LogLevel.Trace))
            _logger.LogTrace("Processing item {ItemId}", item.Item.Id);

        try
        {
            // For example, with SmtpTryCount at 2 the attempt runs and the count becomes 3. On the
            // next pass this stage is skipped.
            if (item.Item.SmtpStatus != Contracts.Entities.Email.EmailMessageSmtpStatus.Completed && item.Item.SmtpTryCount < 3)
            {
                // The SMTP connection is opened lazily, once per session, and its result is
                // reported through the status callback.
                if (_session.Smtp == null)
                {
                    await _sessionPool.EnsureConnectionsAsync(_session, EmailSessionConnections.Smtp, token).ConfigureAwait(false);
                    _setSmtpServerConnectionStatus(_session.ServerKey, _session.Smtp.Status == EmailProtocolConnectionStatus.Failed ? ServerStatus.Ajar : ServerStatus.Opened);
                }
                // Counted before the connection check, so an attempt on a dead connection also
                // uses up one of the 3 tries.
                item.Item.SmtpTryCount++;
                item.SmtpStatusChanged = true;
                if (_session.Smtp.Status != EmailProtocolConnectionStatus.Connected)
                    item.SetSmtpStatus(Now(), Contracts.Entities.Email.EmailMessageSmtpStatus.FailedTemporary, _session.Smtp.StatusError);
                else
                {
                    await CompletingMimeMessage(item, token).ConfigureAwait(false);
                    if (item.Item.Type == Contracts.Emails.EmailMessageSendType.Sending)
                    {
                        // A null or non-positive id skips claiming and status changes. Raw
                        // messages are sent directly.
                        if (item.Item.EmailMessageId is > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            // False means the message could not be claimed for sending. Change
                            // flags are cleared and the item is still posted by finally.
                            if (!_sendItemsRepository.TryStartSend(item.Item))
                            {
                                item.ResetStatusChanges();
                                return;
                            }
                            item.SetStatus(Now(), Contracts.Entities.Email.EmailMessageSendState.InProgress);
                        }
                    }
                    await SmtpSendProcessAsync(item, _session.Smtp, token).ConfigureAwait(false);
                }
            }
            if (item.Item.NeedImapSave)
            {
                // For example, if SMTP ended as FailedRetry on this pass, saving is skipped. An
                // ImapTryCount of 3 also skips it.
                if (item.Item.SmtpStatus == Contracts.Entities.Email.EmailMessageSmtpStatus.Completed && item.Item.ImapStatus != Contracts.Entities.Email.EmailMessageImapStatus.Completed && item.Item.ImapTryCount < 3)
                {
                    await _sessionPool.EnsureConnectionsAsync(_session, EmailSessionConnections.Imap, token).ConfigureAwait(false);
                    if (_session.Imap.Status != EmailProtocolConnectionStatus.Connected)
                        item.SetImapStatus(Now(), Contracts.Entities.Email.EmailMessageImapStatus.FailedTemporary, _session.Imap.StatusError);
                    else
                    {
                        // Builds the message again, so the IMAP stage does not depend on the SMTP
                        // stage having run in the same pass.
                        await  CompletingMimeMessage(item, token).ConfigureAwait(false);
                        await ImapSaveProcessAsync(item, _session, token).ConfigureAwait(false);
                        if (item.Item.ImapStatus == Contracts.Entities.Email.EmailMessageImapStatus.Completed)
                            item.SetStatus(Now(), Contracts.Entities.Email.EmailMessageSendState.Success);
                    }
                }
            }
            else if (item.Item.SmtpStatus == Contracts.Entities.Email.EmailMessageSmtpStatus.Completed)
                item.SetStatus(Now(), Contracts.Entities.Email.EmailMessageSendState.Success);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,"Error sending email message");
        }
        finally
        {
            // An IMAP send status change is posted only once, because Handled is set. An SMTP
            // status change is posted whenever it is flagged.
            if (_session.UserEmailHolder.SmtpStatusChanged || (_session.UserEmailHolder.ImapSendStatusChanged && !_session.UserEmailHolder.Handled))
            {
                _session.UserEmailHolder.Handled=true;
                await _posting.Writer.WriteAsync(new PostingTask { EmailStatus = _session.UserEmailHolder }, token).ConfigureAwait(false);
            }
            await _posting.Writer.WriteAsync(new PostingTask { Message = item }, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds MimeMessage. A stored message (positive EmailMessageId) is built from EmailMessage,
    /// with reply references added. Otherwise the raw Item.Message text is parsed. The session's
    /// Sent, Outbox and scheduled folder ids are then copied onto the item.
    /// </summary>
    private async Task CompletingMimeMessage(EmailMessageSendData item, CancellationToken token)
    {
        if (item.Item.EmailMessageId > 0)
        {
            item.MimeMessage = _mimeMessageBuilder.ToMimeMessage(item.EmailMessage);
            if (item.ReplyToMessage != null)
            {
                if (_logger.IsEnabled(LogLevel.Trace))
                    _logger.LogTrace("Item {ItemId} is reply to {ReplyToMessageId}", item.Item.Id, item.ReplyToMessage.Id);
                item.References ??= new();
                // The replied-to id goes into References first, and AddReferences then appends the
                // original's own chain.
                item.References.Add(item.ReplyToMessage.MessageId);
                // AddReferences reads the original's headers over IMAP. If the connection is not
                // up, it skips that lookup.
                await _sessionPool.EnsureConnectionsAsync(_session, EmailSessionConnections.Imap, token).ConfigureAwait(false);
                await AddReferences(item, _session, token).ConfigureAwait(false);
            }
        }
        else
            item.MimeMessage = _mimeMessageBuilder.StringToMessage(item.Item.Message);

        item.SentFolderId = _session.SentFolderId;
        item.OutboxFolderId = _session.OutboxFolderId;
        item.SheduledFolderId = _session.SheduledFolderId;
    }

    /// <summary>
    /// Sends once and never rethrows. Rejected sender, recipient or message, missing connection or
    /// authentication, and argument or state errors are final. Only stored items of type Sending
    /// get the retry path: they are set to Queued with FailedRetry. Every other failure becomes
    /// Failed.
    /// </summary>
    private async Task SmtpSendProcessAsync(EmailMessageSendData item, ISmtpConnection smtp, CancellationToken token)
    {
        try
        {
            await smtp.SendAsync(item.MimeMessage, token).ConfigureAwait(false);
            item.SetSmtpStatus(_clock.UtcNow.UtcDateTime, Contracts.Entities.Email.EmailMessageSmtpStatus.Completed);
        }
        catch (Exception ex)
        {
            bool finalFail = ex
                is ServiceNotConnectedException
                or ServiceNotAuthenticatedException
                or ArgumentException
                or InvalidOperationException ||
                (ex is SmtpCommandException cmdEx &&
                 cmdEx.ErrorCode is SmtpErrorCode.SenderNotAccepted
                 or SmtpErrorCode.RecipientNotAccepted
                 or SmtpErrorCode.MessageNotAccepted);

            if (item.Item.Type == Contracts.Emails.EmailMessageSendType.Sending && item.Item.EmailMessageId > 0)
            {
                if (!finalFail)
                {
                    item.SetStatus(Now(), Contracts.Entities.Email.EmailMessageSendState.Queued);
                    item.SetSmtpStatus(Now(), Contracts.Entities.Email.EmailMessageSmtpStatus.FailedRetry, ex.Message);
                }
                else
                    item.SetSmtpStatus(Now(), Contracts.Entities.Email.EmailMessageSmtpStatus.Failed, ex.Message);
            }
            else
                item.SetSmtpStatus(Now(), Contracts.Entities.Email.EmailMessageSmtpStatus.Failed, ex.Message);

            // Logged for both retryable and final failures.
            _logger.LogError(ex, "Final SMTP send failure for EmailMessageId {EmailMessageId}", item.Item.EmailMessageId);
        }
    }

    /// <summary>
    /// Files the sent copy in the Sent folder. If a Drafts UID is known, it moves the draft there.
    /// If that is not possible or gives no UID, it appends the MIME message instead. The new UID
    /// and UIDVALIDITY are stored on success. If IMAP is not connected, the session's error status
    /// is used.
    /// </summary>
    private async Task ImapSaveProcessAsync(EmailMessageSendData item, EmailSession session, CancellationToken ct)
    {
        // Try to move the message that was saved as draft to the Sent folder
        if (session.Imap.Status == EmailProtocolConnectionStatus.Connected)
        {
            var sent = await session.GetSentFolderAsync(ct).ConfigureAwait(false);
            // Without a Sent folder nothing can be saved, so the failure is final.
            if (sent == null)
                item.SetImapStatus(_clock.UtcNow.UtcDateTime, Contracts.Entities.Email.EmailMessageImapStatus.FailedFinal, "Sent folder not found");
            else
            {
                var moved = false;
                if (item.Item.DraftsUid > 0)
                {
                    try
                    {
                        var drafts = await session.GetDraftsFolderForWriteAsync(ct).ConfigureAwait(false);
                        // A missing Drafts folder gives a null UID, which falls through to the
                        // append below.
                        var destinationUid = drafts != null
                            ? await drafts.MoveToAsync(new UniqueId((uint)item.Item.DraftsUid), sent, ct).ConfigureAwait(false)
                            : null;
                        if (destinationUid != null)
                        {
                            moved = true;
                            // UID and UIDVALIDITY are stored together, because a UID identifies a
                            // message only within one UIDVALIDITY.
                            item.Item.Uid = destinationUid.Value.Id;
                            item.Item.UidValidity = (long)destinationUid.Value.Validity;
                            item.SetImapStatus(_clock.UtcNow.UtcDateTime, Contracts.Entities.Email.EmailMessageImapStatus.Completed);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Move errors are only logged, so the append fallback still runs.
                        _logger.LogError(ex, "Failed to move message for EmailMessageId {EmailMessageId}", item.Item.EmailMessageId);
                    }
                }

                // If moving fails, we need to append the message to the Sent folder
                if (!moved)
                {
                    try
                    {
                        // Flagged Seen so the sent copy does not show as unread.
                        var destinationUid = await sent.AppendAsync(FormatOptions.Default, item.MimeMessage, MessageFlags.Seen, ct).ConfigureAwait(false);
                        if (destinationUid != null)
                        {
                            item.Item.Uid = destinationUid.Value.Id;
                            item.Item.UidValidity = (long)destinationUid.Value.Validity;
                            item.SetImapStatus(_clock.UtcNow.UtcDateTime, Contracts.Entities.Email.EmailMessageImapStatus.Completed);
                        }
                        else
                            item.SetImapStatus(_clock.UtcNow.UtcDateTime, Contracts.Entities.Email.EmailMessageImapStatus.FailedFinal, "Send.Append return null");
                    }
                    catch (ServiceNotConnectedException ex)
                    {
                        _logger.LogError(ex, "Failed to append message for EmailMessageId {EmailMessageId}", item.Item.EmailMessageId);
                        // A dropped connection also marks the mailbox-level IMAP send status as
                        // Failed, not just this item.
                        session.UserEmailHolder.SetImapSendStatus(Contracts.Emails.EmailProtocolConnectionStatus.Failed, _clock.UtcNow.UtcDateTime);
                        item.SetImapStatus(_clock.UtcNow.UtcDateTime, Contracts.Entities.Email.EmailMessageImapStatus.FailedFinal, ex.Message);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to append message for EmailMessageId {EmailMessageId}", item.Item.EmailMessageId);
                        item.SetImapStatus(_clock.UtcNow.UtcDateTime, Contracts.Entities.Email.EmailMessageImapStatus.FailedFinal, ex.Message);
                    }
                }
            }
        }
        else
            item.SetImapStatus(_clock.UtcNow.UtcDateTime, session.ErrorMessageStatus);
    }



    public void Dispose()
    {
    }
}

/// <summary>
/// Unit of work for the posting channel. ProcessItemAsync fills exactly one of the two properties
/// per task.
/// </summary>
public sealed class PostingTask
{
    public EmailMessageSendData Message { get; set; }
    public UserEmailStatusHolder EmailStatus { get; set; }
}
