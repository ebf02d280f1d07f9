namespace Storage.Server.Contracts.Projects;

/// <summary>
/// A performer of a project task, as stored in "ProjectTaskUserPerformer".
/// </summary>
public sealed class ProjectTaskUserPerformer
{
    public long TaskId { get; set; }
    public long UserId { get; set; }
    public long ProjectId { get; set; }
    /// <summary> Root project of the task's project tree (005 ProjectTaskRepository stores it). </summary>
    public long? RootProjectId { get; set; }
}
