using System;
using System.Collections.Generic;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Элемент псевдопапки "ERRORS" (исходящий с ошибкой).
    /// </summary>
    public sealed class ErrorsFolderItemDto
    {
        /// <summary>
        /// Id записи EmailMessageSendItem.
        /// </summary>
        public long SendItemId { get; set; }

        /// <summary>
        /// Id письма в EmailMessage.
        /// </summary>
        public long EmailMessageId { get; set; }

        /// <summary>
        /// Момент создания записи отправки.
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Момент последней SMTP-попытки.
        /// </summary>
        public DateTime? LastSmtpAttemptAt { get; set; }

        /// <summary>
        /// SMTP-хост
        /// </summary>
        public string SmtpHost { get; set; }

        /// <summary>
        /// SMTP-логин
        /// </summary>
        public string SmtpLogin { get; set; }

        /// <summary>
        /// Общий текст ошибки (если один).
        /// </summary>
        public string ErrorText { get; set; }

        /// <summary>
        /// Ошибка SMTP.
        /// </summary>
        public string SmtpError { get; set; }

        /// <summary>
        /// Ошибка IMAP.
        /// </summary>
        public string ImapError { get; set; }

        // поля из EmailMessage
        /// <summary>
        /// Тема.
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// От кого.
        /// </summary>
        public string From { get; set; }

        /// <summary>
        /// Получатели.
        /// </summary>
        public List<string> To { get; set; }

        /// <summary>
        /// Можно ли редактировать письмо.
        /// </summary>
        public bool CanEdit { get; set; }
    }
}
