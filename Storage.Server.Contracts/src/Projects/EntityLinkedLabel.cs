/*
 * Pairs an entity identifier with a label identifier.
 */
namespace Storage.Server.Contracts.Projects;

public sealed class EntityLinkedLabel
{
    public long EntityId { get; set; }
    public long LabelId { get; set; }
}
