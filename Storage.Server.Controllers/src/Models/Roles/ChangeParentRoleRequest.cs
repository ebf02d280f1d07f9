/*
 * Role ids plus the parent role id to assign to them; ParentId is nullable.
 */
namespace Storage.Server.Controllers.Models.Roles;

public sealed class ChangeParentRoleRequest
{
	public List<long>? RoleIds { get; set; }

	public long? ParentId { get; set; }
}
