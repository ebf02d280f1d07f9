using MimeKit;
using System;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Обертка для сообщения из PST (владеет MimeMessage, освобождает в Dispose).
    /// </summary>
    public sealed class PstMessage : IDisposable
    {
        /// <summary>
        /// Takes ownership of mimeMessage. Disposing this wrapper disposes the message.
        /// </summary>
        public PstMessage(MimeMessage mimeMessage, bool isRead)
        {
            MimeMessage = mimeMessage;
            IsRead = isRead;
        }

        /// <summary>
        /// MIME-сообщение из PST.
        /// </summary>
        public MimeMessage MimeMessage { get; }

        /// <summary>
        /// Прочитано ли сообщение.
        /// </summary>
        public bool IsRead { get; }

        /// <summary>
        /// A null message is allowed. Dispose then does nothing.
        /// </summary>
        public void Dispose()
        {
            MimeMessage?.Dispose();
        }
    }
}
