/*
 * User ids and role ids for a bulk role change; both lists are nullable.
 */
namespace Storage.Server.Controllers.Models.User;

public sealed class BulkChangeRolesRequest
{
	public List<long>? UserIds { get; set; }

	public List<long>? RoleIds { get; set; }
}
