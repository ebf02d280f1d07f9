/*
 * Fixed numeric keys naming which role column orders a listing.
 */
namespace Storage.Server.Dal.Auth.Entities
{
    public enum RoleSortField
    {
        Id = 0,
        Name = 1,
        DateOfCreate = 2,
        ChangeDate = 3,
        UserCount = 4
    }
}
