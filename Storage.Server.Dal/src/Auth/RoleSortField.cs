/*
 * Names the RoleInfo fields a role list can be sorted by, one member per field.
 */
namespace Storage.Server.Dal.Auth
{
    public enum RoleSortField
    {
        Id,

        Name,

        DateOfCreate,

        ChangeDate,

        UserCount
    }
}
