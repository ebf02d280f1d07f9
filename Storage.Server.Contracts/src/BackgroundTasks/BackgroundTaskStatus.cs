namespace Storage.Server.Contracts.BackgroundTasks
{
    /// <summary>
    /// Unknown is 0, so a default-initialised status is never mistaken for Pending.
    /// </summary>
    public enum BackgroundTaskStatus
    {
        Unknown = 0,
        Pending = 1,
        /// <summary>Waiting to run; the same as Pending.</summary>
        WaitToRun = Pending,
        Running = 2,
        Suspended = 3,
        Completed = 4,
        Failed = 5,
        Canceled = 6,
        /// <summary> Names of another version (004 EmailTaskWorker): the same as Pending </summary>
        Waiting = Pending,
        /// <summary> The same as Running </summary>
        Executing = Running,
        /// <summary> The same as Completed </summary>
        Finished = Completed,
        /// <summary> The same as Failed </summary>
        Error = Failed
    }
}
