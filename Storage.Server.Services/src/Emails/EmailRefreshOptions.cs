namespace Storage.Server.Services.Emails
{
    /// <summary>
    /// Типы действий обновления почтового ящика.
    /// </summary>
    public class EmailRefreshOptions
    {
        /// <summary>
        /// Обновить дерево папок.
        /// </summary>
        public bool RefreshFolderTree { get; set; }

        /// <summary>
        /// Загрузить письма папки "Inbox".
        /// </summary>
        public bool FetchInbox { get; set; }
        /// <summary>
        /// Загрузить письма папки "Other".
        /// </summary>
        public bool FetchOther { get; set; }
    }
}
