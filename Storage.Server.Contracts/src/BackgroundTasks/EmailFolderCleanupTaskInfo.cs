/*
 * Names the mailbox, the folder and the folder version that one cleanup task works on.
 */
using System;

namespace Storage.Server.Contracts.BackgroundTasks
{
    public sealed class EmailFolderCleanupTaskInfo
    {
        public Int64 UserEmailId { get; set; }
        public Int64 FolderId { get; set; }
        public Int32 FolderVersion { get; set; }
    }
}
