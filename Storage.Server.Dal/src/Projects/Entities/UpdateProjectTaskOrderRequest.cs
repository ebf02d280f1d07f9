/*
 * Adds the sprint id to the order move of a project task.
 */
namespace Storage.Server.Dal.Projects.Entities;

public sealed class UpdateProjectTaskOrderRequest : UpdateOrderRequest
{
	public long SprintId { get; set; }
}
