using Storage.Server.Contracts;

namespace Storage.Server.Dal.Projects;

/// <summary>
/// A user mentioned in a task or an activity of a project ("ProjectUserMentions").
/// </summary>
public sealed class ProjectTaskMention
{
    public long Id { get; set; }

    /// <summary>
    /// The mentioned user.
    /// </summary>
    public long UserId { get; set; }

    public long TaskId { get; set; }

    /// <summary>
    /// The task or activity that holds the mention.
    /// </summary>
    public long EntityId { get; set; }

    public EntityTypes EntityType { get; set; }

    public long ProjectId { get; set; }

    /// <summary>
    /// The user who wrote the mention.
    /// </summary>
    public long OwnerId { get; set; }
}
