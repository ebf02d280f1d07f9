namespace Storage.Server.Contracts.Projects;

/// <summary>
/// Creates (no Id) or updates (Id given) the link of a table to a project, with an access mode and
/// a sort position.
/// </summary>
public sealed class SaveProjectFlexibleTableLinkRequest
{
    public long? Id { get; set; }
    public long ProjectId { get; set; }
    public long TableId { get; set; }
    public AccessType AccessType { get; set; }
    public long Order { get; set; }
}
