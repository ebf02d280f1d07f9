/*
 * Carries a project id, a task id and the label ids to link to that task.
 */
namespace Storage.Server.Controllers.Models.ProjectLabels.Requests;

public sealed class UpdateLinkLabelsOnProjectTaskRequest
{
    public long ProjectId { get; set; }

    public long TaskId { get; set; }

    public long[]? LabelIds { get; set; }
}
