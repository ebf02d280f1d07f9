/*
 * Transport model for one link between a label and an entity of a given entity type, copied field
 * by field from a ProjectTaskLabelLinkEntity. A null entity throws ArgumentNullException, while
 * the parameterless constructor leaves every value at its default.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Controllers.Models.ProjectLabels;

public sealed class ProjectTaskLabelLinkModel
{
    public ProjectTaskLabelLinkModel()
    {
    }

    public ProjectTaskLabelLinkModel(ProjectTaskLabelLinkEntity link)
    {
        ArgumentNullException.ThrowIfNull(link);

        Id = link.Id;
        EntityId = link.EntityId;
        EntityType = link.EntityType;
        LabelId = link.LabelId;
    }
    public long Id { get; set; }

    public long EntityId { get; set; }

    public EntityTypes EntityType { get; set; }

    public long LabelId { get; set; }
}
