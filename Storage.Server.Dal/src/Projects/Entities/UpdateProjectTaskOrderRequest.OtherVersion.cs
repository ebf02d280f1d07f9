/*
 * Adds a SprintId to the fields inherited from the order-update request.
 */
namespace Storage.Server.Dal.Projects.Entities;

using Storage.Server.Contracts.Projects;

public sealed class UpdateProjectTaskOrderRequest : UpdateOrderRequest
{
    public long SprintId { get; set; }
}
