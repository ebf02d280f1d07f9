using System;

namespace Storage.Server.Contracts.BackgroundTasks
{
    /// <summary>
    /// Данные задачи по удалению папки
    /// </summary>
    public sealed class EmailFolderDeleteTaskInfo
    {
        /// <summary>
        /// Mailbox that owns the folders.
        /// </summary>
        public Int64 UserEmailId { get; set; }
        /// <summary>
        /// Папка которую надо удалить
        /// </summary>
        public Int64 RootFolderId { get; set; }
        /// <summary>
        /// Корзина
        /// </summary>
        public Int64 TrashFolderId { get; set; }

        public EmailFolderDeleteMode Mode { get; set; }
    }
}
