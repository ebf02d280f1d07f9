/*
 * Keeps email drafts in an in-memory cache keyed by message id and writes them to storage from a
 * background thread once they have gone unedited longer than the cache timeout. Apart from
 * Heartbeat's first scan, every access to a cache entry happens under the per-id lock from
 * _draftLocks and then the monitor on _draftsCache, always in that order. A final save, a template
 * overwrite and a background save each remove the entry first and put it back if the save throws.
 * Send and draft-to-template conversion drop the entry so a later heartbeat does not write the
 * draft again. The constructor starts the flush thread and Dispose stops it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Services.Impl.Emails;

public sealed class EmailDraftsService : IEmailDraftsService, IDisposable
{
    private readonly IEmailMessageOutboxService _emailMessageOutboxService;
    private readonly ISystemClock _clock;
    private readonly ISessionProvider _sessionProvider;
    private readonly ILogger _logger;
    private readonly Thread _job;
    /// <summary>
    /// Drafts waiting to be persisted, keyed by message id; every read and write happens inside
    /// lock on this dictionary itself.
    /// </summary>
    private readonly Dictionary<long, DraftCacheItem> _draftsCache = new Dictionary<long, DraftCacheItem>(256);
    /// <summary>
    /// Acquired per message id around each operation that reads or changes that id's entry, so
    /// saving, sending and background persistence of one message do not interleave.
    /// </summary>
    private readonly KeyedLock<long> _draftLocks = new KeyedLock<long>();
    /// <summary>
    /// Set by Dispose; the job loop exits when its wait on this event returns true.
    /// </summary>
    private readonly ManualResetEvent _stop = new ManualResetEvent(false);
    private readonly IEmailMessageService _emailMessageService;
    private readonly IEmailService _emailService;
    private readonly IUserEmailService _userEmailService;
    private readonly IEmailFolderService _emailFolderService;
    /// <summary>
    /// An entry must stay unedited longer than this before Heartbeat persists it: with 120, an
    /// entry last changed 121 s ago is written.
    /// </summary>
    private int _draftsCacheTimeout = 120; // Секунды
    /// <summary>
    /// Milliseconds between heartbeats, used as the WaitOne timeout so a stop request is noticed
    /// during the wait.
    /// </summary>
    private int _heartbeatInterval = 10000;

    public EmailDraftsService(
        ISystemClock clock,
        ISessionProvider sessionProvider,
        ILoggerFactory loggerFactory,
        IEmailMessageOutboxService emailMessageOutboxService,
        IEmailMessageService emailMessageService,
        IEmailService emailService,
        IUserEmailService userEmailService,
        IEmailFolderService emailFolderService
    )
    {
        _clock = clock;
        _sessionProvider = sessionProvider;
        _emailMessageOutboxService = emailMessageOutboxService;
        _emailMessageService = emailMessageService;
        _emailService = emailService;
        _userEmailService = userEmailService;
        _emailFolderService = emailFolderService;

        _logger = loggerFactory.CreateLogger<EmailDraftsService>();

        // The flush thread starts inside the constructor, so cached drafts start expiring as soon
        // as the service exists.
        _job = new Thread(Job);
        _job.Start();
    }

    /// <inheritdoc />
    public EmailMessage SaveDraft(EmailMessage message, User user, bool endEdit) // -V3013
    {
        ArgumentNullException.ThrowIfNull(message);

        // A new message has any non-positive id reset to 0 and is saved at once; the cache entry
        // is then keyed by whatever id the message has after Save.
        if (message.Id <= 0)
        {
            message.Id = 0;
            using ISessionContext session = _sessionProvider.Get(null);
            _emailMessageService.Save(message, user, EmailFolderType.Draft, session);
            // Ending the edit right after creation skips caching, because the message has just
            // been stored.
            if (endEdit)
                return message;

            StoreDraftToCache(message, user);
        }
        else
        {
            using IDisposable draftLock = _draftLocks.Acquire(message.Id);
            using ISessionContext session = _sessionProvider.Get(null);
            // Ownership is checked against the user's default email for the message's From address
            // (null when From is null) before any cache change.
            UserEmail email = _userEmailService.GetDefaultEmail(user, session, message.From?.Address);
            if (!_emailMessageService.CheckEmailAuthor(email, message))
                throw new ApiException(ApiStatusCode.RequestError, $"User {user?.Id} is not an owner of the message");

            if (endEdit)
            {
                // The entry is taken out first so Heartbeat cannot later write its older contents
                // over this save; if preparing or saving throws, it is put back for later
                // persistence.
                DraftCacheItem cachedDraftBeforeFinalSave = TakeDraftFromCache(message.Id);
                try
                {
                    message = _emailMessageService.PrepareEditableMessage(message, user);
                    _emailMessageService.Save(message, user, EmailFolderType.Draft, session);
                }
                catch
                {
                    RestoreDraftToCache(message.Id, cachedDraftBeforeFinalSave);
                    throw;
                }

                return message;
            }
            else if (message.Attachments?.Count(x => x.Id > 0) > 0)
            {
                // Attachments that already carry ids (Id > 0) force an immediate save; with null
                // Attachments the lifted comparison null > 0 is false, so the edit is only cached.
                message = _emailMessageService.PrepareEditableMessage(message, user);
                _emailMessageService.Save(message, user, EmailFolderType.Draft, session);
            }

            // The id lock is already held, so the Core variant is called instead of
            // StoreDraftToCache.
            StoreDraftToCacheCore(message, user);
        }

        return message;
    }

    /// <summary>
    /// A new message becomes a fresh template in its account's templates folder, an existing
    /// template is overwritten, and an existing draft is copied into a new template and then
    /// deleted.
    /// </summary>
    public EmailMessage SaveTemplate(EmailMessage message, User user) // -V3013
    {
        ArgumentNullException.ThrowIfNull(message);
        ArgumentNullException.ThrowIfNull(user);

        if (_logger.IsEnabled(LogLevel.Debug))
            _logger.LogDebug(
                "Начато сохранение шаблона. SaveTemplateMode={SaveTemplateMode}; UserId={UserId}; MessageId={MessageId}; AttachmentIds={AttachmentIds}; FileIds={FileIds}",
                message.Id <= 0 ? "New" : "Existing",
                user.Id,
                message.Id,
                string.Join(",", message.Attachments?.Where(x => x != null).Select(x => x.Id) ?? Enumerable.Empty<long>()),
                string.Join(",", message.Attachments?.Where(x => x?.FileId != null).Select(x => x.FileId.Value) ?? Enumerable.Empty<long>())
            );

        // A blank or whitespace subject is rejected before any storage access.
        if (string.IsNullOrWhiteSpace(message.Subject))
            throw new ApiException(ApiStatusCode.BadRequest, 51027, "Поле «Тема» обязательно.", new
            {
                Field = "Subject"
            });

        if (message.Id <= 0)
        {
            using ISessionContext session = _sessionProvider.Get(null);
            UserEmail email = _userEmailService.GetDefaultEmail(user, session, message.From?.Address);
            // Makes sure the templates folder exists for that account before the save targets it.
            _emailFolderService.GetOrCreateTemplatesFolder(email.Id, user, session);

            PreparedEmailMessage preparedTemplate = _emailMessageService.PrepareNewEditableMessage(message, user, false);
            try
            {
                _emailMessageService.Save(
                    preparedTemplate.Message,
                    user,
                    EmailFolderType.Templates,
                    email.Id,
                    session
                );
            }
            catch
            {
                // Files created while preparing the template are removed when the save fails.
                _emailMessageService.CleanupPreparedFiles(preparedTemplate.CreatedFileIds);
                throw;
            }

            return preparedTemplate.Message;
        }

        using IDisposable draftLock = _draftLocks.Acquire(message.Id);
        using ISessionContext editSession = _sessionProvider.Get(null);

        // The stored copy, not the incoming message, decides which folder and account the message
        // belongs to; that folder is fetched with Manage access.
        EmailMessage sourceMessage = _emailMessageService.GetMessage(message.Id, user, false);
        EmailFolder sourceFolder = _emailFolderService.GetFolder(sourceMessage.FolderId, user, AccessType.Manage);

        if (_logger.IsEnabled(LogLevel.Debug))
            _logger.LogDebug(
                "Определён источник сохраняемого шаблона. SaveTemplateMode={SaveTemplateMode}; UserId={UserId}; MessageId={MessageId}",
                sourceFolder.Type == EmailFolderType.Draft ? "Draft" : "Templates",
                user.Id,
                message.Id
            );

        if (sourceFolder.Type != EmailFolderType.Draft && sourceFolder.Type != EmailFolderType.Templates)
            throw new ApiException(ApiStatusCode.RequestError, $"Message {message.Id} is not a draft or template");

        // The templates folder is resolved for the source message's account rather than the
        // default one and must belong to it.
        EmailFolder templatesFolder = _emailFolderService.GetOrCreateTemplatesFolder(sourceFolder.UserEmailId, user, editSession);
        if (templatesFolder.UserEmailId != sourceFolder.UserEmailId)
            throw new ApiException(ApiStatusCode.RequestError, $"Templates folder does not belong to email {sourceFolder.UserEmailId}");

        // The prepared message's folder is checked again: if it now points to another account, or
        // to a folder that is neither Draft nor Templates, the call fails.
        sourceMessage = _emailMessageService.PrepareEditableMessage(message, user);
        sourceFolder = _emailFolderService.GetFolder(sourceMessage.FolderId, user, AccessType.Manage);
        if (sourceFolder.UserEmailId != templatesFolder.UserEmailId
            || sourceFolder.Type != EmailFolderType.Draft && sourceFolder.Type != EmailFolderType.Templates)
            throw new ApiException(ApiStatusCode.RequestError, $"Message {message.Id} source folder or email account has changed");

        if (sourceFolder.Type == EmailFolderType.Templates)
        {
            // Editing an existing template uses the same take, save, restore sequence as the final
            // draft save.
            DraftCacheItem templateDraftBeforeFinalSave = TakeDraftFromCache(message.Id);
            try
            {
                _emailMessageService.Save(
                    sourceMessage,
                    user,
                    EmailFolderType.Templates,
                    sourceFolder.UserEmailId,
                    editSession
                );
            }
            catch
            {
                RestoreDraftToCache(message.Id, templateDraftBeforeFinalSave);
                throw;
            }
            return sourceMessage;
        }

        // A draft is not converted in place; a new template is created from it and the draft is
        // deleted afterwards.
        PreparedEmailMessage preparedTemplateCopy = _emailMessageService.PrepareNewEditableMessage(sourceMessage, user, true);
        try
        {
            _emailMessageService.Save(
                preparedTemplateCopy.Message,
                user,
                EmailFolderType.Templates,
                sourceFolder.UserEmailId,
                editSession
            );
        }
        catch
        {
            _emailMessageService.CleanupPreparedFiles(preparedTemplateCopy.CreatedFileIds);
            throw;
        }

        EmailMessage createdTemplate = preparedTemplateCopy.Message;
        try
        {
            // The template is already stored when this runs, so a failed delete is logged and
            // reported as Conflict with both ids while the new template stays.
            _emailService.DeleteDraftAfterTemplateCreated(sourceMessage.Id, sourceFolder.Id, user);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Шаблон создан, но исходный черновик удалить не удалось. DraftId={DraftId}; TemplateId={TemplateId}; UserId={UserId}; UserEmailId={UserEmailId}",
                sourceMessage.Id,
                createdTemplate.Id,
                user.Id,
                sourceFolder.UserEmailId
            );
            throw new ApiException(ApiStatusCode.Conflict, $"Template {createdTemplate.Id} was created, but source draft {sourceMessage.Id} could not be deleted");
        }

        // The cache entry is dropped only after the draft is deleted, so Heartbeat does not save
        // it again; the id lock is still held, so Take is called directly.
        TakeDraftFromCache(sourceMessage.Id);
        return createdTemplate;
    }

    /// <inheritdoc />
    public EmailMessage Send(EmailMessage message, User user) // -V3013
    {
        ArgumentNullException.ThrowIfNull(message);

        // For an existing message, templates are refused, and the cached draft is dropped so a
        // later heartbeat does not save it back to drafts after it is queued.
        if (message.Id > 0)
        {
            EmailMessage currentMessage = _emailMessageService.GetMessage(message.Id, user, false);
            EmailFolder sourceFolder = _emailFolderService.GetFolder(currentMessage.FolderId, user, AccessType.Manage);
            if (sourceFolder.Type == EmailFolderType.Templates)
                throw new ApiException(ApiStatusCode.RequestError, $"Template {message.Id} must be copied to a new message before sending");

            RemoveDraftFromCache(message.Id);
        }

        using ISessionContext session = _sessionProvider.Get(null);
        // Sending is only queued in the outbox; the returned message is the one passed in.
        _emailMessageOutboxService.EnqueueSend(message, user, false);
        return message;
    }

    public void Dispose()
    {
        // Signals the job loop, waits up to one minute for the thread to exit, then releases the
        // event.
        _stop.Set();
        _ = _job.Join(TimeSpan.FromMinutes(1));
        _stop.Dispose();
    }

    private void StoreDraftToCache(EmailMessage message, User user)
    {
        using (_draftLocks.Acquire(message.Id))
        {
            StoreDraftToCacheCore(message, user);
        }
    }

    /// <summary>
    /// The caller must hold the id lock. An existing entry keeps its Message object, User and
    /// AddingTime; the listed fields are copied in and ModifyingTime is bumped, which postpones
    /// persistence. Fields not listed, such as From, keep their cached values.
    /// </summary>
    private void StoreDraftToCacheCore(EmailMessage message, User user)
    {
        lock (_draftsCache)
        {
            if (_draftsCache.TryGetValue(message.Id, out DraftCacheItem draft))
            {
                draft.ModifyingTime = _clock.UtcNow.UtcDateTime;
                draft.Message.Subject = message.Subject;
                draft.Message.Attachments = message.Attachments;
                draft.Message.Bcc = message.Bcc;
                draft.Message.Cc = message.Cc;
                draft.Message.Body = message.Body;
                draft.Message.Important = message.Important;
                draft.Message.HtmlBody = message.HtmlBody;
                draft.Message.Labels = message.Labels;
                draft.Message.To = message.To;
            }
            else
            {
                // A new entry keeps the caller's message object itself, with ModifyingTime equal
                // to AddingTime.
                _draftsCache.Add(message.Id, new DraftCacheItem(message, user, _clock.UtcNow.UtcDateTime));
            }
        }
    }

    private void RemoveDraftFromCache(long id)
    {
        using (_draftLocks.Acquire(id))
        {
            TakeDraftFromCache(id);
        }
    }

    /// <summary>
    /// Removes and returns the entry, or null if none exists; callers keep the result so they can
    /// restore it if their save fails.
    /// </summary>
    private DraftCacheItem TakeDraftFromCache(long id)
    {
        lock (_draftsCache)
        {
            return _draftsCache.Remove(id, out DraftCacheItem draft) ? draft : null;
        }
    }

    /// <summary>
    /// Puts a taken entry back after a failed save; null means nothing was cached. An entry already
    /// present wins only if it is newer: current changed at 8 s and item at 5 s keeps current,
    /// while equal times let item replace it.
    /// </summary>
    private void RestoreDraftToCache(long id, DraftCacheItem item)
    {
        if (item == null)
            return;

        lock (_draftsCache)
        {
            if (!_draftsCache.TryGetValue(id, out DraftCacheItem current) || current.ModifyingTime <= item.ModifyingTime)
                _draftsCache[id] = item;
        }
    }

    /// <summary>
    /// Works in two passes: expired ids are collected under the cache lock alone, then each id is
    /// rechecked under its id lock, because the entry may have been edited, saved or removed after
    /// the scan.
    /// </summary>
    private void Heartbeat()
    {
        List<long> draftIds = new List<long>();

        lock (_draftsCache)
        {
            DateTime now = _clock.UtcNow.UtcDateTime;
            foreach (KeyValuePair<long, DraftCacheItem> draft in _draftsCache)
            {
                if (IsReadyToPersist(draft.Value, now))
                    draftIds.Add(draft.Key);
            }
        }

        foreach (long id in draftIds)
        {
            using (_draftLocks.Acquire(id))
            {
                DraftCacheItem currentDraft;
                lock (_draftsCache)
                {
                    if (!_draftsCache.TryGetValue(id, out currentDraft) || !IsReadyToPersist(currentDraft, _clock.UtcNow.UtcDateTime))
                        continue;

                    // The entry is removed before the save while the id lock keeps other writers
                    // of this id waiting; on failure it is restored with its old ModifyingTime, so
                    // it is still expired and is retried on the next heartbeat.
                    _ = _draftsCache.Remove(id);
                }

                try
                {
                    using ISessionContext session = _sessionProvider.Get(null);
                    EmailMessage preparedMessage = _emailMessageService.PrepareEditableMessage(currentDraft.Message, currentDraft.User);
                    _emailMessageService.Save(preparedMessage, currentDraft.User, EmailFolderType.Draft, session);
                    if (_logger.IsEnabled(LogLevel.Debug))
                        _logger.LogDebug("Черновик удалён из кеша после сохранения. MessageId={MessageId}", id);
                }
                catch (Exception ex)
                {
                    // The error is logged and swallowed so one failing draft does not stop the
                    // remaining ids or the job loop.
                    RestoreDraftToCache(id, currentDraft);
                    _logger.LogError(ex, "Не удалось сохранить черновик из кеша. MessageId={MessageId}", id);
                }
            }
        }
    }

    private bool IsReadyToPersist(DraftCacheItem item, DateTime utcNow)
    {
        // The comparison is strict: with a 120 s timeout, an entry changed exactly 120 s ago is
        // not ready yet and one changed 121 s ago is.
        DateTime border = utcNow.AddSeconds(-_draftsCacheTimeout);
        // Every entry left unedited for longer than the timeout is persisted and removed, because
        // an entry added for an existing message may not have been stored at insertion.
        return item.ModifyingTime < border;
    }

    private void Job(object state)
    {
        while (true)
        {
            // WaitOne returns true when Dispose sets _stop, which ends the loop, and false when
            // the interval elapses, which runs a heartbeat.
            bool wait = _stop.WaitOne(_heartbeatInterval);

            if (wait)
                return;

            Heartbeat();
        }
    }
}
