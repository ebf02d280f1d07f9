/*
 * Label models copied from a ProjectLabelEntity: the short form carries id, name, color and order,
 * and the full form adds the owning project id. Parameterless constructors leave every value at
 * its default.
 */
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Controllers.Models.ProjectLabels;

public sealed class ProjectLabelModel : ProjectLabelShortModel
{
    public ProjectLabelModel()
    {
    }

    /// <summary>
    /// The base constructor runs first and throws ArgumentNullException on a null entity, so
    /// entity.ProjectId is read only for a non-null entity.
    /// </summary>
    public ProjectLabelModel(ProjectLabelEntity entity) : base(entity)
    {
        ProjectId = entity.ProjectId;
    }

    public long ProjectId { get; set; }

    /// <summary>
    /// Returns the label name, which may be null.
    /// </summary>
    public override string? ToString()
    {
        return Name;
    }
}

public class ProjectLabelShortModel
{
    public ProjectLabelShortModel()
    {
    }

    public ProjectLabelShortModel(ProjectLabelEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        Id = entity.Id;
        Name = entity.Name;
        Color = entity.Color;
        Order = entity.Order;
    }

    public long Id { get; set; }

    public string? Name { get; set; }

    public string? Color { get; set; }

    public int Order { get; set; }
}
