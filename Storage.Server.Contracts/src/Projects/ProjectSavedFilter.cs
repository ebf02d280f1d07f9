/*
 * A user's saved projects filter: query text plus extra task filters over a set of project ids,
 * with visibility, sort order, an edit permission flag and timestamps.
 */
namespace Storage.Server.Contracts.Projects;

/// <summary>
/// Persisted projects filter preference.
/// </summary>
public sealed class ProjectSavedFilter
{
    public long Id { get; set; }

    public long OwnerId { get; set; }

    public System.Collections.Generic.ICollection<long> ProjectIds { get; set; }

    public string Name { get; set; }

    public string Query { get; set; }

    public System.Collections.Generic.ICollection<AdditionalTaskFilter> Filters { get; set; }

    /// <summary>
    /// Zero, the default value, means Private.
    /// </summary>
    public ProjectSavedFilterVisibility Visibility { get; set; }

    public int Order { get; set; }

    public bool CanEdit { get; set; }

    public System.DateTime Created { get; set; }

    public System.DateTime Updated { get; set; }
}
