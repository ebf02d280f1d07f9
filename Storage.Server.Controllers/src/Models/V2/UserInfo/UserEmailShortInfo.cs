using Storage.Server.Dal.Emails.Entities;
using System.Collections.Generic;

namespace Storage.Server.Controllers.Models.V2.UserInfo
{
    /// <summary>
    /// A mailbox linked to a user; RenameConflictEmails lists other users' addresses that clash
    /// with a rename.
    /// </summary>
    public sealed class UserEmailShortInfo
    {
        public long Id { get; set; }
        public string Email { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }

        public bool IsIntegrated { get; set; }

        public long UserId { get; set; }

        public bool IsLdap { get; set; }

        public bool IsCanRename { get; set; }

        public List<ConflictEmail> RenameConflictEmails { get; set; }

        public EmailServer EmailServer { get; set; }

        /// <summary>
        /// Количество неуспешных попыток подключения
        /// </summary>
        public int ImapAuthFailCount { get; set; }

        /// <summary>
        /// true — учётка заблокирована (лимит попыток исчерпан). Только для integrated почты
        /// </summary>
        public bool ImapAuthBlocked { get; set; }

        /// <summary>
        /// Описание последней ошибки подключения IMAP
        /// </summary>
        public string ImapAuthError { get; set; }
    }
}
