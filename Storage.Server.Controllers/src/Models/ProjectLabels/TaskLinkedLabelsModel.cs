/*
 * Pairs one task id with the ids of the labels linked to it.
 */
namespace Storage.Server.Controllers.Models.ProjectLabels;

public sealed class TaskLinkedLabelsModel
{
    public long TaskId { get; set; }

    public List<long>? LabelIds { get; set; }
}
