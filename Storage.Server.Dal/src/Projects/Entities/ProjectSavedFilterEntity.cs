/*
 * Mutable record of a saved project filter. It is scoped by CustomerId and OwnerId, and its
 * project ids and filters may be null.
 */
namespace Storage.Server.Dal.Projects.Entities;

using Storage.Server.Contracts.Projects;

public sealed class ProjectSavedFilterEntity
{
    public long Id { get; set; }
    public int CustomerId { get; set; }
    public long OwnerId { get; set; }
    public long[]? ProjectIds { get; set; }
    /// <summary>
    /// Name and Query start as null despite non-nullable types, so set them before use.
    /// </summary>
    public string Name { get; set; } = null!;
    public string Query { get; set; } = null!;
    public string? Filters { get; set; }
    public int Visibility { get; set; }
    public int Order { get; set; }
    public DateTime Created { get; set; }
    public DateTime Updated { get; set; }
}
