/*
 * Holds grouping settings for an exported task view: a field and a sort order for groups, and the
 * same for subgroups.
 */
namespace Storage.Server.Processing.Services.TasksExport.Entities;

public sealed class GroupingConfig
{
    public string GroupBy { get; set; }

    public string SortOrder { get; set; }

    public string SubGroupBy { get; set; }

    public string SubGroupSortOrder { get; set; }
}
