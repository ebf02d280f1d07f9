namespace Storage.Server.Contracts.BackgroundTasks
{
    /// <summary>
    /// None is 0, so an unset task type is distinguishable from a real task.
    /// </summary>
    public enum EmailBackgroundTaskType
    {
        None = 0,
        DeleteEmailFolder = 1,
        CleanEmailFolder = 2
    }

    public enum EmailFolderDeleteMode
    {
        /// <summary>
        /// MoveToTrash is 0, so an unset mode means moving to trash, not a hard delete.
        /// </summary>
        MoveToTrash = 0,
        HardDelete = 1
    }
}
