/*
 * Carries one queued send item through a worker pass, together with its MIME message, stored
 * message, reply target, references and folder ids. The status setters write into Item and raise a
 * flag only when something actually changes, so the caller can tell whether the row needs saving.
 * ResetStatusChanges clears all three flags between passes.
 */
using MimeKit;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails.Entities;
using System;
using System.Collections.Generic;

namespace Storage.Server.Services.Emails.Entities
{ 
    public sealed class EmailMessageSendData
    {
        /// <summary>
        /// Item must not be null, because each status setter dereferences it.
        /// </summary>
        public EmailMessageSendData(EmailMessageSendItem item)
        {
            Item = item;
        }

        public EmailMessageSendItem Item { get; set; }

        public MimeMessage MimeMessage { get; set; }

        public EmailMessage EmailMessage { get; set; }

        public EmailMessage ReplyToMessage { get; set; }

        public List<string> References { get; set; }

        public bool SmtpStatusChanged { get; set; }

        public bool ImapStatusChanged { get; set; }

        /// <summary>
        /// Указывает, что была смена статуса отправки сообщения требующая
        /// обновления информации в БД
        /// </summary>
        public bool StatusChanged { get; private set; }

        /// <summary>
        /// Флаг, указывающий, что элемент подлежит удалению.
        /// </summary>
        public bool NeedDelete { get; set; }

        public long SentFolderId { get; set; }

        public long OutboxFolderId { get; set; }

        public long SheduledFolderId { get; set; }

        public void ResetStatusChanges()
        {
            SmtpStatusChanged = false;
            ImapStatusChanged = false;
            StatusChanged = false;
        }

        public void SetSmtpStatus(DateTime dt, EmailMessageSmtpStatus status, string error = null)
        {
            // Updates when the status differs, or when a null or empty error differs from the
            // stored one. With the same status, a stored "timeout" and a null error, the error is
            // cleared. With the same status and a new non-empty error, nothing changes.
            if (Item.SmtpStatus != status ||
                (string.IsNullOrEmpty(error) && Item.LastSmtpError != error))
            {
                Item.LastSmtpError = error;
                Item.SmtpStatus = status;
                Item.SmtpStatusTimestamp = dt;
                SmtpStatusChanged = true;
            }
        }

        public void SetImapStatus(DateTime dt, EmailMessageImapStatus status, string error = null)
        {
            // Same rule as SetSmtpStatus, applied to the IMAP fields.
            if (Item.ImapStatus != status ||
                (string.IsNullOrEmpty(error) && Item.LastImapError != error))
            {
                Item.LastImapError = error;
                Item.ImapStatus = status;
                Item.ImapStatusTimestamp = dt;
                ImapStatusChanged = true;
            }
        }

        public void SetStatus(DateTime dt, EmailMessageSendState status, string error = null)
        {
            if (Item.Status != status)
            {
                // Postpone also stamps the SMTP timestamp and error, but leaves SmtpStatus and
                // SmtpStatusChanged untouched; only StatusChanged is raised.
                if(status == EmailMessageSendState.Postpone)
                {
                    Item.SmtpStatusTimestamp = dt;
                    Item.LastSmtpError = error;
                }

                Item.Status = status;
                StatusChanged = true;
            }
        }
    }
}
