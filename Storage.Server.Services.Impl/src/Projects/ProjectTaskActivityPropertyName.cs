namespace Storage.Server.Services.Impl.Projects;

/// <summary>
/// Names of the task fields that a change entry (ChangeItem.FieldName) of the task history refers
/// to: the ProjectTaskModel property names, as ProjectService also writes them literally ("TypeId").
/// </summary>
public static class ProjectTaskActivityPropertyName
{
    public const string AuthorId = nameof(AuthorId);
    public const string Description = nameof(Description);
    public const string DueDate = nameof(DueDate);
    public const string EndDate = nameof(EndDate);
    public const string Estimated = nameof(Estimated);
    public const string HasAttachments = nameof(HasAttachments);
    public const string HasAttributes = nameof(HasAttributes);
    public const string HasLinks = nameof(HasLinks);
    public const string Key = nameof(Key);
    public const string ParentId = nameof(ParentId);
    public const string PerformerId = nameof(PerformerId);
    public const string Priority = nameof(Priority);
    public const string ProjectId = nameof(ProjectId);
    public const string SprintId = nameof(SprintId);
    public const string StartDate = nameof(StartDate);
    public const string Status = nameof(Status);
    public const string TimeLeft = nameof(TimeLeft);
    public const string TimeSpent = nameof(TimeSpent);
    public const string Title = nameof(Title);
    public const string TypeId = nameof(TypeId);
}
