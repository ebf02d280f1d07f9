using MailKit.Security;

namespace Storage.Server.Services.Emails.Entities
{
    /// <summary>
    /// Ошибка попытки IMAP-авторизации для ящика, для которого
    /// после повторных ошибок авторизация отключена до
    /// исправления сервера или настроек ящика.
    /// </summary>
    public sealed class ImapAuthBlockedException : AuthenticationException
    {
        /// <summary>
        /// The message includes the mailbox address and the last error text. Because it derives
        /// from AuthenticationException, existing authentication-failure handlers also catch it.
        /// </summary>
        public ImapAuthBlockedException(string email, string lastError)
            : base($"IMAP authorization is disabled for mailbox {email} after repeated failures; fix the mailbox or mail server settings. Last error: {lastError}")
        {
        }
    }
}
