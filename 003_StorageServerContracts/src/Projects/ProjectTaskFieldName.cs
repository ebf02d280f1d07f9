namespace Storage.Server.Contracts.Projects;

/// <summary>
/// A task field to include in a task list or export: its name and the title shown for it.
/// </summary>
public sealed class ProjectTaskFieldName
{
    /// <summary>
    /// Field name, for example "Title" or "ParentId".
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Title of the field's column.
    /// </summary>
    public string ViewName { get; set; }
}
