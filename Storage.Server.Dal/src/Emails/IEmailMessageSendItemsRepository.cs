/*
 * Declares persistence for outgoing mail send items, with nearly every call running under a
 * caller-supplied session context. Items are inserted as a list or in batches and claimed before
 * sending. They are loaded as unsent or appended sets, updated, reset or deleted. Failures are
 * counted and paged per mailbox.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Emails;

public interface IEmailMessageSendItemsRepository
{
    bool TryStartSend(EmailMessageSendItem item, ISessionContext ctx);

    List<EmailMessageSendItem> LoadAppended(List<long> ids, DateTime antiRaceLimit, ISessionContext ctx);

    /// <summary>
    /// Takes a start id and a limit for paging, a time cutoff, and separate SMTP and IMAP try-count
    /// maximums.
    /// </summary>
    List<EmailMessageSendItem> LoadUnsent(long startId, int limit, DateTime antiRaceLimit, int smtpTryCountMax, int imapTryCountMax, ISessionContext ctx);

    /// <summary>
    /// Loads unsent items by their identifiers, with the try-count guards.
    /// </summary>
    List<EmailMessageSendItem> GetUnsentByIds(IReadOnlyCollection<long> ids, int smtpTryCountMax, int imapTryCountMax, ISessionContext ctx);

    EmailMessageSendItem GetById(long id, ISessionContext ctx);

    EmailMessageSendItem GetByEmailMessageId(long id, ISessionContext ctx);

    List<EmailMessageSendItem> GetFailures(long userEmailId, int offset, int size, SortMode sortOrder, ISessionContext ctx);
    
    SendingStatusItem GetSendingStatus(long emailMessageId, ISessionContext ctx);

    int GetFailuresCount(long userEmailId, ISessionContext ctx);

    void Insert(List<EmailMessageSendItem> items, ISessionContext ctx);

    void InsertBatch(IReadOnlyCollection<EmailMessageSendItem> items, ISessionContext ctx);

    /// <summary>
    /// This overload takes a transactional context, so the batch insert can join the caller's
    /// transaction.
    /// </summary>
    void InsertBatch(IReadOnlyCollection<EmailMessageSendItem> items, ITransactionalSessionContext transaction);

    void Update(EmailMessageSendItem item, ISessionContext ctx);

    void Delete(List<long> ids, ISessionContext ctx);

    void DeleteByEmailMessageId(long emailMessageId, ISessionContext ctx);

    void ResetFailedStateByEmailMessageId(long emailMessageId, ISessionContext ctx);

    void Clean(ISessionContext ctx);
}
