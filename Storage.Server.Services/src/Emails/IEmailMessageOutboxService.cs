/*
 * Queues outgoing mail and handles cancelling and scheduling of sends. SMTP batches go in two
 * steps: SaveSmtpSendBatch stores the messages and returns ids, with one overload taking a
 * caller's transaction context. PublishSmtpSendBatch then takes a collection of such ids.
 */
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Services.Emails.Entities;
using System;
using System.Collections.Generic;

namespace Storage.Server.Services.Emails;

public interface IEmailMessageOutboxService
{
    /// <summary>
    /// The immediately flag defaults to false; pass true to set it.
    /// </summary>
    void EnqueueSend(EmailMessage message, User user, bool immediately = false);

    void EnqueueSmtpSend(MimeKit.MimeMessage message, EnqueueSmtpSendRequest request);

    IReadOnlyCollection<long> SaveSmtpSendBatch(
        IReadOnlyCollection<MimeKit.MimeMessage> messages,
        EnqueueSmtpSendRequest request);

    IReadOnlyCollection<long> SaveSmtpSendBatch(
        IReadOnlyCollection<MimeKit.MimeMessage> messages,
        EnqueueSmtpSendRequest request,
        ITransactionalSessionContext transaction);

    void PublishSmtpSendBatch(IReadOnlyCollection<long> outboxIds);
    void EnqueueSend(ICollection<long> messageIds);

    void CancelSend(long messageId, User user);

    void ScheduleEmailSent(long messageId, DateTime scheduledDate, User user);
}
