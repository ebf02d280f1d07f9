namespace Storage.Server.Contracts.Projects
{
    /// <summary>
    /// Outcome of handling an incoming GitLab event.
    /// </summary>
    public enum ProjectGitLabDeliveryResult
    {
        Processed = 0,
        TaskNotFound = 1,
        EventNotSupported = 2,
        FilteredOut = 3,
        Disabled = 4,
        Failed = 5,
        /// <summary>Handled as delivered (GitLab webhook service of 006, another version): the same as Processed.</summary>
        Delivered = Processed,
        /// <summary>Received and deliberately not acted on: another repository or branch, or an event that only gets logged (GitLab webhook of 006, another version); a new value.</summary>
        Ignored = 6
    }
}
