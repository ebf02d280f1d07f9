/*
 * Batch of short label models to create or update in one project.
 */
namespace Storage.Server.Controllers.Models.ProjectLabels.Requests;

public class CreateOrUpdateLabelsRequest
{
    public long ProjectId { get; set; }

    public ProjectLabelShortModel[]? Labels { get; set; }
}
