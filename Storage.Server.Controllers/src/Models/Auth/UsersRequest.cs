/*
 * Request body holding a list of user ids. The list is declared non-null but has no default value.
 */
namespace Storage.Server.Controllers.Models.Auth;

public sealed class UsersRequest
{
    public List<long> UserIds { get; set; } = null!;
}
