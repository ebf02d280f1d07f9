/*
 * Filtered role list response: a total count and a list of role summaries, each with id, name,
 * creation date, optional change date and user count.
 */
namespace Storage.Server.Controllers.Models.Roles;

public class GetFilteredRolesListResponse
{
    public int TotalCount { get; set; }
    public List<RoleInfo>? Roles { get; set; }
}

public class RoleInfo
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public DateTime DateOfCreate { get; set; }
    public DateTime? ChangeDate { get; set; }
    public int UserCount { get; set; }
}
