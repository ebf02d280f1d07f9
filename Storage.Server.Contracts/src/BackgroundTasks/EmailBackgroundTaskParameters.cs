namespace Storage.Server.Contracts.BackgroundTasks
{
    /// <summary>
    /// None is 0, so an unset task type is distinguishable from a real task.
    /// </summary>
    public enum EmailBackgroundTaskType
    {
        None = 0,
        DeleteEmailFolder = 1,
        CleanEmailFolder = 2,
        /// <summary> Names of another version (004 Emails task registration and worker): the same as DeleteEmailFolder </summary>
        EmailFolderDelete = DeleteEmailFolder,
        /// <summary> The same as DeleteEmailFolder </summary>
        DeleteFolder = DeleteEmailFolder,
        /// <summary> The same as CleanEmailFolder </summary>
        EmailFolderCleanup = CleanEmailFolder,
        /// <summary> The same as CleanEmailFolder </summary>
        CleanFolder = CleanEmailFolder
    }

    public enum EmailFolderDeleteMode
    {
        /// <summary>
        /// MoveToTrash is 0, so an unset mode means moving to trash, not a hard delete.
        /// </summary>
        MoveToTrash = 0,
        HardDelete = 1,
        /// <summary> Names of another version (004 EmailFolderDeleteScheduler): the same as HardDelete </summary>
        HardOnly = HardDelete,
        /// <summary> Messages go to Trash in the background task; the same as MoveToTrash </summary>
        BackgroundOnly = MoveToTrash,
        /// <summary> Messages are moved on the IMAP server, then the folder is deleted; the same as MoveToTrash </summary>
        ImapThenDelete = MoveToTrash
    }
}
