/*
 * Disable switch with a nullable list of role catalog values.
 */
namespace Storage.Server.Contracts.ServerSettings;

using Storage.Server.Contracts.Entities;

public sealed class RoomsRoleAccessModel
{
    public bool IsDisabled { get; set; }
    public List<CatalogValue>? Roles { get; set; }
}
