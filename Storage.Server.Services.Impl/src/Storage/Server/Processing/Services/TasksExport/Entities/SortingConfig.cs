/*
 * Holds the sort field and the sort order for an exported task view.
 */
namespace Storage.Server.Processing.Services.TasksExport.Entities;

public sealed class SortingConfig
{
    public string SortBy { get; set; }

    public string SortByOrder { get; set; }
}
