/*
 * Input for saving a project filter: the fields a caller sets on a saved filter, without id,
 * owner, edit permission or timestamps.
 */
namespace Storage.Server.Contracts.Projects;

public sealed class SaveProjectSavedFilterRequest
{
    public string Name { get; set; }

    public string Query { get; set; }

    public System.Collections.Generic.ICollection<AdditionalTaskFilter> Filters { get; set; }

    public System.Collections.Generic.ICollection<long> ProjectIds { get; set; }

    public ProjectSavedFilterVisibility Visibility { get; set; }

    public int Order { get; set; }
}
