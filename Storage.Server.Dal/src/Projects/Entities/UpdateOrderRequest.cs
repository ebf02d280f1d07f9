/*
 * Describes moving an item from its current parent and order to a new parent and order, with an
 * optional project state.
 */
namespace Storage.Server.Dal.Projects.Entities;

public class UpdateOrderRequest
{
	public long Id { get; set; }

	public long? ParentId { get; set; }

	public long? NewParentId { get; set; }

	public long Order { get; set; }

	public long NewOrder { get; set; }

	public Contracts.Projects.ProjectState? State { get; set; }
}
