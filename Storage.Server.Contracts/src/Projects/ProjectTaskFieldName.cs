namespace Storage.Server.Contracts.Projects;

/// <summary>
/// A task field to include in a task list or export: its name and the title shown for it.
/// </summary>
public sealed class ProjectTaskFieldName
{
    public ProjectTaskFieldName()
    {
    }

    /// <summary>A field of the given name, its column title not set yet (ProjectTaskExportFieldHelper's default fields).</summary>
    public ProjectTaskFieldName(string name)
    {
        Name = name;
    }

    /// <summary>
    /// Field name, for example "Title" or "ParentId".
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Title of the field's column.
    /// </summary>
    public string ViewName { get; set; }
}
