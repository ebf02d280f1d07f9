/*
 * Turns a batch of send-item ids into EmailMessageSendData ready for sending. Load asks the
 * send-items repository for items still unsent within the configured SMTP and IMAP try limits. It
 * then fetches the referenced messages and their attachments in two bulk queries and pairs each
 * item with its message. Each item is validated and, unless failed, gets the message it replies
 * to. Validation never throws; it records failures through SetStatus and NeedDelete for the caller
 * to act on.
 */
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Microsoft.Extensions.Internal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Services.Impl.Emails.Tasks;

/// <summary>
/// Загрузка элементов отправки по ID и данных писем/вложений для пачки отправки.
/// Не хранит внутреннего состояния помимо переданных зависимостей.
/// </summary>
public sealed class EmailSendItemsLoader
{
    private readonly IEmailMessageSendItemsRepository _sendItemsRepository;
    private readonly IEmailMessageRepository _emailMessageRepository;
    private readonly IEmailFolderRepository _emailFolderRepository;
    private readonly ISystemClock _clock;
    private readonly EmailTasksOptions _options;

    public EmailSendItemsLoader(
        IEmailMessageSendItemsRepository sendItemsRepository,
        IEmailMessageRepository emailMessageRepository,
        IEmailFolderRepository emailFolderRepository,
        ISystemClock clock,
        EmailTasksOptions options)
    {
        _sendItemsRepository = sendItemsRepository;
        _emailMessageRepository = emailMessageRepository;
        _emailFolderRepository = emailFolderRepository;
        _clock = clock;
        _options = options;
    }

    /// <summary>
    /// Вернуть неотправленные элементы из пачки без обработки содержимого.
    /// </summary>
    public List<EmailMessageSendItem> GetUnsent(IReadOnlyCollection<long> ids, ISessionContext ctx) =>
        _sendItemsRepository.GetUnsentByIds(ids, _options.MaxSmtpTryCount, _options.MaxImapTryCount, ctx);

    /// <summary>
    /// Загрузить элементы отправки и связанные данные писем и вложений.
    /// </summary>
    public List<EmailMessageSendData> Load(IReadOnlyCollection<long> ids, ISessionContext ctx)
    {
        List<EmailMessageSendItem> items = GetUnsent(ids, ctx);
        // An empty batch returns before any message or attachment query runs.
        if (items.Count == 0) return [];

        // Загружаем все письма и их вложения
        List<long> messageIds = items.Where(i => i.EmailMessageId.HasValue).Select(i => i.EmailMessageId!.Value).ToList();
        List<EmailMessage> messages = _emailMessageRepository.GetByIds(messageIds, false, ctx);
        List<EmailMessageAttachment> attachments = _emailMessageRepository.GetEmailMessageAttachments(messageIds);

        // Attachments are assigned only to messages flagged HasAttachments; a message with Id 7
        // gets exactly those attachments whose MessageId is 7.
        foreach (EmailMessage message in messages.Where(m => m.HasAttachments))
            message.Attachments = attachments.Where(a => a.MessageId == message.Id).ToList();

        // Связываем данные с элементами отправки и валидируем
        var res = new List<EmailMessageSendData>(items.Count);
        foreach (var item in items)
        {
            var data = new EmailMessageSendData(item);
            // A null EmailMessageId compares as false, so EmailMessage stays null; an id with no
            // loaded message also leaves it null, and Validate turns that into a failure marked
            // for deletion.
            if (item.EmailMessageId > 0)
                data.EmailMessage = messages.FirstOrDefault(m => m.Id == item.EmailMessageId);

            // Validate runs before the status check below, so the reply-to lookup sees the status
            // as it stands after validation.
            Validate(data, ctx);
            // Загружаем цепочку только если письмо готово к отправке
            if (item.Status != EmailMessageSendState.Failed)
                LoadReplyToMessage(data, ctx);
            res.Add(data);
        }

        return res;
    }

    /// <summary>
    /// Проверить данные письма и папку; выставить статус Failed при нарушении.
    /// </summary>
    private void Validate(EmailMessageSendData data, ISessionContext ctx)
    {
        EmailMessageSendItem item = data.Item;
        // For items tied to a stored message, a missing message fails with deletion, while a
        // missing folder fails without deletion.
        if (item.EmailMessageId > 0)
        {
            if (data.EmailMessage == null)
            {
                data.SetStatus(Now(), EmailMessageSendState.Failed, $"Message {item.EmailMessageId} not found");
                data.NeedDelete = true;
                return;
            }
            if (item.UserEmailId == 0)
            {
                var folder = _emailFolderRepository.GetById(data.EmailMessage.FolderId, ctx);
                if (folder == null)
                {
                    data.SetStatus(Now(), EmailMessageSendState.Failed, $"Folder {data.EmailMessage.FolderId} not found");
                    return;
                }
                // This writes into the send item itself, so the resolved UserEmailId stays with
                // the item when it is later saved.
                item.UserEmailId = folder.UserEmailId;
            }
        }
        else if (string.IsNullOrEmpty(item.Message))
        {
            data.SetStatus(Now(), EmailMessageSendState.Failed, $"MimeMessage is empty");
            data.NeedDelete = true;
            return;
        }
        // This is also reached after a successful folder lookup; for example, UserEmailId 0 with
        // CustomerId null fails here but is not marked for deletion.
        if (item.UserEmailId == 0 && item.CustomerId.GetValueOrDefault() == 0)
            data.SetStatus(Now(), EmailMessageSendState.Failed, "UserEmailId=0 and CustomerId is empty");
    }

    /// <summary>
    /// Загрузить письмо, на которое был ответ (цепочка переписки).
    /// </summary>
    private void LoadReplyToMessage(EmailMessageSendData data, ISessionContext ctx)
    {
        long? replyToMessageId = data.EmailMessage?.ReplyToId;
        // A null or zero ReplyToId skips the query; otherwise each item costs one extra lookup,
        // and a missing reply-to message leaves ReplyToMessage null.
        if (replyToMessageId > 0)
            data.ReplyToMessage = _emailMessageRepository.GetByIds([replyToMessageId.Value], false, ctx)
                .FirstOrDefault();
    }

    private DateTime Now() => _clock.UtcNow.UtcDateTime;
}
