/*
 * Names one project and the ids of its labels to delete.
 */
namespace Storage.Server.Controllers.Models.ProjectLabels.Requests;

public class DeleteProjectLabelsRequest
{
    public long ProjectId { get; set; }

    public long[]? LabelIds { get; set; }
}
