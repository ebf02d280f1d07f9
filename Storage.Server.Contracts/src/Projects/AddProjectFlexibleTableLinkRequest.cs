/*
 * Request data for linking a table to a project with an access mode and a sort order.
 */
namespace Storage.Server.Contracts.Projects;

public sealed class AddProjectFlexibleTableLinkRequest
{
    public long ProjectId { get; set; }
    public long TableId { get; set; }
    public AccessType AccessType { get; set; }
    public long Order { get; set; }
}
