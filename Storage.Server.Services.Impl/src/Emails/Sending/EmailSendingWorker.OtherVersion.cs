/*
 * Sends queued email messages over SMTP and then, when a message asks for it, saves it to the Sent
 * folder over IMAP, all within one session bound to a single mailbox or customer.
 * StartSendingAsync binds a session, marks the worker busy and queues the first item;
 * TryAddTaskAsync queues further items only while the worker is busy with a matching session.
 * ExecuteAsync drains the bounded channel through ProcessItemAsync and, once the channel is empty,
 * releases the session and signals IsIdle. Every processed item, and any changed mailbox status,
 * is written as a PostingTask to the shared posting channel. The semaphore keeps the add check and
 * the empty-channel release from running at the same time.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Channels;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using MimeKit;
using MailKit;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails.Sending
{
    /// <summary>
    /// Each instance owns one private sending channel and holds at most one session at a time; in
    /// the code shown, Id appears only in log messages.
    /// </summary>
    public sealed class EmailSendingWorker:IDisposable
    {
        public int Id { get; }
        /// <summary>
        /// Signaled while no session is bound: it starts set, StartSendingAsync resets it, and
        /// ExecuteAsync sets it again when the channel is empty.
        /// </summary>
        public ManualResetEvent IsIdle { get; }

        /// <summary>
        /// Defaults used when the matching EmailMessageSendingWorker configuration keys are absent.
        /// </summary>
        private const int SendingChannelCapacityDefault = 64;
        private const int SmtpSendingRetriesCountDefault = 3;
        private const int ImapSavingRetriesCountDefault = 3;
        private readonly ISmtpConnectionProvider _smtpConnectionProvider;
        private readonly IImapConnectionProvider _imapConnectionProvider;
        private readonly ISystemClock _clock;
        /// <summary>
        /// Per-worker queue; ExecuteAsync is its only reader.
        /// </summary>
        private readonly Channel<EmailMessageSendData> _sending;
        /// <summary>
        /// Shared output channel passed in by the constructor; results and status updates are
        /// written here and never read by this class.
        /// </summary>
        private readonly Channel<PostingTask> _posting;
        private readonly ILogger _logger;
        /// <summary>
        /// Receives the session's server key and whether opening the SMTP connection succeeded.
        /// </summary>
        private readonly Action<string, ServerStatus> _setSmtpServerConnectionStatus;
        private readonly IMimeMessageBuilder _mimeMessageBuilder;
        /// <summary>
        /// Guards the busy check in TryAddTaskAsync and the release step in ExecuteAsync against
        /// each other.
        /// </summary>
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);
        private readonly int _smtpSendingRetriesCount;
        private readonly int _imapSavingRetriesCount;
        /// <summary>
        /// Null while the worker is idle; the connections and folders opened during processing are
        /// stored on it and reused for every later item.
        /// </summary>
        private EmailSendingSession? _session = null;

        public EmailSendingWorker(int id, Channel<PostingTask> posting, ISmtpConnectionProvider smtpConnectionProvider,
            IImapConnectionProvider imapConnectionProvider, ISystemClock clock, IConfiguration configuration,
            ILogger logger, Action<string, ServerStatus> setSmtpServerConnectionStatus, IMimeMessageBuilder mimeMessageBuilder)
        {
            IsIdle = new ManualResetEvent(true);
            Id = id;
            _posting = posting;
            _smtpConnectionProvider = smtpConnectionProvider;
            _imapConnectionProvider = imapConnectionProvider;
            _clock = clock;
            _logger = logger;
            _setSmtpServerConnectionStatus = setSmtpServerConnectionStatus;
            _mimeMessageBuilder = mimeMessageBuilder;
            // With no configuration, the channel holds 64 items and SMTP and IMAP each get 3
            // attempts.
            var sendingChannelCapacity = configuration.GetValue("EmailMessageSendingWorker:SendingChannelCapacity", SendingChannelCapacityDefault);
            var smtpSendingRetriesCount = configuration.GetValue("EmailMessageSendingWorker:SmtpSendingRetriesCount", SmtpSendingRetriesCountDefault);
            var imapSavingRetriesCount = configuration.GetValue("EmailMessageSendingWorker:ImapSavingRetriesCount", ImapSavingRetriesCountDefault);
            _smtpSendingRetriesCount = smtpSendingRetriesCount;
            _imapSavingRetriesCount = imapSavingRetriesCount;
            // With FullMode set to Wait, a writer facing a full channel waits for the reader to
            // make room instead of dropping the item.
            _sending = Channel.CreateBounded<EmailMessageSendData>(
                new BoundedChannelOptions(sendingChannelCapacity)
                {
                    FullMode = BoundedChannelFullMode.Wait,
                    SingleReader = true,
                    SingleWriter = true
                }
            );
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("Create EmailSendingWorker #{Id} with parameters:\r\n" +
                    "SendingChannelCapacity={SendingChannelCapacity}\r\n" +
                    "SmtpSendingRetriesCount={SmtpSendingRetriesCount}\r\n" +
                    "ImapSavingRetriesCount={ImapSavingRetriesCount}",
                    id, sendingChannelCapacity, smtpSendingRetriesCount, imapSavingRetriesCount);
        }

        /// <summary>
        /// Returns true only if the worker is busy and either customerId is positive and equals the
        /// session's CustomerId, or the item's UserEmailId equals the session's; because &amp;&amp;
        /// binds tighter than ||, a customerId of 0 leaves only the UserEmailId match.
        /// </summary>
        public async Task<bool> TryAddTaskAsync(EmailMessageSendData item, long customerId, CancellationToken ct)
        {
            await _semaphore.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // WaitOne(0) tests the event without blocking; a set event means idle, so nothing
                // is added.
                if (!IsIdle.WaitOne(0) && _session != null)
                    if (customerId > 0L && _session.CustomerId == customerId || _session.UserEmailId == item.Item.UserEmailId)
                    {
                        // TryWrite is the fast path; WriteAsync waits for space while the
                        // semaphore is still held, which also delays the release step in
                        // ExecuteAsync.
                        if (!_sending.Writer.TryWrite(item))
                            await _sending.Writer.WriteAsync(item, ct).ConfigureAwait(false);
                        if (_logger.IsEnabled(LogLevel.Trace))
                            _logger.LogTrace("Item {Item} added to worker {Worker}, userEmailId:{UserEmailId}, customerId:{CustomerId}",
                                item.Item.Id, Id, item.Item.UserEmailId, customerId);
                        return true;
                    }
            }
            finally
            {
                _semaphore.Release();
            }
            // Reached when the worker is idle, has no session, or the session belongs to a
            // different mailbox and customer.
            return false;
        }

        /// <summary>
        /// Binds the session and queues the first item without taking the semaphore or checking
        /// IsIdle; any session already stored is replaced.
        /// </summary>
        public async Task StartSendingAsync(EmailSendingSession session, EmailMessageSendData data, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(session);
            ArgumentNullException.ThrowIfNull(data);
            _session = session;
            if (_logger.IsEnabled(LogLevel.Debug))
                _logger.LogDebug("Worker {WorkerId} assigned to EmailId {EmailId}", Id, _session.UserEmailId);
            // Once this reset is done, TryAddTaskAsync starts accepting matching items for this
            // session.
            IsIdle.Reset();
            data.ResetStatusChanges();
            if (!_sending.Writer.TryWrite(data))
                await _sending
                    .Writer
                    .WriteAsync(data, ct)
                    .ConfigureAwait(false);
            if (_logger.IsEnabled(LogLevel.Trace))
                _logger.LogTrace("Item {Item} added to worker {Worker}, userEmailId:{UserEmailId}, customerId:{CustomerId}", 
                    data.Item.Id, Id, data.Item.UserEmailId, data.Item.CustomerId);
        }

        /// <summary>
        /// Runs until the token is cancelled. A false result from WaitToReadAsync, which happens
        /// only after the channel is completed, restarts the loop.
        /// </summary>
        public async Task ExecuteAsync(CancellationToken token)
        {
            var reader = _sending.Reader;
            while (!token.IsCancellationRequested)
            {
                if (!await reader.WaitToReadAsync(token).ConfigureAwait(false))
                    continue;
                // Drains every item available now; an exception escaping ProcessItemAsync marks
                // only that item as Error, and the loop goes on to the next item.
                while (reader.TryRead(out var item))
                    try
                    {
                        await ProcessItemAsync(item, token).ConfigureAwait(false);
                    }
                    catch (Exception e)
                    {
                        item.SetStatus(Now(), EmailMessageSendState.Error, e.Message);
                        _logger?.LogError(e, "Worker {WorkerId} failed to process item for UserEmailId {UserEmailId}", Id, _session.UserEmailId);
                    }
                // Under the semaphore, an empty channel means no matching item can still arrive,
                // so the session is released and the worker goes idle. If TryAddTaskAsync queued
                // items in the meantime, Count is above zero and the session is kept for the next
                // pass.
                await _semaphore.WaitAsync(token).ConfigureAwait(false);
                try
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
                        IsIdle.Set();
                    }
                }
                finally
                {
                    _semaphore.Release();
                }
            }
            // Completing the writer after the loop ends makes later writes to this channel fail.
            _sending.Writer.Complete();
            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation("Worker {WorkerId} finished. Channel closed.", Id);
        }

        /// <summary>
        /// Puts the replied-to message's Message-ID into InReplyTo and References. If that
        /// message's folder is known to the session and IMAP is connected, its References headers
        /// are fetched by UID and each value is copied into both the MIME References and
        /// data.References.
        /// </summary>
        private static async Task AddReferences(EmailMessageSendData data, EmailSendingSession session, CancellationToken ct)
        {
            if (!string.IsNullOrEmpty(data.ReplyToMessage.MessageId))
            {
                data.MimeMessage.InReplyTo = data.ReplyToMessage.MessageId; 
                data.MimeMessage.References.Add(data.ReplyToMessage.MessageId);
            }
            var folder = session.EmailFolders.FirstOrDefault(f => f.Id == data.ReplyToMessage.FolderId);
            if (folder != null)
            {
                var imapFolder = session.Imap != null && session.Imap.Status == EmailProtocolConnectionStatus.Ok
                    ? session.Imap.GetFolder(folder.Path, ct) : null;
                if (imapFolder != null)
                {
                    if (!imapFolder.IsOpen)
                        await imapFolder.OpenAsync(FolderAccess.ReadOnly, ct).ConfigureAwait(false);
                    // The stored Uid is a long and is cast to uint, the type UniqueId takes.
                    var headers = await imapFolder.GetHeadersAsync(new UniqueId((uint)data.ReplyToMessage.Uid), ct, null).ConfigureAwait(false);
                    foreach (var h in headers)
                    {
                        if (h.Id == HeaderId.References)
                        {
                            var id = h.Value;
                            if (!string.IsNullOrEmpty(id))
                            {
                                data.MimeMessage.References.Add(id);
                                (data.References ??= new List<string>()).Add(id);
                            }
                        }
                    }
                    // Passing false closes the folder without expunging deleted messages.
                    await imapFolder.CloseAsync(false, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Current UTC time from the injected clock, used for every status timestamp.
        /// </summary>
        private DateTime Now()
        {
            return _clock.UtcNow.UtcDateTime;
        }

        /// <summary>
        /// Runs two stages. SMTP runs while the message is not yet sent and attempts remain: with 3
        /// retries and SmtpTryCount at 2, one more attempt is made and the count becomes 3, so
        /// later passes skip SMTP. IMAP saving then runs only after a successful send. Exceptions
        /// are logged and swallowed, and the finally block always posts results.
        /// </summary>
        private async Task ProcessItemAsync(EmailMessageSendData item, CancellationToken token)
        {
            if (_logger.IsEnabled(LogLevel.Trace))
                _logger.LogTrace("Processing item {ItemId}", item.Item.Id);
            try
            {
                if (item.Item.SmtpStatus != EmailMessageSmtpStatus.Send && item.Item.SmtpTryCount < _smtpSendingRetriesCount)
                {
                    // The SMTP connection is opened once per session and reused by every later
                    // item in the same session.
                    if (_session.Smtp == null)
                    {
                        _session.Smtp = await _smtpConnectionProvider
                            .GetSmtpConnectionAsync(_session.UserEmailHolder.Email, _session.Sasl.SmtpSaslMechanism, token)
                            .ConfigureAwait(false);
                        _session.UserEmailHolder.SetSmtpStatus(_session.Smtp.Status, Now(), null);
                        // ConnectionError is reported as Error; every other connection status,
                        // including non-Ok ones, is reported as Success.
                        _setSmtpServerConnectionStatus.Invoke(_session.ServerKey, _session.Smtp.Status == EmailProtocolConnectionStatus.ConnectionError ? ServerStatus.Error : ServerStatus.Success);
                    }
                    // The attempt is counted before the outcome is known, so a missing connection
                    // also uses up one attempt.
                    item.Item.SmtpTryCount++;
                    item.SmtpStatusChanged = true;
                    if (_session.Smtp.Status != EmailProtocolConnectionStatus.Ok)
                    {
                        item.SetSmtpStatus(Now(), EmailMessageSmtpStatus.NoConnection, _session.Smtp.StatusError);
                    }
                    else
                    {
                        // The MIME message and folder ids are built before each send attempt.
                        await CompletingMimeMessage(item, token).ConfigureAwait(false);
                        await SmtpSendProcessAsync(item, _session.Smtp, token).ConfigureAwait(false);
                    }
                }
                if (item.Item.NeedImapSave)
                {
                    // Saving requires a successful SMTP send in this pass or an earlier one, an
                    // IMAP status other than Send, and remaining IMAP attempts; ImapTryCount is
                    // compared here but not incremented in this class.
                    if (item.Item.SmtpStatus == EmailMessageSmtpStatus.Send && item.Item.ImapStatus != EmailMessageImapStatus.Send 
                        && item.Item.ImapTryCount < _imapSavingRetriesCount)
                    {
                        if (_session.Imap == null)
                        {
                            _session.Imap = await _imapConnectionProvider
                            .GetImapConnectionAsync(_session.UserEmailHolder.Email, _session.Sasl.ImapSaslMechanism, token)
                            .ConfigureAwait(false);
                            _session.UserEmailHolder.SetImapSendStatus(_session.Imap.Status, Now(), _session.Imap.StatusError);
                        }
                        if (_session.Imap.Status != EmailProtocolConnectionStatus.Ok)
                        {
                            item.SetImapStatus(Now(), EmailMessageImapStatus.NoConnection, _session.Imap.StatusError);
                        }
                        else
                        {
                            // Builds the MIME message again, including reply references, before it
                            // is saved.
                            await CompletingMimeMessage(item, token).ConfigureAwait(false);
                            await ImapSaveProcessAsync(item, _session, token).ConfigureAwait(false);
                            // The overall state becomes Send only once the IMAP save has
                            // succeeded; when no save is needed, the SMTP result alone decides it.
                            if (item.Item.ImapStatus == EmailMessageImapStatus.Send)
                                item.SetStatus(Now(), EmailMessageSendState.Send, null);
                        }
                    }
                }
                else if (item.Item.SmtpStatus == EmailMessageSmtpStatus.Send)
                    item.SetStatus(Now(), EmailMessageSendState.Send, null);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Error sending email message");
            }
            finally
            {
                // A changed SMTP status is posted every time; a changed IMAP status alone is
                // posted only until Handled is set.
                if (_session.UserEmailHolder.SmtpStatusChanged || (_session.UserEmailHolder.ImapSendStatusChanged && !_session.UserEmailHolder.Handled))
                {
                    _session.UserEmailHolder.Handled = true;
                    await _posting
                        .Writer
                        .WriteAsync(new PostingTask { EmailStatus = _session.UserEmailHolder }, token)
                        .ConfigureAwait(false);
                }
                // The item is posted after each pass, whether it succeeded, failed or threw.
                await _posting
                    .Writer
                    .WriteAsync(new PostingTask { Message = item }, token)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A positive EmailMessageId means the MIME message is built from the stored EmailMessage;
        /// otherwise the raw Message string is parsed. For replies, IMAP is opened if needed
        /// because AddReferences reads the original message's headers. The session's folder ids are
        /// then copied onto the item.
        /// </summary>
        private async Task CompletingMimeMessage(EmailMessageSendData item, CancellationToken token)
        {
            if (item.Item.EmailMessageId > 0L)
            {
                item.MimeMessage = _mimeMessageBuilder.ToMimeMessage(item.EmailMessage);
                if (item.ReplyToMessage != null)
                {
                    if (_logger.IsEnabled(LogLevel.Trace))
                        _logger.LogTrace("Item {ItemId} is reply to {ReplyToMessageId}", item.Item.Id, item.ReplyToMessage.Id);
                    (item.References ??= new List<string>()).Add(item.ReplyToMessage.MessageId);
                    if (_session.Imap == null)
                    {
                        _session.Imap = await _imapConnectionProvider
                        .GetImapConnectionAsync(_session.UserEmailHolder.Email, _session.Sasl.ImapSaslMechanism, token)
                        .ConfigureAwait(false);
                        _session.UserEmailHolder.SetImapSendStatus(_session.Imap.Status, Now(), _session.Imap.StatusError);
                    }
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
        /// Send failures are caught here and stored as SendError with the exception text, so they
        /// never reach the catch block in ProcessItemAsync.
        /// </summary>
        private async Task SmtpSendProcessAsync(EmailMessageSendData item, ISmtpConnection smtp, CancellationToken token)
        {
            try
            {
                await smtp.SendAsync(item.MimeMessage, token).ConfigureAwait(false);
                item.SetSmtpStatus(_clock.UtcNow.UtcDateTime, EmailMessageSmtpStatus.Send, null);
            }
            catch (Exception e)
            {
                item.SetSmtpStatus(_clock.UtcNow.UtcDateTime, EmailMessageSmtpStatus.SendError, e.Message);
                _logger?.LogError(e, "Final SMTP send failure for EmailMessageId {EmailMessageId}", item.Item.EmailMessageId);
            }
        }

        /// <summary>
        /// Moves the draft from Drafts to Sent when DraftsUid is positive. If there is no draft,
        /// the move throws, or it returns no UID, the message is appended to Sent flagged as Seen.
        /// Either way the new UID and UIDVALIDITY are stored on the item.
        /// </summary>
        private async Task ImapSaveProcessAsync(EmailMessageSendData item, EmailSendingSession session, CancellationToken ct)
        {
            if (session.Imap.Status == EmailProtocolConnectionStatus.Ok)
            {
                // Folders are fetched once per session; only one folder stays selected, so Drafts
                // is reopened read-write before a move.
                if (session.Drafts == null)
                {
                    session.Drafts = await session.Imap.GetSpecialFolderAsync(SpecialUseFolder.Drafts, ct).ConfigureAwait(false);
                    await session.Drafts.OpenAsync(FolderAccess.ReadWrite, ct).ConfigureAwait(false);
                }
                if (session.Sent == null)
                { 
                    session.Sent = await session.Imap.GetSpecialFolderAsync(SpecialUseFolder.Sent, ct).ConfigureAwait(false);
                    await session.Sent.OpenAsync(FolderAccess.ReadWrite, ct).ConfigureAwait(false);
                }
                var moved = false;
                if (item.Item.DraftsUid > 0L)
                {
                    try
                    {
                        if (!session.Drafts.IsOpen)
                            await session.Drafts.OpenAsync(FolderAccess.ReadWrite, ct).ConfigureAwait(false);
                        var resultUid = await session.Drafts.MoveToAsync(new UniqueId((uint)item.Item.DraftsUid), session.Sent, ct).ConfigureAwait(false);
                        // A null result leaves moved false, so the append step below runs.
                        if (resultUid != null)
                        {
                            moved = true;
                            item.Item.Uid = (long)resultUid.Value.Id;
                            item.Item.UidValidity = (long)resultUid.Value.Validity;
                            item.SetImapStatus(_clock.UtcNow.UtcDateTime, EmailMessageImapStatus.Send, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Failed to move message for EmailMessageId {EmailMessageId}", item.Item.EmailMessageId);
                    }
                }
                if (!moved)
                {
                    try
                    {
                        var res = await session.Sent.AppendAsync(FormatOptions.Default, item.MimeMessage, MessageFlags.Seen, ct).ConfigureAwait(false);
                        if (res != null)
                        {
                            item.Item.Uid = (long)res.Value.Id;
                            item.Item.UidValidity = (long)res.Value.Validity;
                            item.SetImapStatus(_clock.UtcNow.UtcDateTime, EmailMessageImapStatus.Send, null);
                        }
                        else
                        {
                            // The append finished but returned no UID, so the save is recorded as
                            // an error.
                            item.SetImapStatus(_clock.UtcNow.UtcDateTime, EmailMessageImapStatus.SendError, "Send.Append return null");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger?.LogError(ex, "Failed to append message for EmailMessageId {EmailMessageId}", item.Item.EmailMessageId);
                        item.SetImapStatus(_clock.UtcNow.UtcDateTime, EmailMessageImapStatus.SendError, ex.Message);
                    }
                }
            }
            else
                item.SetImapStatus(_clock.UtcNow.UtcDateTime, session.ErrorMessageStatus, null);
        }
        
        /// <summary>
        /// Disposes only the semaphore.
        /// </summary>
        public void Dispose()
        {
            _semaphore.Dispose();
        }
    }
}
