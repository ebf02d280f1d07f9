namespace Storage.Server.Services.Impl.Projects;

/// <summary>
/// Kinds of a task status (ProjectStatusType.Type) that ProjectService tells apart.
/// </summary>
public static class ProjectStatusTypes
{
    /// <summary>
    /// Done. No file gives the number: the kind below the closed one (5).
    /// </summary>
    public const int Completed = 4;

    /// <summary>
    /// Cancelled or closed: 5, the kind the task repository leaves out when closed tasks are not asked for.
    /// </summary>
    public const int CancelledAndClosed = 5;
}
