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
        Failed = 5
    }
}
