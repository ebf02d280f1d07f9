/*
 * Pairs a project task id with the id of the target sprint.
 */
namespace Storage.Server.Controllers.Controllers.Entities;

public sealed class CheckTaskToSprintRequest
{
	public long ProjectTaskId { get; set; }

	public long ToSprintId { get; set; }
}
