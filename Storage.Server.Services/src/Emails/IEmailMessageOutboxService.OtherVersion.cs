using System;
using System.Collections.Generic;
using MailKit.Net.Smtp;
using MimeKit;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Entities;
using Newtonsoft.Json;

namespace Storage.Server.Services.Emails;

/// <summary>
/// Contract for the outgoing mail queue.
/// </summary>
public interface IEmailMessageOutboxService
{
    /// <summary>
    /// Добавляет письмо в outbox и отправляет его.
    /// </summary>
    void EnqueueSend(EmailMessage message, User user, bool immediately = false);

    /// <summary>
    /// Добавляет в outbox готовый MIME.
    /// </summary>
    void EnqueueSmtpSend(MimeMessage message, EnqueueSmtpSendRequest request);

    /// <summary>
    /// Добавляет существующие outbox записи в очередь и отправляет их.
    /// </summary>
    void EnqueueSend(ICollection<long> messageIds);

    /// <summary>
    /// Отменяет отправку письма.
    /// </summary>
    void CancelSend(long messageId, User user);
    /// <summary>
    /// Устанавливает дату отправки письма.
    /// </summary>
    void ScheduleEmailSent(long messageId, DateTime scheduledDate, User user);
}
