/*
 * Nullable list of user ids for a bulk forgot-password request.
 */
namespace Storage.Server.Controllers.Models.V2.Authentication;

public class BulkForgotPwdRequest
{
    public List<long>? Ids { get; set; }
}
