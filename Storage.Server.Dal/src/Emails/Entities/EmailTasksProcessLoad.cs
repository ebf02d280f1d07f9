using Storage.Server.Contracts.Emails;

namespace Storage.Server.Dal.Emails.Entities
{
    /// <summary>
    /// Number of mailboxes assigned to one process key.
    /// </summary>
    public sealed class EmailTasksProcessLoad
    {
        /// <summary>
        /// ключ задания
        /// </summary>
        public Guid ProcessKey { get; set; }

        /// <summary>
        /// количество почтовых ящиков
        /// </summary>
        public int MailboxCount { get; set; }
    }
}
