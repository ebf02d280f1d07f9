using Storage.Server.Contracts;

namespace Storage.Server.Dal.Projects;

/// <summary>
/// A project label joined with one of its links to an entity; a label linked to several entities
/// comes once per link.
/// </summary>
public sealed class ProjectLabelWithLinkView
{
    public long Id { get; set; }

    public long OwnerId { get; set; }

    public string Name { get; set; }

    public string Color { get; set; }

    public long ProjectId { get; set; }

    public long Order { get; set; }

    public long EntityId { get; set; }

    public EntityTypes EntityType { get; set; }
}
